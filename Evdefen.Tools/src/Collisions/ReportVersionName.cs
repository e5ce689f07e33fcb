/*
 * Parses version folder names of the form yyyy.MM.dd, optionally followed by underscores or spaces
 * and a free-text part, into a date and that part. PartOf and SamePart compare names by their part
 * alone.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evdefen.Commands.Collisions
{
    internal static class ReportVersionName
    {
        /// <summary>
        /// Anything right after the date other than underscores, spaces or the end makes the match
        /// fail. Trailing whitespace is absorbed outside the part group.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^(?<date>\d{4}\.\d{2}\.\d{2})(?:[_ ]+(?<part>.*?))?\s*$",
            RegexOptions.CultureInvariant);

        public static bool TryParse(string name, out DateTime date)
        {
            return TryParse(name, out date, out _);
        }

        public static bool TryParse(string name, out DateTime date, out string part)
        {
            date = default(DateTime);
            part = "";
            var match = Pattern.Match(name ?? "");
            // The regex only checks digit counts, so TryParseExact is what rejects impossible
            // values such as month 13.
            if (!match.Success || !DateTime.TryParseExact(
                    match.Groups["date"].Value,
                    "yyyy.MM.dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out date))
            {
                return false;
            }

            // The lazy group can leave trailing underscores, which this trim removes.
            part = match.Groups["part"].Value.Trim('_', ' ');
            return true;
        }

        public static string PartOf(string name)
        {
            return TryParse(name, out _, out var part) ? part : "";
        }

        /// <summary>
        /// Names that don't parse both give an empty part, so two such names compare equal.
        /// </summary>
        public static bool SamePart(string first, string second)
        {
            return string.Equals(PartOf(first), PartOf(second), StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
