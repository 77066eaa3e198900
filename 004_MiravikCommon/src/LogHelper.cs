/*
 * Buffers log messages in a process-wide concurrent queue, and one background loop started by the
 * static constructor writes them to dated text files. Callers only enqueue a message with its
 * timestamp. Every 100 ms the loop drains the queue, picks a file through CreateLogPath and
 * appends the batch through WriteFile. The constructor also starts a one-off pass that deletes old
 * .txt logs, while WriteLog2 bypasses the queue and writes synchronously to its own file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.Common
{
    public class LogHelper
    {
        public static string path = AppDomain.CurrentDomain.BaseDirectory + @"Logs\";
        /// <summary>
        /// Size limit in bytes (20 MiB) at which CreateLogPath moves on to the next numbered file
        /// for the day.
        /// </summary>
        public static int fileSize = 20 * 1024 * 1024;
        /// <summary>
        /// Each item pairs the text with the time it was enqueued, so written timestamps show call
        /// time rather than write time.
        /// </summary>
        private static ConcurrentQueue<Tuple<string, DateTime>> queue = new ConcurrentQueue<Tuple<string, DateTime>>();

        static LogHelper()
        {
            // Runs cleanup once, with the default 15-day retention, when the class is first used.
            Task.Run(() => CleanupOldLogs());

            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    var sb = new System.Text.StringBuilder();
                    // The file is chosen on every cycle, even when nothing is queued, so a file
                    // that passed the size limit on the last write is skipped for the next number.
                    var logPath = CreateLogPath();

                    Tuple<string, DateTime> log;
                    while (queue.TryDequeue(out log))
                    {
                        var s = string.Format("{0} {1}", log.Item2.ToString("yyyy-MM-dd HH:mm:ss.fff"), log.Item1);
                        // Each line gets a leading CRLF, and the ToString(2, ...) call below drops
                        // the first one so the batch does not start with a blank line.
                        sb.AppendFormat("\r\n{0}", s);
                    }
                    if (sb.Length > 0)
                    {
                        WriteFile(sb.ToString(2, sb.Length - 2), logPath);
                    }

                    Thread.Sleep(100);
                }
            });
        }

        public static void CleanupOldLogs(int retentionDays = 15)
        {
            try
            {
                // Zero or negative retention turns cleanup off instead of deleting everything.
                if (retentionDays <= 0 || !Directory.Exists(path))
                {
                    return;
                }

                // The cutoff is midnight today minus the retention days; with 15, any file last
                // written before the start of the day 15 days ago is deleted.
                var cutoff = DateTime.Now.Date.AddDays(-retentionDays);
                foreach (var file in Directory.GetFiles(path, "*.txt", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime < cutoff)
                        {
                            // Clearing attributes lets a read-only log be deleted; an error on one
                            // file is ignored and the loop goes on.
                            fileInfo.Attributes = FileAttributes.Normal;
                            fileInfo.Delete();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the folder and an empty file when needed, then appends the batch plus a line
        /// break; any exception is caught, so that batch is not written.
        /// </summary>
        public static void WriteFile(string log, string path)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                if (!File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Create)) { fs.Close(); }
                }
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter sr = new StreamWriter(fs))
                    {
                        sr.WriteLine(log);
                        sr.Flush();
                    }
                    fs.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries LogyyyyMMdd.txt, then _2, _3 and so on, returning the first name that is absent or
        /// under fileSize; if the unsuffixed file is full and _2 holds 5 MiB, _2 is returned. No _1
        /// name is produced.
        /// </summary>
        public static string CreateLogPath()
        {
            var f = 0;
            string filePath;
            bool isExit = true;
            do
            {
                f++;
                filePath = Path.Combine(path, "Log" + DateTime.Now.ToString("yyyyMMdd") + (f == 1 ? "" : "_" + f) + ".txt");
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length < fileSize)
                    {
                        isExit = false;
                    }
                }
                else
                {
                    isExit = false;
                }
            }
            while (isExit);

            return filePath;
        }

        public static void LogError(string log)
        {
            // Unlike Error, this prefix carries no thread id.
            queue.Enqueue(new Tuple<string, DateTime>("[Error] " + log, DateTime.Now));
        }
        public static void WriteLog(string log)
        {
            queue.Enqueue(new Tuple<string, DateTime>(log, DateTime.Now));
        }

        public static void WriteLog(string info, Exception ex)
        {
            // The exception message is appended with no separator, so "save failed" plus "Timeout"
            // becomes "save failedTimeout".
            WriteLog(info + ex.Message);
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="msg"></param>
        public static void WriteLog2(string msg)
        {
            string logPath = System.AppDomain.CurrentDomain.BaseDirectory + "Logs";
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            // Uses a yyyy-MM-dd.txt name, unlike the queued writer's files, so these lines never
            // share a file with the batched log.
            string fileName = System.AppDomain.CurrentDomain.BaseDirectory + "Logs\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            try
            {
                using (StreamWriter streamWriter = File.AppendText(fileName))
                {
                    streamWriter.WriteLine(("时间：" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " 消息： " + msg);
                    streamWriter.Flush();
                    streamWriter.Close();
                    streamWriter.Dispose();
                }
            }
            catch (IOException)
            {
                // After an IOException the message is written once more with the exception label;
                // a failure here is not caught and reaches the caller.
                using (StreamWriter streamWriter2 = File.AppendText(fileName))
                {
                    streamWriter2.WriteLine(("时间：" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + " 异常： " + msg);
                    streamWriter2.WriteLine();
                    streamWriter2.Flush();
                    streamWriter2.Close();
                    streamWriter2.Dispose();
                }
            }

        }

        public static void Info(string info)
        {
            // The thread id is read on the calling thread before queuing, so it names the caller,
            // not the background writer.
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Info]  " + info);
        }
        public static void Info(string info, Exception ex)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Info]  " + info, ex);
        }
        public static void Debug(string debug)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Debug]  " + debug);
        }
        public static void Debug(string debug, Exception ex)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Debug]  " + debug, ex);
        }
        public static void Warn(string warn)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Warn]  " + warn);
        }
        public static void Warn(string warn, Exception ex)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Warn]  " + warn, ex);
        }
        public static void Warning(string warning)
        {
            Warn(warning);
        }
        public static void Warning(string warning, Exception ex)
        {
            Warn(warning, ex);
        }
        public static void Error(string error)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Error]  " + error);
        }
        public static void Error(string error, Exception ex)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Error]  " + error, ex);
        }
        public static void Fatal(string fatal)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Fatal]  " + fatal);
        }
        public static void Fatal(string fatal, Exception ex)
        {
            WriteLog("[Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "][Fatal]  " + fatal, ex);
        }
    }
}
