using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// A process-wide file lock prevents one writer from replacing a shared
    /// XML document between another writer's reload and its write.
    /// </summary>
    public static class SafeXmlFile
    {
        internal static void ExecuteWithLock(string targetPath, Action action,
            TimeSpan? timeout = null)
        {
            if (action == null) return;
            var directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            // Locks live in a hidden sibling folder, one lock file per target name, so files in
            // the same directory do not block each other.
            var locksDirectory = Path.Combine(directory ?? string.Empty, ".evdefen-locks");
            Directory.CreateDirectory(locksDirectory);
            try
            {
                var info = new DirectoryInfo(locksDirectory);
                info.Attributes |= FileAttributes.Hidden;
            }
            catch { }
            // After a bounded wait, allow one final exception to propagate
            // instead of spinning forever and freezing Revit on a stale lock.
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(3));
            var lockPath = Path.Combine(locksDirectory, Path.GetFileName(targetPath) + ".lock");
            FileStream lockStream = null;
            while (lockStream == null)
            {
                try
                {
                    // FileShare.None makes the open itself the lock across processes; disposing
                    // the stream releases it even when the action throws.
                    lockStream = new FileStream(lockPath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    // After the deadline, the last sharing violation is rethrown to the caller.
                    if (DateTime.UtcNow >= deadline) throw;
                    Thread.Sleep(100);
                }
            }
            using (lockStream) action();
        }

        public static void Save(XDocument document, string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // A unique temp name lets concurrent saves of the same path avoid overwriting each
            // other's half-written file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(temp);
                if (File.Exists(path))
                {
                    // Avoid truncating the live file before the new one is
                    // complete; fall back to a copy if Replace fails.
                    try { File.Replace(temp, path, null, true); }
                    catch
                    {
                        File.Copy(temp, path, true);
                        File.Delete(temp);
                    }
                }
                else File.Move(temp, path);
            }
            finally
            {
                // Removes the temp file if saving, replacing or copying failed partway.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
