/*
 * The clue texts as localization keys: the plugin stores and writes keys such as
 * "$ixtavo_axe_paces", and the game's Localization turns them into the English words registered
 * here, so stored clues and journal notes read in whatever words are registered.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CylaTra.AxeClues
{
    internal static class ClueLocalization
    {
        /// <summary>
        /// The English word of every key the plugin uses, as 0.4.1 wrote them in plain text.
        /// </summary>
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "notes", "Scratched notes" }, { "earlier", "Earlier" }, { "day", "Day" },
            { "runestone", "Runestone" }, { "chest", "Chest" },
            { "trail", "A faint trail traces scratch {0}." },
            { "clear", "Clear scratched notes" }, { "cleared", "Scratched notes cleared." },
            { "rune_heading", "Scratches beneath the old words:" },
            { "chest_heading", "Scratches inside the chest lid:" },
            { "empty", "Only empty timbers remain here. Perhaps another carved trail will point onward." },
            { "paces", "paces" }, { "tall", "tall timbers" }, { "low", "low timbers" }, { "water", "across the water" },
            { "dir_n", "N" }, { "dir_ne", "NE" }, { "dir_e", "E" }, { "dir_se", "SE" },
            { "dir_s", "S" }, { "dir_sw", "SW" }, { "dir_w", "W" }, { "dir_nw", "NW" }
        };

        /// <summary>
        /// A clue line in 0.4.1's plain wording. Example: "1200 paces NE — low timbers, across the
        /// water".
        /// </summary>
        static readonly Regex PlainClue = new Regex("(\\d+) paces (N|NE|E|SE|S|SW|W|NW) — (tall|low) timbers(, across the water)?");

        /// <summary>
        /// Registers the English words with the game, so that the journal topic and notes, which
        /// the game's texts dialog localizes by itself, read as words. Example: "$ixtavo_axe_notes"
        /// then reads "Scratched notes".
        /// </summary>
        internal static void Initialize()
        {
            foreach (KeyValuePair<string, string> word in English) Localization.instance.AddWord(Key(word.Key).Substring(1), word.Value);
        }

        /// <summary>Example: Key("dir_ne") is "$ixtavo_axe_dir_ne".</summary>
        internal static string Key(string name) { return "$ixtavo_axe_" + name; }

        /// <summary>Example: Text("$ixtavo_axe_low") is "low timbers".</summary>
        internal static string Text(string text) { return Localization.instance.Localize(text); }

        /// <summary>Example: Format("trail", new object[]{2}) is "A faint trail traces scratch 2.".</summary>
        internal static string Format(string name, object[] args) { return string.Format(Text(Key(name)), args); }

        /// <summary>The day label before a note's time. Example: day 5 gives "$ixtavo_axe_day 5", shown as "Day 5".</summary>
        internal static string DayToken(int day) { return Key("day") + " " + day; }

        /// <summary>
        /// Rewrites every clue line in 0.4.1's plain wording into keys, wherever it stands; all else
        /// stays, so a second call changes nothing. Example: "1200 paces NE — low timbers, across
        /// the water" becomes "1200 $ixtavo_axe_paces $ixtavo_axe_dir_ne — $ixtavo_axe_low,
        /// $ixtavo_axe_water".
        /// </summary>
        internal static string UpgradeClue(string text)
        {
            return PlainClue.Replace(text, m => m.Groups[1].Value + " " + Key("paces") + " " + Key("dir_" + m.Groups[2].Value.ToLowerInvariant()) + " — " + Key(m.Groups[3].Value) + (m.Groups[4].Success ? ", " + Key("water") : ""));
        }
    }
}
