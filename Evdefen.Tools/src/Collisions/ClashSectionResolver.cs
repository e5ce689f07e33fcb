/*
 * Picks a section code out of a model name. The upper-cased name is split into letter runs with
 * optional trailing digits, and the runs are scanned from the end. The first run whose letters,
 * with the digits removed, are in Codes is returned with its digits kept. For example,
 * "жк_кр2_ов1" gives tokens ЖК, КР2 and ОВ1, and the result is "ОВ1". If no run matches, the
 * original name is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Evdefen.Commands.Collisions
{
    static class ClashSectionResolver
    {
        static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "АР", "АИ", "АС", "КР", "КЖ", "КМ", "КМД", "ОВ", "ОВИК", "ВК", "НВК", "ИТП", "ТС", "ТМ",
            "ЭОМ", "ЭО", "ЭМ", "ЭС", "СС", "СКС", "АПС", "СОУЭ", "АУПТ", "АОВ", "АК", "АТМ", "АСУ", "БМС",
            "КИП", "ГП", "ПЗУ", "ТХ", "ГС", "ГСВ", "ГСН", "ХС", "ПТ", "НС", "ОДИ", "МГН", "ДИ", "ЛА"
        };

        public static string Resolve(string modelName)
        {
            // Blank input is returned as given, so null stays null.
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return modelName;
            }

            // Upper-casing first means a matched token is returned in upper case even when the
            // name was lower case. Separators such as underscores and dots split the tokens.
            var matches = Regex.Matches(modelName.ToUpperInvariant(), @"[А-ЯЁA-Z]+[0-9]*", RegexOptions.CultureInvariant);
            for (var index = matches.Count - 1; index >= 0; index--)
            {
                var value = matches[index].Value;
                // Only the trailing digits are removed before the lookup, so "КМД3" is looked up
                // as "КМД".
                var code = Regex.Replace(value, @"\d+$", string.Empty);
                if (Codes.Contains(code))
                {
                    return value;
                }
            }

            return modelName;
        }
    }
}
