/*
 * Appends timestamped entries to one log file per local day, named yyyy.MM.dd.log in the Logs
 * folder chosen by EvdefenStoragePaths. Info and Error both go through Write, which creates the
 * folder, builds the entry and appends it under SyncRoot, discarding any failure so that logging
 * never throws. ReadCurrentLog finds today's file through ResolveForRead, which also looks in
 * older locations. ClearCurrentLog deletes today's file in both the writable and the legacy
 * folder.
 */
using System;
using System.IO;
using System.Text;

namespace Evdefen.Commands.Collisions
{
    public static class EvdefenLogger
    {
        /// <summary>
        /// Serialises appends and deletions within this process only.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static void Info(string message) => Write("INFO", message, null);
        public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

        public static string GetCurrentLogPath()
        {
            return EvdefenStoragePaths.GetWritablePath("Logs", DateTime.Now.ToString("yyyy.MM.dd") + ".log");
        }

        public static string ReadCurrentLog()
        {
            try
            {
                var path = EvdefenStoragePaths.ResolveForRead("Logs", DateTime.Now.ToString("yyyy.MM.dd") + ".log");
                // Callers always receive a string: a missing file yields a fixed notice, and a
                // read error yields its message as text.
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "За сегодня ошибок и сообщений нет.";
            }
            catch (Exception ex) { return "Не удалось прочитать журнал: " + ex.Message; }
        }

        public static void ClearCurrentLog()
        {
            lock (SyncRoot)
            {
                foreach (var path in new[]
                {
                    GetCurrentLogPath(),
                    EvdefenStoragePaths.GetLegacyPath("Logs", DateTime.Now.ToString("yyyy.MM.dd") + ".log")
                })
                {
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch { }
                }
            }
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                var dir = EvdefenStoragePaths.GetWritablePath("Logs"); Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, DateTime.Now.ToString("yyyy.MM.dd") + ".log");
                var builder = new StringBuilder()
                    .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [")
                    .Append(level).Append("] ").AppendLine(message ?? string.Empty);
                // Exception.ToString adds the type, message, stack trace and inner exceptions
                // after the entry line.
                if (exception != null) builder.AppendLine(exception.ToString());
                lock (SyncRoot) File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
