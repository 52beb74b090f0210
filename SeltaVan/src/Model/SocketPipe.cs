/*
 * Copies bytes in both directions between two streams belonging to an HTTPSTunnel and keeps the
 * tunnel's connection count. Start increments Connections and runs both Pipe loops in parallel,
 * blocking until both end. Whichever direction ends first calls Stop, which disposes both streams
 * so that the other loop's blocked read fails and that loop ends too. The stopped flag makes the
 * decrement and disposal happen once.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SeltaVan.Model
{
    class SocketPipe
    {

        private static readonly string TAG = "SocketPipe";

        private readonly Logger logger = Logger.Instance;

        private readonly HTTPSTunnel tunnel;
        private readonly Stream stream1;
        private readonly Stream stream2;
        private bool stopped;

        public SocketPipe(HTTPSTunnel tunnel, Stream stream1, Stream stream2)
        {
            this.tunnel = tunnel;
            this.stream1 = stream1;
            this.stream2 = stream2;
        }

        public void Start()
        {
            tunnel.Connections++;

            Parallel.Invoke(
                () => Pipe(stream1, stream2),
                () => Pipe(stream2, stream1)
            );
        }

        public void Stop()
        {
            if (stopped)
            {
                return;
            }

            stopped = true;
            tunnel.Connections--;

            stream1.Dispose();
            stream2.Dispose();
        }

        private void Pipe(Stream stream1, Stream stream2)
        {
            try
            {
                byte[] bytes = new byte[2048];
                int count = 0;
                // A read of 0 means the source stream has ended; bytes are forwarded in chunks of
                // at most 2048.
                while ((count = stream1.Read(bytes, 0, bytes.Length)) != 0)
                {
                    stream2.Write(bytes, 0, count);
                }
            }
            catch (Exception e)
            {
                logger.LogError(TAG, e);
            }
            finally
            {
                // Both directions reach Stop; the second call returns early because stopped is
                // already set.
                Stop();
            }
        }
    }
}
