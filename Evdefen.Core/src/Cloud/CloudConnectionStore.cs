/*
 * Stores one CloudConnectionData for the current Windows user as JSON encrypted with DPAPI
 * (ProtectedData, CurrentUser scope) in "cloud-account.bin" under the local application data
 * "Evdefen" folder. Save serializes, encrypts and overwrites the file. Load reverses those steps
 * and returns null when the file is missing or cannot be read, decrypted or parsed. Delete removes
 * the file and ignores errors. Save and Load must use the same Entropy bytes, or Unprotect fails
 * and Load reports no profile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Evdefen.Cloud
{
    internal static class CloudConnectionStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Changing it makes every saved
        /// profile unreadable, so Load would return null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evdefen.Cloud.Profile.v1");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static string DirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evdefen");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(DirectoryPath, "cloud-account.bin"); }
        }

        public static CloudConnectionData Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;

                byte[] protectedBytes = File.ReadAllBytes(FilePath);
                // Unprotect throws for data written by another user or with other entropy, and the
                // catch below turns that into null.
                byte[] clearBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Json.Deserialize<CloudConnectionData>(Encoding.UTF8.GetString(clearBytes));
            }
            catch
            {
                // A corrupted or foreign-user profile is treated as absent.
                return null;
            }
        }

        public static void Save(CloudConnectionData data)
        {
            if (data == null) throw new ArgumentNullException("data");

            // The folder may not exist on first save. CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(DirectoryPath);
            byte[] clearBytes = Encoding.UTF8.GetBytes(Json.Serialize(data));
            byte[] protectedBytes = ProtectedData.Protect(
                clearBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            // The whole file is replaced. Exceptions from serialization, encryption or the write
            // reach the caller.
            File.WriteAllBytes(FilePath, protectedBytes);
        }

        public static void Delete()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch
            {
                // Best-effort local cleanup.
            }
        }
    }
}
