using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Evdefen.Licensing
{
    /// <summary>
    /// Данные, записанные в ключе лицензии: кому выдан, какая редакция и до какого числа действует.
    /// </summary>
    internal sealed class LicenseData
    {
        /// <summary>Редакция, означающая пробный период.</summary>
        internal const string TrialEdition = "Trial";

        /// <summary>Длина пробного периода в днях.</summary>
        internal const int TrialDays = 30;

        public string Product { get; set; }
        public string Id { get; set; }
        public string Email { get; set; }
        public string Edition { get; set; }
        public DateTime Expires { get; set; }
        public int MaxDevices { get; set; }
        public string Customer { get; set; }
        public DateTime? Issued { get; set; }

        /// <summary>Это пробный ключ.</summary>
        public bool IsTrial
        {
            get { return string.Equals(Edition, TrialEdition, StringComparison.Ordinal); }
        }
    }

    /// <summary>
    /// Не удалось прочитать ключ лицензии: повреждён, неверной версии или подпись не сходится.
    /// </summary>
    internal sealed class LicenseFormatException : Exception
    {
        public LicenseFormatException(string message) : base(message) { }
    }

    /// <summary>
    /// Проверка ключа лицензии на компьютере, который скачал плагин с сайта.
    /// </summary>
    /// <remarks>
    /// Ключ подписан закрытым ключом компании, а плагин проверяет подпись открытым
    /// ключом, который вшит в него.
    /// </remarks>
    internal static class LicenseKey
    {
        internal const string Prefix = "RBIM1";

        /// <summary>
        /// Читает ключ и проверяет подпись одним из <paramref name="publicKeys"/>.
        /// </summary>
        /// <param name="trialKeys">
        /// Отдельный список для ключей пробного периода. Проверяется только если основными
        /// ключ не признан; так принимается только пробный ключ на одно устройство со сроком
        /// не длиннее пробного периода.
        /// </param>
        public static LicenseData Verify(string key, IEnumerable<string> publicKeys, IEnumerable<string> trialKeys = null)
        {
            // Whitespace anywhere in the key is dropped before splitting, so a key that was
            // wrapped or indented when pasted still reads. The result must be exactly the prefix,
            // the payload and the signature, joined by dots.
            var parts = new string(
                    (key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray())
                .Split('.');
            if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            {
                throw new LicenseFormatException("Это не ключ лицензии CalneRex.");
            }

            byte[] payload, signature;
            try
            {
                payload = FromBase64Url(parts[1]);
                signature = FromBase64Url(parts[2]);
            }
            catch (FormatException)
            {
                throw new LicenseFormatException("Ключ повреждён: проверьте, что он скопирован целиком.");
            }

            // Main keys are tried first. A payload signed by one of them is accepted with any
            // edition, device count or term.
            if (publicKeys.Any(publicKey => SignatureMatches(payload, signature, publicKey)))
            {
                return Parse(Encoding.UTF8.GetString(payload));
            }

            // With a null trialKeys list this branch is skipped, and only main-key signatures
            // pass.
            if (trialKeys != null && trialKeys.Any(publicKey => SignatureMatches(payload, signature, publicKey)))
            {
                var trial = Parse(Encoding.UTF8.GetString(payload));
                // A trial-signed key must be a one-device trial with an issue date. Issued on day
                // 1 and expiring on day 31 is 30 days and passes. Expiring on day 32 is 31 days
                // and still passes because of the one-day margin. Anything longer falls through to
                // the signature error.
                if (trial.IsTrial && trial.MaxDevices == 1 && trial.Issued != null &&
                    trial.Expires >= trial.Issued.Value &&
                    (trial.Expires - trial.Issued.Value).TotalDays <= LicenseData.TrialDays + 1)
                {
                    return trial;
                }
            }

            throw new LicenseFormatException("Ключ не прошёл проверку подписи: проверьте, что он скопирован целиком.");
        }

        /// <summary>Подпись сходится с этим ключом; ключ, который не читается, не подходит.</summary>
        private static bool SignatureMatches(byte[] payload, byte[] signature, string publicKey)
        {
            // Any failure to import the key or verify the signature counts as no match, so one
            // unreadable key in a list does not stop the others from being tried.
            try
            {
                // Public keys are plain Base64 of a CNG ECC public blob, not Base64url like the
                // payload and signature.
                using (var key = CngKey.Import(Convert.FromBase64String(publicKey), CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                {
                    return ecdsa.VerifyData(payload, signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expiry, id and email are required; the other fields fall back to defaults.
        /// </summary>
        private static LicenseData Parse(string json)
        {
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>
                       ?? throw new LicenseFormatException("Содержимое ключа не читается.");

            string Text(string name)
            {
                // A missing field gives null. A present value is converted with the invariant
                // culture, whatever its JSON type.
                return root.TryGetValue(name, out var value)
                    ? Convert.ToString(value, CultureInfo.InvariantCulture)
                    : null;
            }

            // Expiry must be exactly year-month-day; a time part or any other layout is rejected
            // rather than guessed.
            if (!DateTime.TryParseExact(Text("x"), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires))
            {
                throw new LicenseFormatException("В ключе нет срока действия.");
            }
            // The parse result is ignored on purpose: a missing or non-numeric count leaves 0,
            // which Math.Max below raises to 1.
            int.TryParse(Text("n"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxDevices);

            var license = new LicenseData
            {
                Product = Text("p"),
                Id = Text("i"),
                Email = Text("e"),
                Edition = Text("t") ?? "Pro",
                Expires = expires,
                MaxDevices = Math.Max(1, maxDevices),
                Customer = Text("c"),
                Issued = DateTime.TryParseExact(Text("d"), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var issued) ? issued : (DateTime?)null
            };

            // Activation and profile matching both depend on the id and email, so a key lacking
            // either is rejected even with a valid signature.
            if (string.IsNullOrWhiteSpace(license.Id) || string.IsNullOrWhiteSpace(license.Email))
            {
                throw new LicenseFormatException("В ключе нет номера лицензии или почты.");
            }

            return license;
        }

        /// <summary>
        /// Base64url is decoded by restoring '+' and '/' and padding to a multiple of 4. A length
        /// of 10 gets 2 '=' and a length of 12 gets none. A remainder of 1 still fails with
        /// FormatException, which Verify reports as a damaged key.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            var s = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }

    /// <summary>
    /// Открытые ключи, которыми проверяют подпись.
    /// </summary>
    internal static class LicensePublicKeys
    {
        internal static readonly string[] Trusted =
        {
            "RUNTMSAAAAD6gmQzH703wdqyS72WHUgOyviFEpMnzEVjFV9JJescu7684juxr1f6GWxzNUsBIuHX9az0Q/Ja/XuHPjf85Ydo"
        };

        /// <summary>Открытый ключ доверия только для ключей пробного периода.</summary>
        /// <remarks>
        /// Проверяет <see cref="LicenseKey.Verify"/> после основного списка.
        /// </remarks>
        internal static readonly string[] Trial =
        {
            "RUNTMSAAAACsXOFMVtEVNlA/Y5pewiGW9Qfp16JMkgDGzPXKvH4QYQOGp89xI4ZRspocx2ZP7bgopYuU6WOwuYQykRVWl7l9"
        };
    }
}
