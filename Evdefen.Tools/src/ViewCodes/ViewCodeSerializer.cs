/*
 * Turns a view's state into a compact text code and parses such a code back. `Serialize` writes a
 * fixed-order binary record: GUID, view id, view type, a flag byte and then sections that are
 * present only when their flag or boolean is set. It prefixes a mode byte, deflates the record
 * only when that makes it smaller, and emits "RV1:" plus URL-safe base64 without padding.
 * `Deserialize` undoes each step and reads the fields in exactly the same order. It rejects
 * unknown flag bits, oversized counts, leftover bytes and non-finite coordinates, reporting every
 * such failure as one `FormatException`. Any change to the write order must be mirrored in the
 * read order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ViewCodes
{
    /// <summary>Binary URL-safe RV1: view-code codec.</summary>
    internal static class ViewCodeSerializer
    {
        /// <summary>
        /// `Deserialize` matches this prefix case-insensitively.
        /// </summary>
        private const string Prefix = "RV1:";

        /// <summary>Serializes viewpoint, crop settings and selected elements.</summary>
        public static string Serialize(ViewCodeData data)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // The layout is a 16-byte GUID, an int32 view id and an int32 view type;
                // `Deserialize` reads these back in the same order.
                w.Write(data.SourceDocumentGuid.ToByteArray());
                w.Write(data.ViewElementId);
                w.Write((int)data.ViewType);
                // Bits 0x01 through 0x40 each hold one boolean; 0x80 is never set here, and
                // `Deserialize` rejects codes that have it.
                byte flags = 0;
                if (data.HasCropState) flags |= 0x01;
                if (data.CropBoxActive) flags |= 0x02;
                if (data.CropBoxVisible) flags |= 0x04;
                if (data.HasSectionBoxState) flags |= 0x08;
                if (data.SectionBoxActive) flags |= 0x10;
                if (data.HasCropBox) flags |= 0x20;
                if (data.HasSectionBox) flags |= 0x40;
                w.Write(flags);
                // Each box is written only when its flag is set, as six points (18 doubles, 144
                // bytes).
                if (data.HasCropBox) WriteBoundingBox(w, data.CropBox);
                if (data.HasSectionBox) WriteBoundingBox(w, data.SectionBox);
                w.Write(data.HasLevel);
                // A null level name is written as an empty string because
                // `BinaryWriter.Write(string)` throws on null.
                if (data.HasLevel) { w.Write(data.LevelName ?? string.Empty); w.Write(data.LevelElevation); }
                // A count prefix precedes the ids, 4 bytes each; `Deserialize` rejects counts
                // above 100000.
                w.Write(data.SelectedElementIds.Count);
                foreach (int id in data.SelectedElementIds) w.Write(id);
                w.Write(data.HasOrientation);
                if (data.HasOrientation)
                {
                    w.Write(data.IsPerspective);
                    WritePoint(w, data.Eye);
                    WritePoint(w, data.Up);
                    WritePoint(w, data.Forward);
                }
                // The zoom corners have no flag and are always written, so both must be non-null.
                WritePoint(w, data.ZoomCorner1);
                WritePoint(w, data.ZoomCorner2);
                // Flushing pushes any buffered writer data into the stream before `ToArray` copies
                // it.
                w.Flush();
                byte[] raw = ms.ToArray();
                byte[] deflated = Compress(raw);
                // Compression is kept only if strictly smaller. For example, 120 raw bytes
                // deflated to 90 give mode byte 1 and a 91-byte packed array; if deflate produced
                // 130, the raw bytes are copied with mode 0.
                bool compressed = deflated.Length < raw.Length;
                byte[] packed = new byte[(compressed ? deflated.Length : raw.Length) + 1];
                packed[0] = (byte)(compressed ? 1 : 0);
                Buffer.BlockCopy(compressed ? deflated : raw, 0, packed, 1, packed.Length - 1);
                // A 91-byte packed array gives 124 base64 characters ending in "=="; trimming
                // leaves 122, and '+'/'/' become '-'/'_' so the code is URL-safe.
                return Prefix + Convert.ToBase64String(packed).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>Parses and validates one RV1 code.</summary>
        public static ViewCodeData Deserialize(string code)
        {
            // Null becomes empty, which fails the prefix check and throws `FormatException`.
            string value = (code ?? string.Empty).Trim();
            if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Поддерживаются только актуальные коды RV1.");
            string b64 = value.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: a length of 122 (mod 4 = 2) gets two '='. A length
            // with mod 4 = 1 gets three, which `FromBase64String` rejects, and the catch below
            // reports it.
            b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
            try
            {
                byte[] packed = Convert.FromBase64String(b64);
                // The packed array needs a mode byte plus at least one body byte, and the mode
                // must be 0 (raw) or 1 (deflated).
                if (packed.Length < 2 || (packed[0] != 0 && packed[0] != 1)) throw new FormatException();
                byte[] body = new byte[packed.Length - 1];
                Buffer.BlockCopy(packed, 1, body, 0, body.Length);
                using (MemoryStream ms = new MemoryStream(packed[0] == 1 ? Decompress(body) : body))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    // If fewer than 16 bytes remain, `ReadBytes` returns a short array and the
                    // `Guid` constructor throws `ArgumentException`, which the filter below
                    // catches.
                    ViewCodeData d = new ViewCodeData
                    {
                        SourceDocumentGuid = new Guid(r.ReadBytes(16)),
                        ViewElementId = r.ReadInt32(),
                        ViewType = (ViewType)r.ReadInt32()
                    };
                    byte flags = r.ReadByte();
                    // Serialize never sets bit 0x80, so a code with it set is treated as corrupt.
                    if ((flags & 0x80) != 0) throw new FormatException();
                    d.HasCropState = (flags & 0x01) != 0;
                    d.CropBoxActive = (flags & 0x02) != 0;
                    d.CropBoxVisible = (flags & 0x04) != 0;
                    d.HasSectionBoxState = (flags & 0x08) != 0;
                    d.SectionBoxActive = (flags & 0x10) != 0;
                    d.HasCropBox = (flags & 0x20) != 0;
                    d.HasSectionBox = (flags & 0x40) != 0;
                    if (d.HasCropBox) d.CropBox = ReadBoundingBox(r);
                    if (d.HasSectionBox) d.SectionBox = ReadBoundingBox(r);
                    d.HasLevel = r.ReadBoolean();
                    if (d.HasLevel) { d.LevelName = r.ReadString(); d.LevelElevation = r.ReadDouble(); }
                    int count = r.ReadInt32();
                    // The count is bounded before the loop, so a damaged length cannot drive a
                    // huge allocation or loop.
                    if (count < 0 || count > 100000) throw new FormatException();
                    for (int i = 0; i < count; i++) d.SelectedElementIds.Add(r.ReadInt32());
                    d.HasOrientation = r.ReadBoolean();
                    if (d.HasOrientation) { d.IsPerspective = r.ReadBoolean(); d.Eye = ReadPoint(r); d.Up = ReadPoint(r); d.Forward = ReadPoint(r); }
                    d.ZoomCorner1 = ReadPoint(r);
                    d.ZoomCorner2 = ReadPoint(r);
                    // Every byte must be consumed; leftover data means the layout does not match
                    // what `Serialize` writes.
                    if (ms.Position != ms.Length) throw new FormatException();
                    Validate(d);
                    return d;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException || ex is InvalidDataException || ex is ArgumentException)
            {
                throw new FormatException("Код вида повреждён или имеет неподдерживаемый формат.", ex);
            }
        }

        /// <summary>
        /// Collects the zoom corners, the orientation points and all six points of each present
        /// box, and rejects any NaN or infinite coordinate. It also rejects near-zero `Up` or
        /// `Forward` vectors (length below 1e-9) when an orientation is present.
        /// </summary>
        private static void Validate(ViewCodeData data)
        {
            List<XYZ> points = new List<XYZ>{ data.ZoomCorner1, data.ZoomCorner2 };
            if (data.HasOrientation) { points.Add(data.Eye); points.Add(data.Up); points.Add(data.Forward); }
            if (data.HasCropBox) AddBoundingBoxPoints(points, data.CropBox);
            if (data.HasSectionBox) AddBoundingBoxPoints(points, data.SectionBox);
            foreach (XYZ point in points)
                if (!IsFinite(point.X) || !IsFinite(point.Y) || !IsFinite(point.Z))
                    throw new FormatException();
            if (data.HasOrientation && (data.Up.GetLength() < 1e-9 || data.Forward.GetLength() < 1e-9))
                throw new FormatException();
        }

        private static void AddBoundingBoxPoints(ICollection<XYZ> points, BoundingBoxXYZ box)
        {
            // A flagged box that is null fails validation with `FormatException`.
            if (box == null) throw new FormatException();
            points.Add(box.Min); points.Add(box.Max); points.Add(box.Transform.Origin); points.Add(box.Transform.BasisX); points.Add(box.Transform.BasisY); points.Add(box.Transform.BasisZ);
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        private static void WritePoint(BinaryWriter writer, XYZ point) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }

        private static XYZ ReadPoint(BinaryReader reader) { return new XYZ(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); }

        private static void WriteBoundingBox(BinaryWriter writer, BoundingBoxXYZ box)
        {
            // The points are written as `Min`, `Max`, `Origin`, `BasisX`, `BasisY`, `BasisZ`;
            // `ReadBoundingBox` reads them in exactly this order.
            WritePoint(writer, box.Min); WritePoint(writer, box.Max); WritePoint(writer, box.Transform.Origin); WritePoint(writer, box.Transform.BasisX); WritePoint(writer, box.Transform.BasisY); WritePoint(writer, box.Transform.BasisZ);
        }

        private static BoundingBoxXYZ ReadBoundingBox(BinaryReader reader)
        {
            XYZ min = ReadPoint(reader), max = ReadPoint(reader), origin = ReadPoint(reader), x = ReadPoint(reader), y = ReadPoint(reader), z = ReadPoint(reader);
            // The identity transform is only a starting value; all four parts are overwritten with
            // the decoded origin and bases.
            Transform t = Transform.Identity; t.Origin = origin; t.BasisX = x; t.BasisY = y; t.BasisZ = z;
            return new BoundingBoxXYZ { Min = min, Max = max, Transform = t };
        }

        private static byte[] Decompress(byte[] compressed)
        {
            // Malformed deflate data makes `CopyTo` throw `InvalidDataException`, which
            // `Deserialize` reports as a `FormatException`.
            using (MemoryStream input = new MemoryStream(compressed))
            using (DeflateStream stream = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); }
        }

        private static byte[] Compress(byte[] raw)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // `leaveOpen` is true so disposing the deflate stream, which writes its final
                // block, leaves `output` readable for `ToArray`.
                using (DeflateStream stream = new DeflateStream(output, CompressionLevel.Optimal, true)) stream.Write(raw, 0, raw.Length);
                return output.ToArray();
            }
        }
    }

}
