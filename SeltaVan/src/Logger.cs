using SeltaVan.util.logging;
using System;
using System.IO;
using System.Text;

namespace SeltaVan
{
    /// <summary>
    /// Writes the app log to the log folder. The file is opened on the first line written, and it
    /// stays open, shared for reading, so the logs can be exported while the agent runs.
    /// </summary>
    public sealed class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private readonly object sync = new object();

        private StreamWriter writer;

        /// <summary>
        /// The most detailed LogLevel that is written, as the byte kept in the settings.
        /// </summary>
        public byte RequiredLogLevel { get; set; } = (byte)LogLevel.Info;

        private Logger()
        {
        }

        public void LogDebug(string tag, string message)
        {
            Log(LogLevel.Debug, tag, message);
        }

        public void LogInfo(string tag, string message)
        {
            Log(LogLevel.Info, tag, message);
        }

        public void LogWarn(string tag, string message)
        {
            Log(LogLevel.Warn, tag, message);
        }

        public void LogError(string tag, string message)
        {
            Log(LogLevel.Error, tag, message);
        }

        public void LogError(string tag, Exception e)
        {
            Log(LogLevel.Error, tag, e?.ToString());
        }

        public void LogFatal(string tag, Exception e)
        {
            Log(LogLevel.Fatal, tag, e?.ToString());
        }

        /// <summary>
        /// Empties the app log; the file stays open.
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                Open();
                writer.Flush();
                writer.BaseStream.SetLength(0);
            }
        }

        private void Log(LogLevel level, string tag, string message)
        {
            if ((byte)level > RequiredLogLevel)
            {
                return;
            }
            lock (sync)
            {
                try
                {
                    Open();
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{tag}] {message}");
                    writer.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[{level}] [{tag}] {message} ({e.Message})");
                }
            }
        }

        private void Open()
        {
            if (writer == null)
            {
                var stream = new FileStream(Path.Combine(Util.GetLogFolder(), LoggerConstants.APP_LOG_FILE_NAME), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(0, SeekOrigin.End);
                writer = new StreamWriter(stream, new UTF8Encoding(false));
            }
        }
    }
}

namespace SeltaVan.util.logging
{
    public static class LoggerConstants
    {
        public const string APP_LOG_FILE_NAME = "TelbetroWebAgent.log";
    }
}
