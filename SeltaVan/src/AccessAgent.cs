/*
 * Opens a local named pipe for output, waits up to five seconds for a listener, writes one string
 * and flushes it. Connection and write failures are logged and swallowed, so callers get no signal
 * of whether the message arrived.
 */
using System;
using System.IO;
using System.IO.Pipes;

/**
 * Write messages on this named pipe.
 */
namespace SeltaVan
{
    public class AccessAgent
    {
        private static readonly string TAG = "AccessAgent";
        private static readonly Logger logger = Logger.Instance;

        /**
         * Send a string to listener.
         */
        public static void SendMessage(string pipeName,string message)
        {
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                logger.LogDebug(TAG + ":" + pipeName, "Write Message: [" + message + "]");

                try
                {
                    // The timeout is in milliseconds; when no server answers in time, the
                    // resulting exception is caught below like any other failure.
                    pipeClient.Connect(5000);
                    StreamWriter sw = new StreamWriter(pipeClient);
                    sw.Write(message);
                    sw.Flush();
                }
                catch (Exception e)
                {
                    logger.LogError(TAG  + ":" + pipeName, e);
                }
            }
        }
    }
}
