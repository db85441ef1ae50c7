// Stand-in for PluralizationService of the .NET Framework assembly System.Data.Entity.Design,
// which Mono lacks and no package serves. Only the members usbHID's XmlWrapper calls, doing
// English plurals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Data.Entity.Design.PluralizationServices
{
    public class PluralizationService
    {
        private static readonly Dictionary<string, string> Irregulars = new Dictionary<string, string>
        {
            { "person", "people" }, { "man", "men" }, { "woman", "women" }, { "child", "children" },
            { "tooth", "teeth" }, { "foot", "feet" }, { "mouse", "mice" }, { "goose", "geese" },
            { "ox", "oxen" }, { "index", "indices" }, { "matrix", "matrices" }, { "vertex", "vertices" },
            { "datum", "data" }, { "criterion", "criteria" }, { "analysis", "analyses" },
            { "potato", "potatoes" }, { "tomato", "tomatoes" }, { "hero", "heroes" }, { "echo", "echoes" },
            { "leaf", "leaves" }, { "half", "halves" }, { "knife", "knives" }, { "life", "lives" },
            { "wife", "wives" }, { "wolf", "wolves" }, { "shelf", "shelves" }, { "self", "selves" },
        };

        private static readonly HashSet<string> Uncountables = new HashSet<string>
        {
            "equipment", "information", "rice", "money", "species", "series", "fish", "sheep",
            "deer", "news", "audio", "data", "software", "hardware", "firmware", "settings",
        };

        public static PluralizationService CreateService(CultureInfo culture)
        {
            // A null culture fails here with a NullReferenceException, whereas the .NET Framework
            // method throws ArgumentNullException. For an English culture this stub returns an
            // instance of itself; the framework returns a subclass of its abstract class.
            if (culture.TwoLetterISOLanguageName != "en")
                throw new NotImplementedException("Only English is supported: " + culture.Name);
            return new PluralizationService();
        }

        public string Pluralize(string word)
        {
            if (string.IsNullOrEmpty(word))
                return word;
            string lower = word.ToLowerInvariant();
            if (Uncountables.Contains(lower) || Irregulars.ContainsValue(lower))
                return word;
            if (Irregulars.TryGetValue(lower, out string plural))
                return word.Substring(0, 1) + plural.Substring(1);
            // A word ending in a single s, other than -us and -is, is taken as already plural.
            if (lower.EndsWith("s") && !lower.EndsWith("ss") && !lower.EndsWith("us") && !lower.EndsWith("is"))
                return word;
            if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
                return word + "es";
            if (lower.Length > 1 && lower.EndsWith("y") && !"aeiou".Contains(lower[lower.Length - 2]))
                return word.Substring(0, word.Length - 1) + "ies";
            return word + "s";
        }
    }
}
