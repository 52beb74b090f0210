using SeltaVan.util.logging;
using System;
using System.IO;
using System.IO.Compression;

namespace SeltaVan
{
    internal class LogExport
    {
        private readonly string logDirectory;
        private readonly string logFile;

        public LogExport(string logDirectory, string logFile)
        {
            this.logDirectory = logDirectory;
            this.logFile = logFile;
        }

        public string LogFile
        {
            get
            {
                return logFile;
            }
        }

        public void Update()
        {
            // The archive path is the logFile field, opened in update mode so an existing archive
            // keeps its entries, each file's entry replacing the one of its name; a new or empty
            // file becomes an empty archive.
            using (FileStream logStream = new FileStream(logFile, FileMode.OpenOrCreate))
            using (ZipArchive logArchive = new ZipArchive(logStream, ZipArchiveMode.Update))
            {
                foreach (string filePath in Directory.GetFiles(logDirectory))
                {
                    try
                    {
                        string fileName = Path.GetFileName(filePath);
                        logArchive.GetEntry(fileName)?.Delete();

                        // Is the file the app log?
                        if (fileName.Equals(LoggerConstants.APP_LOG_FILE_NAME))
                        {
                            // Assume that the app log is already in use and copy it through a shared stream
                            ZipArchiveEntry entry = logArchive.CreateEntry(fileName);

                            // FileShare.ReadWrite allows other processes to keep the file open
                            using (FileStream existingFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (Stream destination = entry.Open())
                            {
                                // The copy runs only while the app log is open by the logger too,
                                // so the entry holds what had been written up to this moment.
                                existingFileStream.CopyTo(destination);
                            }
                            continue;
                        }

                        // Fall through to default which should work for any file that's not
                        // already in use.
                        logArchive.CreateEntryFromFile(filePath, fileName);
                    }
                    catch (Exception ex)
                    {
                        // A file that fails is logged and skipped, so one locked or vanished file
                        // does not stop the export.
                        Logger.Instance.LogWarn("LogExport", ex.Message);
                    }
                }
            }
        }
    }
}
