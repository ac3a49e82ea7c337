/*
 * Appends log lines to a per-day text file and builds time-prefixed paths for saved images, both
 * under the app's persistent data folder. A lock serializes log writes, so lines from several
 * threads don't interleave. Image saves take a path from GetSaveImgInvokeFullPath and write the
 * bytes as given.
 */
using System;
using System.IO;
using UnityEngine;

namespace MrGrpcStreamView
{
    /// <summary>
    /// Day's log file and saved images under Application.persistentDataPath
    /// </summary>
    public class Logger
    {
        private readonly object fileLock = new object();

        public void LogToFile(string message)
        {
            lock (fileLock)
            {
                var dir = Path.Combine(Application.persistentDataPath, "logs");
                Directory.CreateDirectory(dir);
                // The date in the file name is local time, so lines written after midnight start a
                // new file.
                File.AppendAllText(Path.Combine(dir, $"log_{DateTime.Now:yyyyMMdd}.txt"), message + Environment.NewLine);
            }
        }

        public void LogToFileWithTimeStamp(string message)
        {
            LogToFile($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        // Time prefix so that saves don't overwrite each other
        public string GetSaveImgInvokeFullPath(string name)
        {
            var dir = Path.Combine(Application.persistentDataPath, "images");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{name}");
        }

        public void SaveInvokeImage(byte[] data, string path)
        {
            // Any file already at path is overwritten.
            File.WriteAllBytes(path, data);
        }

        public void SaveSucceedImage(byte[] data, string path)
        {
            File.WriteAllBytes(path, data);
        }

        public void SaveFailedImage(byte[] data, string path)
        {
            File.WriteAllBytes(path, data);
        }
    }
}
