/*
 * Checks a zip update package before it is used. Every entry name must be on a fixed list. A
 * detached CMS signature over the manifest must have one signer whose certificate bytes equal the
 * publisher certificate passed in. The manifest JSON must name the expected product, format and
 * Revit years, and it must list every payload file with its size and SHA-256. Verify returns the
 * manifest version. ReadPublisher supplies the certificate bytes that Verify compares against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Web.Script.Serialization;

namespace Evdefen.Packaging
{
    internal static class CommercialPackageSignature
    {
        private const string ManifestName = "package-manifest.json";
        private const string SignatureName = "package-manifest.p7s";
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        /// <summary>
        /// The order matters, because the manifest year list must match this array element by
        /// element.
        /// </summary>
        private static readonly string[] Years = { "2021", "2022", "2023", "2024" };
        private static readonly string[] YearAssemblies =
        {
            "CalneRex.dll", "Evdefen.Core.dll", "Evdefen.Tools.dll", "Evdefen.TagManager.Core.dll"
        };
        /// <summary>
        /// Holds the root assemblies, three extra root files, and year folders for each year after
        /// the first: 4 + 3 + 3×4 = 19 paths. The match is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> PayloadPaths = new HashSet<string>(
            YearAssemblies.Concat(new[] { "HtmlAgilityPack.dll", "zxing.dll", "Отверстия.zip" })
                .Concat(Years.Skip(1).SelectMany(year => YearAssemblies.Select(name => year + "/" + name))),
            StringComparer.Ordinal);

        internal static bool IsMetadata(string path)
        {
            return path == ManifestName || path == SignatureName;
        }

        internal static byte[] ReadPublisher()
        {
            // The certificate is read from a resource embedded in this assembly. A missing
            // resource throws instead of returning empty bytes.
            using (Stream stream = typeof(CommercialPackageSignature).Assembly
                       .GetManifestResourceStream("FenmeTix.EvdefenPublisher.cer"))
            {
                if (stream == null)
                    throw new InvalidDataException("Сертификат издателя пакета отсутствует.");
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        internal static Version Verify(Stream stream, byte[] publisher,
            Version expectedVersion = null, Version minimumVersion = null)
        {
            // leaveOpen is true, so the caller's stream stays open after checking and can be read
            // again.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // A zip archive can hold two entries with the same name. Rejecting repeated
                    // names keeps the dictionary lookup below unambiguous.
                    if ((!IsMetadata(entry.FullName) && !PayloadPaths.Contains(entry.FullName))
                        || entries.ContainsKey(entry.FullName))
                        throw new InvalidDataException("Неожиданный или повторяющийся файл в пакете: " + entry.FullName);
                    entries.Add(entry.FullName, entry);
                }
                ZipArchiveEntry manifestEntry, signatureEntry;
                if (!entries.TryGetValue(ManifestName, out manifestEntry)
                    || !entries.TryGetValue(SignatureName, out signatureEntry))
                    throw new InvalidDataException("В пакете нет подписанного манифеста CalneRex.");
                byte[] manifestBytes = ReadMetadata(manifestEntry);
                // The detached flag means the signature file holds no content of its own. It is
                // checked against these exact manifest bytes, and the same bytes are parsed later.
                SignedCms signed = new SignedCms(new ContentInfo(manifestBytes), true);
                try
                {
                    signed.Decode(ReadMetadata(signatureEntry));
                    // The publisher is pinned by comparing raw certificate bytes.
                    // CheckSignature(true) then checks only the signature value and does not build
                    // a certificate chain.
                    if (signed.SignerInfos.Count != 1
                        || signed.SignerInfos[0].DigestAlgorithm.Value != Sha256Oid
                        || signed.SignerInfos[0].Certificate == null
                        || !signed.SignerInfos[0].Certificate.RawData.SequenceEqual(publisher))
                        throw new InvalidDataException("Манифест подписан неизвестным издателем.");
                    signed.CheckSignature(true);
                }
                catch (CryptographicException ex)
                {
                    throw new InvalidDataException("Подпись манифеста пакета недействительна.", ex);
                }
                Manifest manifest = new JavaScriptSerializer()
                    .Deserialize<Manifest>(new UTF8Encoding(false, true).GetString(manifestBytes));
                Version version;
                if (manifest == null || manifest.Format != 1 || manifest.Product != "CalneRex"
                    || !Version.TryParse(manifest.Version, out version) || version.Revision < 0
                    || manifest.RevitYears == null || !Years.SequenceEqual(manifest.RevitYears))
                    throw new InvalidDataException("Манифест пакета не соответствует CalneRex для Revit 2021–2024.");
                if (expectedVersion != null && version != expectedVersion)
                    throw new InvalidDataException("Версия в манифесте не соответствует выбранному обновлению.");
                // Only a strictly lower version is refused. The same version as the minimum is
                // allowed.
                if (minimumVersion != null && version < minimumVersion)
                    throw new InvalidDataException("Установка более старой версии CalneRex запрещена.");
                // The manifest must list exactly 19 files, and the archive must hold 21 entries:
                // the payload plus the manifest and signature. Together with the distinct-name
                // check below, every payload entry is hashed exactly once.
                if (manifest.Files == null || manifest.Files.Length != PayloadPaths.Count
                    || entries.Count != PayloadPaths.Count + 2)
                    throw new InvalidDataException("Состав архива не соответствует манифесту пакета.");
                HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
                using (SHA256 sha256 = SHA256.Create())
                    foreach (ManifestFile item in manifest.Files)
                    {
                        ZipArchiveEntry data;
                        if (item == null || item.Path == null || !PayloadPaths.Contains(item.Path)
                            || !names.Add(item.Path) || !entries.TryGetValue(item.Path, out data)
                            || data.Length != item.Size)
                            throw new InvalidDataException("Состав архива не соответствует манифесту пакета.");
                        // The hash is uppercase hex and the manifest value may use either case.
                        if (!string.Equals(HashPayload(sha256, data), item.Sha256,
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Файл повреждён или заменён: " + item.Path);
                    }
                return version;
            }
        }

        private static string HashPayload(SHA256 sha256, ZipArchiveEntry entry)
        {
            // One SHA256 instance is reused for all files, so its state is reset before each file.
            sha256.Initialize();
            using (Stream stream = entry.Open())
            {
                byte[] buffer = new byte[65536];
                long left = entry.Length;
                while (left > 0)
                {
                    // Exactly the declared length is read. An early end of stream is reported as
                    // truncation, and any extra byte is reported as oversize.
                    int read = stream.Read(buffer, 0, (int)Math.Min(left, buffer.Length));
                    if (read == 0)
                        throw new InvalidDataException("Файл в пакете обрезан: " + entry.FullName);
                    sha256.TransformBlock(buffer, 0, read, buffer, 0);
                    left -= read;
                }
                if (stream.ReadByte() != -1)
                    throw new InvalidDataException("Файл в пакете превышает заявленный размер: " + entry.FullName);
            }
            sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // For example, bytes 0xAB 0x01 become "AB01".
            return BitConverter.ToString(sha256.Hash).Replace("-", "");
        }

        private static byte[] ReadMetadata(ZipArchiveEntry entry)
        {
            // Limits the manifest and the signature to between 1 and 65536 bytes before allocating
            // the buffer, so the cast to int cannot overflow.
            if (entry.Length <= 0 || entry.Length > 65536)
                throw new InvalidDataException("Недопустимый размер манифеста или подписи пакета.");
            using (Stream stream = entry.Open())
            {
                byte[] buffer = new byte[(int)entry.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read == 0)
                        throw new InvalidDataException("Манифест или подпись пакета повреждены.");
                    offset += read;
                }
                if (stream.ReadByte() != -1)
                    throw new InvalidDataException("Недопустимый размер манифеста или подписи пакета.");
                return buffer;
            }
        }

        /// <summary>
        /// JavaScriptSerializer fills these public properties from JSON fields with the same names.
        /// A missing field keeps its default, so an absent Format is 0 and fails the check.
        /// </summary>
        private sealed class Manifest
        {
            public int Format { get; set; }
            public string Product { get; set; }
            public string Version { get; set; }
            public string[] RevitYears { get; set; }
            public ManifestFile[] Files { get; set; }
        }

        /// <summary>
        /// Size is compared with the entry's uncompressed length, and Sha256 with the hex digest
        /// from HashPayload.
        /// </summary>
        private sealed class ManifestFile
        {
            public string Path { get; set; }
            public long Size { get; set; }
            public string Sha256 { get; set; }
        }
    }
}
