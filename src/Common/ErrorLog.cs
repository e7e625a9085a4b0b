/*
 * Queues timestamped messages from any thread and appends them, one per line, from a single
 * background task to text files in a folder beside the application. The private constructor runs
 * once through Lazy: it creates the folder, picks the first file name and starts the consumer.
 * WriteErrorLog only enqueues. ProcessLogQueue checks, before each append, whether old files must
 * be deleted and a new file started.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace GALVAVO
{
    public sealed class ErrorLog
    {
        #region "单例模式"
        private static readonly Lazy<ErrorLog> lazyInstance = new Lazy<ErrorLog>(() => new ErrorLog());//单例模式的核心实现。这保证了ErrorLog只会被初始化一次，并且只有在第一次请求访问时才会发生。
        public static ErrorLog Instance => lazyInstance.Value;//ErrorLog类的公共静态访问点。无论何时何地，只要需要它，都可以调用ErrorLog.Instance.Method()。
        /// <summary>
        /// Held by the consumer around each rotate-and-append step, so the rotation check and the
        /// write happen as one unit.
        /// </summary>
        private static readonly object obj = new object();
        private ErrorLog()
        {
            logDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MibeTecAlgorithmLogs");
            Directory.CreateDirectory(logDirectoryPath);
            // The file is only named here; the first append creates it.
            currentLogFilePath = GetCurrentLogFilePath();
            // Started without being awaited; it blocks on the queue and writes whatever
            // WriteErrorLog adds.
            _ = Task.Run(() => ProcessLogQueue());
        }
        private void ProcessLogQueue()
        {
            foreach (string log in logQueue.GetConsumingEnumerable())
            {
                lock (obj)
                {
                    try
                    {
                        FileInfo logFileInfo = new FileInfo(currentLogFilePath);
                        List<FileInfo> logFiles = GetLogFiles();
                        // Rotation runs when more than maxLogFiles files exist or the current file
                        // passes 10 MB. For example, an 11 MB file with 4 files present deletes
                        // nothing and just switches to a new timestamped name.
                        if (logFiles.Count > maxLogFiles || (logFileInfo.Exists && logFileInfo.Length > maxFileSizeInBytes))
                        {
                            RotateLogFiles(logFiles);
                            currentLogFilePath = GetCurrentLogFilePath();
                        }
                        using (StreamWriter writer = new StreamWriter(currentLogFilePath, true))
                        {
                            writer.WriteLine(log);
                        }
                    }
                    catch (Exception)
                    {
                        // 这里不需再重写文件，因为写入失败意味着我们无处记录，除非有日志系统的冗余
                    }
                }
            }
        }
        #endregion
        private readonly string logFilePrefix = "MibeTecAlgorithmErrorLog";
        private readonly string logDirectoryPath;
        private long maxFileSizeInBytes = 10 * 1024 * 1024;
        private int maxLogFiles = 10;
        private string currentLogFilePath;
        BlockingCollection<string> logQueue = new BlockingCollection<string>();
        private string GetCurrentLogFilePath()
        {
            return Path.Combine(logDirectoryPath, $"{logFilePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        }
        private List<FileInfo> GetLogFiles()
        {
            return Directory.GetFiles(logDirectoryPath, $"{logFilePrefix}_*.txt")
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.CreationTime)
                .ToList();
        }

        private void RotateLogFiles(List<FileInfo> logFiles)
        {
            while (logFiles.Count >= maxLogFiles)
            {
                FileInfo oldestFile = logFiles.First();
                File.Delete(oldestFile.FullName);
                logFiles.RemoveAt(0);
            }
        }
        //线程安全的
        public void WriteErrorLog(string error)
        {
            // The time is stamped when the message is queued, not when it reaches the file.
            logQueue.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {error}");
        }
    }
}
