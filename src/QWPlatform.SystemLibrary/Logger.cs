/*
 * Writes one local-time line per message to standard error through a single shared instance,
 * tagged INFO, WARN or ERROR; an exception adds its type name and message.
 */
using System;

namespace QWPlatform.SystemLibrary.LogManager
{
    /// <summary>
    /// 日志:每条一行,写入标准错误输出
    /// </summary>
    public sealed class Logger
    {
        private static readonly Logger instance = new Logger();
        private static readonly object locker = new object();

        private Logger() { }

        public static Logger Instance
        {
            get { return instance; }
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public void Warn(string message, Exception exception)
        {
            Write("WARN", message, exception);
        }

        public void Error(string message)
        {
            Write("ERROR", message, null);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private void Write(string level, string message, Exception exception)
        {
            string text = message + (exception == null ? string.Empty : " " + exception.GetType().Name + ": " + exception.Message);
            // The lock keeps lines from concurrent threads whole, and line breaks become spaces,
            // so Error("save failed", new InvalidOperationException("bad\nstate")) ends in
            // "[ERROR] save failed InvalidOperationException: bad state".
            lock (locker)
            {
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, level, text.Replace("\r", " ").Replace("\n", " "));
            }
        }
    }
}
