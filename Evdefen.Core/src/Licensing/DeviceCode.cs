using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Evdefen.Licensing
{
    /// <summary>
    /// Код этого компьютера для привязки ключа: один и тот же при каждом запуске и не
    /// раскрывает, что это за компьютер.
    /// </summary>
    internal static class DeviceCode
    {
        private static string _current;

        /// <summary>
        /// 32 hex digits of the SHA-256 of the Windows installation id (MachineGuid), or of the
        /// computer name when that id cannot be read. Worked out once per session.
        /// </summary>
        public static string Current
        {
            get { return _current ?? (_current = Compute()); }
        }

        /// <summary>
        /// Case and surrounding whitespace do not matter; a blank stored code never matches.
        /// </summary>
        public static bool Same(string stored, string current)
        {
            return !string.IsNullOrWhiteSpace(stored)
                && string.Equals(stored.Trim(), (current ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Compute()
        {
            string source = null;
            try
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    source = key?.GetValue("MachineGuid") as string;
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant()));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
            }
        }
    }
}
