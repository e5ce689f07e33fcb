/*
 * Builds string keys that identify a clash across exports, and rewrites older saved keys into the
 * same form so they can be matched. When element data exists, the key is
 * v2|name|grid|elementA|elementB. The two element keys are sorted ordinally, so swapping element 1
 * and element 2 gives the same key. Without elements, a v2f key built from the test, group, name
 * and grid is used. Every part is trimmed and lower-cased. The file also derives two shared file
 * paths in a report's directory.
 */
using System;
using System.IO;
using System.Linq;

namespace Evdefen.Commands.Collisions
{
    internal static class ClashIdentity
    {
        public static string Create(ClashTest test, ClashGroup group, ClashItem item)
        {
            var firstElement = ElementKey(item?.Element1);
            var secondElement = ElementKey(item?.Element2);
            // Blank element keys are removed before sorting. For example, "b:12" and "a:7" become
            // "a:7", "b:12". With only one element, the last key field is empty.
            var elements = new[] { firstElement, secondElement }.Where(value => !string.IsNullOrWhiteSpace(value)).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            if (elements.Length > 0)
            {
                // Test and group names are not part of this key, so the same element pair with the
                // same name and grid matches even when the clash appears under a different test or
                // group.
                return string.Join("|", new[]
                {
                    "v2",
                    Normalize(item?.Name), Normalize(item?.GridLocation), elements.ElementAtOrDefault(0) ?? "", elements.ElementAtOrDefault(1) ?? ""
                });
            }

            return string.Join("|", new[]
            {
                "v2f",
                Normalize(test?.Name), Normalize(group?.Name), Normalize(item?.Name), Normalize(item?.GridLocation)
            });
        }

        public static string NormalizeSavedKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "";
            }

            // Keys already in either current form are returned as they are, not even lower-cased.
            if (key.StartsWith("v2|", StringComparison.Ordinal) || key.StartsWith("v2f|", StringComparison.Ordinal))
            {
                return key;
            }

            var parts = key.Split('|');
            // Fewer than six fields is not the legacy layout handled below, so the key is only
            // trimmed.
            if (parts.Length < 6)
            {
                return key.Trim();
            }

            // The legacy layout is read as test, group, name and grid in fields 0 to 3, with
            // elements in fields 4 and 5. This is the same order that Create uses for the v2f and
            // v2 keys.
            var elements = new[] { NormalizeLegacyElement(parts[4]), NormalizeLegacyElement(parts[5]) }.Where(value => !string.IsNullOrWhiteSpace(value)).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            if (elements.Length > 0)
            {
                return string.Join("|", new[]
                {
                    "v2",
                    Normalize(parts[2]),
                    Normalize(parts[3]),
                    elements.ElementAtOrDefault(0) ?? "",
                    elements.ElementAtOrDefault(1) ?? ""
                });
            }

            return string.Join("|", new[]
            {
                "v2f",
                Normalize(parts[0]),
                Normalize(parts[1]),
                Normalize(parts[2]),
                Normalize(parts[3])
            });
        }

        public static string GetSharedStatusPath(string reportSpecificPath)
        {
            // Both shared files sit in the report's directory under fixed names. A path with no
            // directory part gives a bare file name.
            return Path.Combine(Path.GetDirectoryName(reportSpecificPath) ?? "", "evdefen-version-statuses.xml");
        }

        public static string GetSharedActivityPath(string reportSpecificPath)
        {
            return Path.Combine(Path.GetDirectoryName(reportSpecificPath) ?? "", "evdefen-version-data.xml");
        }

        static string ElementKey(ClashElement element)
        {
            if (element == null)
            {
                return "";
            }

            var id = Convert.ToString(element.ElementId)?.Trim();
            var model = NormalizeModel(element.ModelName);
            // When both the ID and the model are blank, the result is empty, so the element is
            // dropped from the key.
            if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(model))
            {
                return "";
            }

            // The model loses its extension and both parts are lower-cased. For example, model
            // "Arch.RVT" with ID "123" gives "arch:123".
            return model + ":" + Normalize(id);
        }

        static string NormalizeLegacyElement(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // The last colon is used as the split point, so a model name that contains a colon
            // keeps everything before the final one.
            var separator = value.LastIndexOf(':');
            if (separator < 0)
            {
                return Normalize(value);
            }

            return NormalizeModel(value.Substring(0, separator)) + ":" + Normalize(value.Substring(separator + 1));
        }

        static string NormalizeModel(string value)
        {
            var normalized = Normalize(value);
            var extension = Path.GetExtension(normalized);
            // Only the final extension is removed: "plan.v2.rvt" gives "plan.v2".
            return string.IsNullOrWhiteSpace(extension) ? normalized : normalized.Substring(0, normalized.Length - extension.Length);
        }

        static string Normalize(string value)
        {
            return (value ?? "").Trim().ToLowerInvariant();
        }
    }
}
