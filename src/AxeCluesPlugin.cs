/*
 * Turns runestone reads and ruin-chest openings in the Meadows into short distance-and-direction
 * clues toward the nearest unchecked WoodHouse2 and WoodHouse6 locations, skipping any axe head
 * the player already carries. Static entry points (BeforeRune/AfterRune,
 * BeforeInventoryHide/AfterInventoryHide, the world-deletion pair and the scratch-text calls)
 * reach the single live plugin through Instance. They compose or reload a clue, append it to one
 * journal entry marked with hidden tokens, and queue a trail of fading ground arrows. Update
 * drives the rest each frame: it reloads per-world progress when the world UID changes, migrates
 * older notes once per player, animates the trail and, on the server, marks ruins without a chest
 * as checked. Progress lives in one config file per world, and entries found in the main config
 * are moved there at start-up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CylaTra.AxeClues
{
    [BepInPlugin("ixtavo.mods.axeclues", "MelveDex", "0.4.3")]
    public sealed class AxeCluesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy or when migration fails; Update and every static
        /// entry point check it first, so a stopped plugin does nothing.
        /// </summary>
        internal static AxeCluesPlugin Instance;
        /// <summary>
        /// Private game members reached by reflection; each is null if the member cannot be found.
        /// Only CurrentContainer stops start-up, while the others are null-checked where they are
        /// used, so journal, clear-button and day features quietly fall back.
        /// </summary>
        static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        static readonly FieldInfo KnownTexts = AccessTools.Field(typeof(Player), "m_knownTexts");
        static readonly FieldInfo TextsDialogField = AccessTools.Field(typeof(InventoryGui), "m_textsDialog");
        static readonly FieldInfo JournalTexts = AccessTools.Field(typeof(TextsDialog), "m_texts");
        static readonly MethodInfo SelectedText = AccessTools.Method(typeof(TextsDialog), "GetSelectedText");
        static readonly MethodInfo SetupTexts = AccessTools.Method(typeof(TextsDialog), "Setup");
        static readonly MethodInfo CurrentDay = AccessTools.Method(typeof(EnvMan), "GetCurrentDay");
        /// <summary>
        /// Known-text topic of the single clue journal; the per-note hidden token and the clear
        /// button both depend on it.
        /// </summary>
        const string JournalKey = "$ixtavo_axe_notes";
        /// <summary>
        /// Older journal topic; MigrateNotes folds its content into JournalKey and then removes it.
        /// </summary>
        const string LegacyJournalKey = "Scratched notes";
        /// <summary>
        /// Separators that older notes placed between a runestone's own text and an appended clue;
        /// RuneMarkerIndex tries this one before the older marker, and MigrateNotes cuts the text
        /// at whichever it finds.
        /// </summary>
        const string RuneClueMarker = "\n\nScratches beneath the old words:\n";
        const string OldRuneClueMarker = "\n\nAnother hand has scratched a trail beneath the old words:\n";

        /// <summary>
        /// Location prefabs whose placed instances make an untouched chest within 20 units count as
        /// a ruin chest (see IsRuinChest); this set is wider than the two prefabs that can become
        /// clue targets.
        /// </summary>
        static readonly string[] ClueSourceRuins = {
            "WoodHouse1", "WoodHouse2", "WoodHouse3", "WoodHouse4",
            "WoodHouse5", "WoodHouse6", "WoodHouse7", "WoodHouse8",
            "WoodHouse9", "WoodHouse10", "WoodHouse11", "WoodHouse12",
            "WoodHouse13"
        };

        /// <summary>
        /// One possible clue target. A default value has Valid false and means nothing was found.
        /// Candidates rebuilt by DecodeRune carry only Head, Position and Valid, with Position.y
        /// set to zero.
        /// </summary>
        struct Candidate
        {
            public string Key;
            public Vector3 Position;
            public float Distance;
            public string Head;
            public string Landmark;
            public bool WaterCrossing;
            public bool Valid;
        }

        ConfigEntry<float> clueRange;
        ConfigEntry<bool> avoidWaterCrossings;
        ConfigEntry<string> checkedWorldSites;
        ConfigEntry<string> readWorldLids;
        ConfigFile worldConfig;
        string worldProgressDirectory;
        Harmony harmony;
        /// <summary>
        /// Scratch buffer shared by FindCandidate, IsRuinChest and MarkNearbyRuins; each clears it
        /// before FindLocations fills it, so its contents are meaningful only right after such a
        /// call.
        /// </summary>
        List<ZoneSystem.LocationInstance> locations = new List<ZoneSystem.LocationInstance>();
        /// <summary>
        /// In-memory mirrors of the per-world ';'-joined config strings; EnsureWorld fills them,
        /// and SaveChecked or AfterInventoryHide writes them back.
        /// </summary>
        readonly HashSet<string> checkedSites = new HashSet<string>();
        readonly HashSet<string> readLids = new HashSet<string>();
        /// <summary>
        /// long.MinValue is treated as no world loaded, so the first Update always loads progress;
        /// the world-deletion pair uses the same value to mean an unknown world.
        /// </summary>
        long worldUid = long.MinValue;
        float nextEmptyCheck;
        /// <summary>
        /// Dwell tracking for CheckEmptyRuin: the key of the unchecked site the player is standing
        /// at, and the time they arrived there.
        /// </summary>
        float nearEmptySince;
        string nearEmptyKey;
        /// <summary>
        /// BeforeRune sets these for one runestone read; AfterRune and ShowScratchText consume
        /// them, and ClearPendingRune resets them.
        /// </summary>
        string pendingRuneClue;
        string pendingRuneSource;
        List<Candidate> pendingTrail;
        readonly List<Candidate> trail = new List<Candidate>();
        readonly LineRenderer[] arrows = new LineRenderer[3];
        Material arrowMaterial;
        /// <summary>
        /// A value of -1 means the trail has not started yet, and UpdateTrail then sets it to the
        /// current time plus trailDelay. trailLastIndex records which target last showed its centre
        /// message.
        /// </summary>
        float trailStarted = -1f;
        float trailDelay = .5f;
        int trailLastIndex = -1;
        bool trailWarning;
        bool journalWarning;
        MethodInfo guiButton;
        /// <summary>
        /// The last player whose notes were migrated, so migration runs once per player object
        /// instead of every frame.
        /// </summary>
        Player migratedPlayer;
        readonly ScratchText scratchText = new ScratchText();

        void Awake()
        {
            Instance = this;
            clueRange = Config.Bind("Clues", "Maximum clue distance", 1800f, "Only describe candidate ruins within this straight-line distance in game units.");
            avoidWaterCrossings = Config.Bind("Clues", "Avoid water crossings", true, "Only describe ruins connected to the clue source by an approximate dry-land route. Disable to use the old nearest-site behavior.");
            // Each world's progress goes into its own file in this directory, named by
            // WorldProgressPath.
            worldProgressDirectory = Path.Combine(Paths.ConfigPath, "MelveDexWorlds");
            // Migration runs before anything is patched. If it fails, Instance is cleared and
            // nothing is patched, so the main config keeps its old entries and Update stays idle.
            try { MigrateLegacyProgress(); }
            catch (Exception error)
            {
                Logger.LogError("Could not move existing axe clue progress; mod stopped to preserve it: " + error);
                Instance = null;
                return;
            }

            // Without this field the closed chest cannot be identified, so no patches are applied
            // and no clue can ever be triggered.
            if (CurrentContainer == null)
            {
                Logger.LogError("RuneStone or InventoryGui fields changed; axe clues cannot start on this game version.");
                return;
            }

            harmony = new Harmony("ixtavo.mods.axeclues");
            harmony.PatchAll(typeof(AxeCluesPlugin).Assembly);
            ClueLocalization.Initialize();
            Logger.LogInfo("MelveDex " + Info.Metadata.Version + " ready. Read a Meadows runestone or open a Meadows chest to discover clues.");
        }

        /// <summary>
        /// Undoes the patches, destroys the arrow objects and their shared material, and clears
        /// Instance so that later static calls return early.
        /// </summary>
        void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            scratchText.Dispose();
            ClearArrows();
            if (arrowMaterial != null) Destroy(arrowMaterial);
            Instance = null;
        }

        void Update()
        {
            // Leaves Update idle when start-up migration failed (Instance is null) and when a
            // second instance exists.
            if (Instance != this) return;
            // With no player or world there is nothing to point at, so any running trail is
            // dropped.
            if (Player.m_localPlayer == null || ZNet.instance == null || ZoneSystem.instance == null) { StopTrail(); return; }
            // The order matters: EnsureWorld must load the current world's sets before the trail
            // and the empty-ruin scan use them.
            EnsureWorld();
            MigrateNotes(Player.m_localPlayer);
            UpdateTrail();
            // The empty-ruin scan runs at most once every 2 seconds, and only where Ready holds.
            if (Time.time < nextEmptyCheck || !Ready()) return;
            nextEmptyCheck = Time.time + 2f;
            CheckEmptyRuin();
        }

        /// <summary>
        /// Reloads all per-world state when the world UID changes. Example: moving from world 5 to
        /// world 7 drops the trail and the dwell key, empties both sets, opens world-7.dat, binds
        /// its two Progress entries and splits their ';'-joined values back into the sets. Empty
        /// pieces are skipped, so an empty value yields an empty set.
        /// </summary>
        void EnsureWorld()
        {
            long uid = ZNet.instance.GetWorldUID();
            if (uid == worldUid) return;
            worldUid = uid;
            StopTrail();
            nearEmptyKey = null;
            checkedSites.Clear();
            readLids.Clear();
            worldConfig = OpenWorldConfig(uid);
            checkedWorldSites = worldConfig.Bind("Progress", "Checked sites", "", "Visited axe-head ruins. Clear to reset search progress for this world.");
            readWorldLids = worldConfig.Bind("Progress", "Read chest notes", "", "Chests that already revealed a clue. Clear to repeat their notes for testing.");
            foreach (string s in checkedWorldSites.Value.Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries)) checkedSites.Add(s);
            foreach (string s in readWorldLids.Value.Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries)) readLids.Add(s);
            Logger.LogInfo("World " + uid + ": " + checkedSites.Count + " checked ruins, " + readLids.Count + " previously read chest notes.");
        }

        /// <summary>
        /// Example: UID -42 gives "world--42.dat" in the progress directory. Invariant culture
        /// keeps the digits the same on every locale.
        /// </summary>
        string WorldProgressPath(long uid)
        {
            return Path.Combine(worldProgressDirectory, "world-" + uid.ToString(CultureInfo.InvariantCulture) + ".dat");
        }

        /// <summary>
        /// The directory is created first so that a new world's file can be written; the false
        /// argument means the file is not saved just by opening it.
        /// </summary>
        ConfigFile OpenWorldConfig(long uid)
        {
            Directory.CreateDirectory(worldProgressDirectory);
            return new ConfigFile(WorldProgressPath(uid), false);
        }

        /// <summary>
        /// Decides whether a main-config entry is old per-world progress, and which section it
        /// belongs in. Example: section "World 123" with key "Checked sites" yields uid 123 and
        /// "Progress"; "World 123 rune scratches" with key "rune:10:20" yields "Rune scratches".
        /// Any other key, or a section remainder that is not an integer, returns false.
        /// </summary>
        static bool LegacyWorldEntry(ConfigDefinition definition, out long uid, out string section)
        {
            uid = 0; section = null;
            if (!definition.Section.StartsWith("World ", StringComparison.Ordinal)) return false;
            string rest = definition.Section.Substring("World ".Length);
            bool runeSection = rest.EndsWith(" rune scratches", StringComparison.Ordinal);
            if (runeSection) rest = rest.Substring(0, rest.Length - " rune scratches".Length);
            if (!long.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out uid)) return false;
            if (runeSection && definition.Key.StartsWith("rune:", StringComparison.Ordinal)) section = "Rune scratches";
            else if (!runeSection && (definition.Key == "Checked sites" || definition.Key == "Read chest notes")) section = "Progress";
            return section != null;
        }

        void MigrateLegacyProgress()
        {
            // Both bound entries and entries that BepInEx read from disk but nobody has bound (the
            // orphaned dictionary) are examined, since the main config's per-world sections are
            // not bound anywhere else in this class.
            HashSet<ConfigDefinition> keys = new HashSet<ConfigDefinition>(Config.Keys);
            Dictionary<ConfigDefinition, string> orphaned = AccessTools.Field(typeof(ConfigFile), "<OrphanedEntries>k__BackingField")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            // Throwing makes Awake stop the plugin instead of carrying on without the ability to
            // read stored progress.
            if (orphaned == null) throw new InvalidOperationException("Cannot read older world entries from BepInEx config.");
            foreach (ConfigDefinition d in orphaned.Keys) keys.Add(d);
            // Groups the matching entries by world UID so that each target file is opened and
            // saved only once.
            Dictionary<long, List<ConfigDefinition>> worlds = new Dictionary<long, List<ConfigDefinition>>();
            foreach (ConfigDefinition d in keys)
            {
                long uid; string section;
                if (!LegacyWorldEntry(d, out uid, out section)) continue;
                List<ConfigDefinition> entries;
                if (!worlds.TryGetValue(uid, out entries)) worlds.Add(uid, entries = new List<ConfigDefinition>());
                entries.Add(d);
            }
            if (worlds.Count == 0) return;
            // Automatic saving is switched off while entries are bound and removed, so the main
            // config is written once at the end. The finally block restores the earlier setting
            // even if a copy throws.
            bool save = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<long, List<ConfigDefinition>> world in worlds)
                {
                    ConfigFile target = OpenWorldConfig(world.Key);
                    foreach (ConfigDefinition d in world.Value)
                    {
                        string section; long uid;
                        // Recomputes the target section for this entry; the grouping pass has
                        // already shown that it matches.
                        LegacyWorldEntry(d, out uid, out section);
                        // Binding with an empty default returns the stored value, including values
                        // that were orphaned.
                        string legacy = Config.Bind(d.Section, d.Key, "", "Previous axe clue progress").Value;
                        ConfigEntry<string> copy = target.Bind(section, d.Key, "", "World-specific axe clue progress");
                        // A non-empty per-world value wins, so running the migration again never
                        // overwrites progress already held in the world file.
                        if (string.IsNullOrEmpty(copy.Value) && !string.IsNullOrEmpty(legacy)) copy.Value = legacy;
                    }
                    // The world file is saved before the old entries are removed, so a failure
                    // between the two steps leaves the data in the main config rather than losing
                    // it.
                    target.Save();
                    foreach (ConfigDefinition d in world.Value) Config.Remove(d);
                    Logger.LogInfo("Moved " + world.Value.Count + " progress entries for world " + world.Key + " out of the main config.");
                }
                Config.Save();
            }
            finally { Config.SaveOnConfigSet = save; }
        }

        /// <summary>
        /// Finds the UID of a world that is about to be deleted by matching both its name and its
        /// file source. It returns long.MinValue when nothing matches, when the lookup throws, or
        /// when the plugin is stopped, and AfterWorldDeleted ignores that value.
        /// </summary>
        internal static long BeforeWorldDeleted(string name, object source)
        {
            AxeCluesPlugin plugin = Instance; if (plugin == null) return long.MinValue;
            try
            {
                foreach (World world in SaveSystem.GetWorldList())
                    if (world.m_worldName == name && Equals(AccessTools.Field(typeof(World), "m_fileSource")?.GetValue(world), source)) return world.m_uid;
            }
            catch (Exception error) { plugin.Logger.LogWarning("Cannot identify deleted world: " + error.Message); }
            return long.MinValue;
        }

        /// <summary>
        /// Deletes the progress file only if the UID is gone from the world list, so a deletion
        /// that did not happen keeps the progress. Errors are logged rather than thrown.
        /// </summary>
        internal static void AfterWorldDeleted(long uid)
        {
            AxeCluesPlugin plugin = Instance; if (plugin == null || uid == long.MinValue) return;
            try
            {
                foreach (World world in SaveSystem.GetWorldList()) if (world.m_uid == uid) return;
                string path = plugin.WorldProgressPath(uid);
                if (File.Exists(path)) File.Delete(path);
                plugin.Logger.LogInfo("Removed axe clue progress for deleted world " + uid + ".");
            }
            catch (Exception error) { plugin.Logger.LogWarning("Could not clean deleted world progress: " + error.Message); }
        }

        /// <summary>
        /// Every clue and every empty-ruin check requires this, so nothing happens on a peer that
        /// is not the server, or before locations are generated.
        /// </summary>
        bool Ready()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated;
        }

        bool IsMeadows(Vector3 point)
        {
            return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Matches inventory items by their drop prefab name. Items without a drop prefab are
        /// ignored, and the result is false when there is no local player.
        /// </summary>
        static bool Carries(string prefab)
        {
            Player player = Player.m_localPlayer; if (player == null) return false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) return true;
            return false;
        }

        /// <summary>
        /// Picks the nearest unchecked location of one prefab within max(100, clue range), keeping
        /// the best land target and the best water target separately. A site counts as water when
        /// LandReachability finds no route, or when the straight line has an underwater run of at
        /// least 48 units; with land null, only the second test applies. With preferLand, a land
        /// target wins whenever one exists; otherwise the nearer one wins. Example: land at 900 and
        /// water at 400 gives 900 with preferLand and 400 without it.
        /// </summary>
        Candidate FindCandidate(bool curious, Vector3 origin, LandReachability land = null, bool preferLand = true)
        {
            string prefab = curious ? "WoodHouse6" : "WoodHouse2";
            const float MinWaterLength = 48f;
            Candidate bestLand = new Candidate();
            Candidate bestWater = new Candidate();
            float bestLandDistance = float.MaxValue, bestWaterDistance = float.MaxValue;
            locations.Clear();
            // When there are no locations of this prefab, the default invalid candidate is
            // returned.
            if (!ZoneSystem.instance.FindLocations(prefab, ref locations)) return bestLand;
            foreach (ZoneSystem.LocationInstance found in locations)
            {
                Vector3 p = found.m_position;
                string key = Key(prefab, p);
                if (checkedSites.Contains(key)) continue;
                float d = HorizontalDistance(origin, p);
                // Skips sites that are out of range or no nearer than both current bests, before
                // the costlier reachability and water sampling are done.
                if (d > Mathf.Max(100f, clueRange.Value) || (d >= bestLandDistance && d >= bestWaterDistance)) continue;
                bool hasRoute = land == null || land.Reaches(p);
                float waterLength = BroadWaterLength(origin, p);
                bool usesWater = !hasRoute || waterLength >= MinWaterLength;
                // The second filter compares only against the best candidate of the matching kind.
                if (usesWater ? d >= bestWaterDistance : d >= bestLandDistance) continue;
                Candidate candidate = new Candidate { Key = key, Position = p, Distance = d, Valid = true, WaterCrossing = usesWater, Head = curious ? "Curious" : "Mysterious", Landmark = curious ? "a tall broken timber house" : "a low abandoned timber house" };
                if (usesWater) { bestWaterDistance = d; bestWater = candidate; }
                else { bestLandDistance = d; bestLand = candidate; }
            }
            if (!preferLand && bestWater.Valid && (!bestLand.Valid || bestWater.Distance < bestLand.Distance))
                return bestWater;
            return bestLand.Valid ? bestLand : bestWater;
        }

        /// <summary>
        /// Builds one quoted line for each axe head the player does not carry, the mysterious line
        /// first, and returns the targets in the same order. Carrying both heads, failing Ready, or
        /// finding no valid site returns null. When water avoidance is on, one LandReachability is
        /// built per clue and shared by both lines.
        /// </summary>
        string ComposeClue(Vector3 origin, out List<Candidate> targets)
        {
            targets = new List<Candidate>();
            if (!Ready()) return null;
            bool hasCurious = Carries("AxeHead1"), hasMysterious = Carries("AxeHead2");
            if (hasCurious && hasMysterious) return null;
            List<string> lines = new List<string>();
            LandReachability land = avoidWaterCrossings.Value
                ? new LandReachability(origin, Mathf.Max(100f, clueRange.Value))
                : null;
            if (!hasMysterious) AddLine(false, origin, lines, targets, land);
            if (!hasCurious) AddLine(true, origin, lines, targets, land);
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        void AddLine(bool curious, Vector3 origin, List<string> lines, List<Candidate> targets, LandReachability land)
        {
            Candidate c = FindCandidate(curious, origin, land, avoidWaterCrossings.Value);
            if (!c.Valid) return;
            targets.Add(c);
            // The distance is rounded to the nearest hundred, with a floor of 100. Example: 1249 →
            // 12.49 → 12 → 1200; 40 → 0 → 100.
            int rounded = Mathf.Max(100, Mathf.RoundToInt(c.Distance / 100f) * 100);
            // The line is built from ClueLocalization.Key pieces and Direction; the water note is
            // appended only for candidates classed as water crossings.
            lines.Add("\"" + rounded + " " + ClueLocalization.Key("paces") + " " + Direction(origin, c.Position) + " — " + ClueLocalization.Key(curious ? "tall" : "low") + (c.WaterCrossing ? ", " + ClueLocalization.Key("water") : "") + "\"");
            Logger.LogInfo(c.Head + " clue: source " + Point(origin) + ", target " + c.Key + " at " + Point(c.Position) + ", " + Mathf.RoundToInt(c.Distance) + " paces; longest direct water stretch " + Mathf.RoundToInt(BroadWaterLength(origin, c.Position)) + " paces; " + (c.WaterCrossing ? "water crossing indicated" : "land route indicated") + "; world UID " + worldUid + ".");
        }

        /// <summary>
        /// Terrain below this height in units is under water; BroadWaterLength and LandReachability
        /// both read it. Example: terrain at 30 units is under water.
        /// </summary>
        internal const float WaterLevel = 30.3f;

        /// <summary>
        /// Returns the longest continuous stretch of the straight line whose terrain height is
        /// below WaterLevel, sampling about every 8 units.
        /// Example: a 100-unit line gives 13 segments of about 7.7 units and
        /// tests the 12 interior points, so three low points in a row count as about 23 units. The
        /// endpoints are never tested, and a zero-length line or a missing generator returns 0.
        /// </summary>
        static float BroadWaterLength(Vector3 from, Vector3 to)
        {
            if (WorldGenerator.instance == null) return 0f;
            float distance = HorizontalDistance(from, to);
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 8f));
            // Sample only the interior of the line.
            float lengthEach = distance / samples, best = 0f, run = 0f;
            for (int i = 1; i < samples; i++)
            {
                float t = i / (float)samples;
                float height = WorldGenerator.instance.GetHeight(Mathf.Lerp(from.x, to.x, t), Mathf.Lerp(from.z, to.z, t));
                if (height < WaterLevel) { run += lengthEach; best = Mathf.Max(best, run); }
                else run = 0f;
            }
            return best;
        }

        /// <summary>
        /// Prepares a runestone clue only for the local player's plain interaction with a Meadows
        /// stone on the server. The clue is fixed the first time the stone is read and is stored in
        /// the world file under "Rune scratches", keyed by rounded position, so rereading gives the
        /// same words and targets even after progress changes. On success the clue, source and
        /// targets wait in the pending fields, and active tells AfterRune to use them.
        /// </summary>
        internal static void BeforeRune(RuneStone stone, Humanoid user, bool hold, out bool active)
        {
            active = false;
            AxeCluesPlugin plugin = Instance;
            if (plugin == null || hold || user != Player.m_localPlayer || !plugin.Ready() || !plugin.IsMeadows(stone.transform.position)) return;
            plugin.EnsureWorld(); plugin.MigrateNotes(Player.m_localPlayer);
            string source = Key("rune", stone.transform.position);
            ConfigEntry<string> fixedClue = plugin.worldConfig.Bind("Rune scratches", source, "", "Clue fixed when this runestone was first read. Clear only to reroll this stone.");
            List<Candidate> targets;
            string clue = DecodeRune(fixedClue.Value, out targets);
            // An empty or undecodable saved value yields null, so the clue is composed again and
            // the new result replaces the saved one.
            if (clue == null)
            {
                clue = plugin.ComposeClue(stone.transform.position, out targets);
                // Nothing is stored when no clue could be composed, so the stone is tried again on
                // its next read.
                if (!string.IsNullOrEmpty(clue)) { fixedClue.Value = EncodeRune(clue, targets); plugin.worldConfig.Save(); }
            }
            if (string.IsNullOrEmpty(clue)) return;
            // The saved text is passed through UpgradeClue and is rewritten only when that changes
            // it, so older stored wording is converted once.
            string upgraded = ClueLocalization.UpgradeClue(clue);
            if (upgraded != clue) { fixedClue.Value = EncodeRune(upgraded, targets); plugin.worldConfig.Save(); }
            plugin.pendingTrail = targets;
            plugin.pendingRuneSource = source;
            plugin.pendingRuneClue = upgraded;
            active = true;
        }

        /// <summary>
        /// Starts the rune trail with the short delay and adds the journal note. The finally block
        /// clears the pending fields even if either step throws, so ShowScratchText cannot show a
        /// leftover clue later.
        /// </summary>
        internal static void AfterRune(RuneStone stone, bool active)
        {
            AxeCluesPlugin plugin = Instance; if (plugin == null || !active) return;
            try
            {
                plugin.QueueTrail(plugin.pendingTrail, false);
                plugin.AppendNote(Player.m_localPlayer, ClueLocalization.Key("runestone") + " " + Point(stone.transform.position), plugin.pendingRuneSource, plugin.pendingRuneClue);
            }
            finally { ClearPendingRune(); }
        }

        internal static void ClearPendingRune()
        {
            if (Instance == null) return;
            Instance.pendingRuneClue = null;
            Instance.pendingRuneSource = null;
            Instance.pendingTrail = null;
        }

        /// <summary>
        /// Adds the pending clue below a runestone's text only while a read is in progress and the
        /// viewer uses the rune style. A display failure hides the scratch text and logs a warning
        /// instead of throwing.
        /// </summary>
        internal static void ShowScratchText(TextViewer viewer, TextViewer.Style style)
        {
            AxeCluesPlugin plugin = Instance;
            if (plugin == null || plugin.pendingRuneClue == null || style != TextViewer.Style.Rune) return;
            try
            {
                string clue = ClueLocalization.Text(ClueLocalization.Key("rune_heading") + "\n" + plugin.pendingRuneClue);
                plugin.scratchText.Show(viewer, clue);
            }
            catch (Exception error) { plugin.scratchText.Hide(); plugin.Logger.LogWarning("Could not display scratch text: " + error.Message); }
        }

        internal static void HideScratchText() { Instance?.scratchText.Hide(); }

        /// <summary>
        /// The stored format is the clue as UTF-8 Base64, followed by one '|'-separated "Head,x,z"
        /// part per target. Base64 keeps any '|' or ',' inside the clue from breaking the split,
        /// and the round-trip "R" format with invariant culture restores the same floats on any
        /// locale. Example: one target gives "&lt;base64&gt;|Mysterious,12.5,-80".
        /// </summary>
        static string EncodeRune(string clue, List<Candidate> targets)
        {
            List<string> parts = new List<string> { Convert.ToBase64String(Encoding.UTF8.GetBytes(clue)) }; foreach (Candidate c in targets) parts.Add(c.Head + "," + c.Position.x.ToString("R", CultureInfo.InvariantCulture) + "," + c.Position.z.ToString("R", CultureInfo.InvariantCulture)); return string.Join("|", parts);
        }

        /// <summary>
        /// Reverses EncodeRune. Any malformed part makes the whole value count as missing (null).
        /// Rebuilt targets get y = 0, which only the trail uses, and the trail ignores height.
        /// </summary>
        static string DecodeRune(string saved, out List<Candidate> targets)
        {
            targets = new List<Candidate>(); if (string.IsNullOrEmpty(saved)) return null;
            try
            {
                string[] parts = saved.Split('|'); string clue = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] p = parts[i].Split(',');
                    targets.Add(new Candidate { Head = p[0], Valid = true, Position = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), 0, float.Parse(p[2], CultureInfo.InvariantCulture)) });
                }
                return clue;
            } catch { return null; }
        }

        /// <summary>
        /// Reads the open container while the inventory GUI still references it, so that
        /// AfterInventoryHide can act on the chest that was just closed.
        /// </summary>
        internal static Container BeforeInventoryHide(InventoryGui gui) { return Instance == null ? null : CurrentContainer.GetValue(gui) as Container; }

        /// <summary>
        /// Gives a clue when a ruin chest in the Meadows is closed on the server. Nearby target
        /// ruins are marked checked first, even when this chest has already given its note. Each
        /// chest gives one note per world, keyed by rounded position. The key is saved only after a
        /// clue was actually composed, so a chest that had nothing to say can give a clue later.
        /// </summary>
        internal static void AfterInventoryHide(Container chest)
        {
            AxeCluesPlugin plugin = Instance;
            if (plugin == null || chest == null || Player.m_localPlayer == null) return;
            plugin.EnsureWorld();
            if (!plugin.Ready() || !plugin.IsMeadows(chest.transform.position) || !plugin.IsRuinChest(chest)) return;

            Vector3 point = chest.transform.position;
            plugin.MarkNearbyRuins(point);
            string source = Key("lid", point);
            if (plugin.readLids.Contains(source)) return;
            List<Candidate> targets;
            string clue = plugin.ComposeClue(point, out targets);
            if (string.IsNullOrEmpty(clue)) return;
            plugin.readLids.Add(source); plugin.readWorldLids.Value = string.Join(";", plugin.readLids); plugin.worldConfig.Save();
            plugin.QueueTrail(targets, true);
            // The centre message wraps the localized heading and clue in a colour tag; AppendNote
            // adds the same clue to the journal separately.
            string message = "<color=#C8AE87>" + ClueLocalization.Text(ClueLocalization.Key("chest_heading") + "\n" + clue) + "</color>";
            plugin.AppendNote(Player.m_localPlayer, ClueLocalization.Key("chest") + " " + Point(point), source, clue);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// A chest qualifies only when all of these hold: there is at least one Piece among its
        /// parents and none of them was placed by a player; at least one network view is valid, and
        /// every valid view's ZDO reports creator 0; and a placed ClueSourceRuins location lies
        /// within 20 horizontal units.
        /// </summary>
        bool IsRuinChest(Container chest)
        {
            if (chest == null) return false;
            Piece[] pieces = chest.GetComponentsInParent<Piece>(true);
            if (pieces.Length == 0) return false;
            foreach (Piece piece in pieces) if (piece.IsPlacedByPlayer()) return false;
            bool sawValidView = false;
            foreach (ZNetView view in chest.GetComponentsInParent<ZNetView>(true))
            {
                if (!view.IsValid() || view.GetZDO() == null) continue;
                sawValidView = true;
                if (view.GetZDO().GetLong("creator", 0L) != 0L) return false;
            }
            if (!sawValidView) return false;
            foreach (string prefab in ClueSourceRuins)
            {
                locations.Clear(); ZoneSystem.instance.FindLocations(prefab, ref locations);
                foreach (ZoneSystem.LocationInstance location in locations)
                    if (location.m_placed && HorizontalDistance(chest.transform.position, location.m_position) <= 20f) return true;
            }
            return false;
        }

        /// <summary>
        /// Opening a ruin chest counts as visiting every target ruin within 20 units. HashSet.Add
        /// returns true only for new keys, so the file is saved only when something changed.
        /// </summary>
        void MarkNearbyRuins(Vector3 point)
        {
            bool changed = false;
            foreach (string prefab in new[] { "WoodHouse2", "WoodHouse6" })
            {
                locations.Clear(); ZoneSystem.instance.FindLocations(prefab, ref locations);
                foreach (ZoneSystem.LocationInstance location in locations)
                    if (HorizontalDistance(point, location.m_position) < 20f) changed |= checkedSites.Add(Key(prefab, location.m_position));
            }
            if (changed) SaveChecked();
        }

        /// <summary>
        /// Marks a target ruin as checked when the player lingers there without finding a chest.
        /// Example: when the player stands within 12 units of an unchecked site, the first scan
        /// records it. Later scans wait until 8 seconds have passed on the same key. If no ruin
        /// chest stands within 18 units of the site, it is then saved as checked and a message is
        /// shown. Moving to another site restarts the timer, and leaving every site clears it.
        /// </summary>
        void CheckEmptyRuin()
        {
            Vector3 p = Player.m_localPlayer.transform.position;
            Candidate nearest = new Candidate();
            foreach (bool curious in new[] { false, true })
            {
                // With preferLand false and no reachability test, this simply returns the nearest
                // unchecked site of each kind.
                Candidate c = FindCandidate(curious, p, null, false);
                if (c.Valid && c.Distance < 12f && (!nearest.Valid || c.Distance < nearest.Distance)) nearest = c;
            }
            if (!nearest.Valid) { nearEmptyKey = null; return; }
            if (nearest.Key != nearEmptyKey) { nearEmptyKey = nearest.Key; nearEmptySince = Time.time; return; }
            if (Time.time - nearEmptySince < 8f) return;
            // Only containers currently loaded as objects are found by this search.
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (HorizontalDistance(chest.transform.position, nearest.Position) < 18f && IsRuinChest(chest)) return;
            checkedSites.Add(nearest.Key); SaveChecked(); nearEmptyKey = null;
            Logger.LogInfo("No chest found at " + nearest.Key + " at " + Point(nearest.Position) + "; marked checked.");
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ClueLocalization.Text(ClueLocalization.Key("empty")));
        }

        void SaveChecked()
        {
            checkedWorldSites.Value = string.Join(";", checkedSites);
            worldConfig.Save();
        }

        /// <summary>
        /// Replaces any running trail. Chest trails wait 5 seconds and rune trails half a second,
        /// counted from the first frame UpdateTrail can draw.
        /// </summary>
        void QueueTrail(List<Candidate> targets, bool chest)
        {
            StopTrail(); trail.AddRange(targets); trailDelay = chest ? 5f : .5f; trailStarted = -1; trailLastIndex = -1;
        }

        void StopTrail() { trail.Clear(); trailStarted = -1; trailLastIndex = -1; ClearArrows(); }

        void ClearArrows()
        {
            for (int i = 0; i < arrows.Length; i++) { if (arrows[i] != null) Destroy(arrows[i].gameObject); arrows[i] = null; }
        }

        /// <summary>
        /// Points the arrows at one target at a time, 7 seconds each, in target order, and stops
        /// after the last one. The arrows are hidden while a text viewer is open, but the clock
        /// keeps running. Alpha stays at 1 until the last 1.4 seconds of each slot. Example:
        /// elapsed 9.8 gives index 1 and alpha (7 − 2.8)/1.4 clamped to 1; elapsed 13.3 gives
        /// 0.7/1.4 = 0.5.
        /// </summary>
        void UpdateTrail()
        {
            if (trail.Count == 0) return;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) { ClearArrows(); return; }
            // The start time is fixed on the first frame with no text viewer open, so the delay
            // counts from when the trail can first be drawn.
            if (trailStarted < 0) trailStarted = Time.time + trailDelay;
            float elapsed = Time.time - trailStarted;
            if (elapsed < 0) return;
            int index = Mathf.FloorToInt(elapsed / 7f);
            if (index >= trail.Count) { StopTrail(); return; }
            if (!EnsureArrows()) return;
            if (index != trailLastIndex)
            {
                trailLastIndex = index;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ClueLocalization.Format("trail", new object[]{index + 1}));
            }
            Vector3 origin = Player.m_localPlayer.transform.position, direction = trail[index].Position - origin; direction.y = 0;
            // When the player stands on the target there is no direction left to show.
            if (direction.sqrMagnitude < .01f) { ClearArrows(); return; }
            direction.Normalize();
            // The direction turned 90 degrees on the ground plane, used to spread the arrowhead
            // wings.
            Vector3 side = new Vector3(-direction.z, 0, direction.x);
            float alpha = Mathf.Clamp01((7f - elapsed % 7f) / 1.4f);
            // The first target uses a different colour from the later ones, and both carry the
            // fading alpha.
            Color color = index == 0 ? new Color(.25f, .95f, .9f, alpha) : new Color(1f, .75f, .32f, alpha);
            for (int i = 0; i < arrows.Length; i++)
            {
                LineRenderer line = arrows[i]; line.startColor = line.endColor = color;
                // Three chevrons at 4, 7.5 and 11 units ahead. Each has its wings 1.15 units
                // behind the tip and 0.65 units to either side.
                Vector3 tip = origin + direction * (4f + i * 3.5f), tail = tip - direction * 1.15f;
                line.SetPosition(0, Ground(tail + side * .65f)); line.SetPosition(1, Ground(tip)); line.SetPosition(2, Ground(tail - side * .65f));
            }
        }

        /// <summary>
        /// Lifts each point slightly above the ground. Where the ground height is unavailable, it
        /// falls back to just above the player's height.
        /// </summary>
        Vector3 Ground(Vector3 point)
        {
            float h;
            if (ZoneSystem.instance.GetGroundHeight(point, out h)) point.y = h + .24f;
            else point.y = Player.m_localPlayer.transform.position.y + .12f;
            return point;
        }

        /// <summary>
        /// Creates the three line renderers lazily, sharing one material. With no usable shader it
        /// warns once and drops the trail, so the lookup is tried again only when a new trail is
        /// queued.
        /// </summary>
        bool EnsureArrows()
        {
            if (arrows[0] != null) return true;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) { if (!trailWarning) { trailWarning = true; Logger.LogWarning("No shader available for the clue trail."); } StopTrail(); return false; }
            if (arrowMaterial == null) arrowMaterial = new Material(shader);
            for (int i = 0; i < arrows.Length; i++)
            {
                GameObject go = new GameObject("Axe clue fleeting trail"); go.layer = 2;
                LineRenderer line = go.AddComponent<LineRenderer>(); line.sharedMaterial = arrowMaterial; line.useWorldSpace = true; line.positionCount = 3; line.startWidth = line.endWidth = .12f; arrows[i] = line;
            }
            return true;
        }

        /// <summary>
        /// Appends one note to the single journal entry. Each note ends with an invisible token
        /// made of the world UID and the source id; if the token is already present, the note
        /// already exists, so rereading a stone or migrating twice adds nothing. The timestamp uses
        /// the game day and the time of day, so a fraction of 0.75 gives minute 1080 and "18:00";
        /// old notes show the "earlier" label instead. A new entry goes through AddKnownText, and
        /// later notes edit the dictionary in place.
        /// </summary>
        void AppendNote(Player player, string source, string id, string clue, bool old = false)
        {
            Dictionary<string, string> texts = KnownTexts?.GetValue(player) as Dictionary<string, string>;
            if (texts == null || string.IsNullOrEmpty(clue)) return;
            string existing; if (!texts.TryGetValue(JournalKey, out existing)) existing = "";
            string token = "{" + worldUid + ":" + id + "}"; if (existing.Contains(token)) return;
            int day = EnvMan.instance != null && CurrentDay != null ? (int)CurrentDay.Invoke(EnvMan.instance, null) : 0;
            int minute = Mathf.FloorToInt(Mathf.Repeat(EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f, 1f) * 1440f);
            string when = old ? ClueLocalization.Key("earlier") : ClueLocalization.DayToken(day) + " · " + (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
            string entry = "<size=72%><color=#BEB6A5>" + when + " · " + source + "</color></size>\n<color=#C0BDB3>" + ClueLocalization.UpgradeClue(clue.Trim()) + "</color><size=1%><color=#00000000>" + token + "</color></size>";
            string updated = existing.Length == 0 ? entry : existing + "\n\n" + entry;
            if (existing.Length == 0) player.AddKnownText(JournalKey, updated);
            else texts[JournalKey] = updated;
        }

        /// <summary>
        /// Runs once per player object, as soon as its known texts can be read. It merges the older
        /// journal topic into the current one and upgrades its wording. It then moves "Trail note "
        /// entries, and runestone texts that contain a clue marker, into the journal as earlier
        /// notes. Keys are collected first because the dictionary is modified while they are
        /// processed.
        /// </summary>
        void MigrateNotes(Player player)
        {
            if (player == migratedPlayer) return;
            Dictionary<string, string> texts = KnownTexts?.GetValue(player) as Dictionary<string, string>;
            if (texts == null) return;
            migratedPlayer = player;
            string legacyJournal;
            if (texts.TryGetValue(LegacyJournalKey, out legacyJournal))
            {
                string migrated = UpgradeJournal(legacyJournal), current;
                texts[JournalKey] = texts.TryGetValue(JournalKey, out current) && current.Length > 0 ? current + "\n\n" + migrated : migrated;
                texts.Remove(LegacyJournalKey);
            }
            if (texts.TryGetValue(JournalKey, out string journal)) texts[JournalKey] = UpgradeJournal(journal);
            List<string> notes = new List<string>();
            foreach (KeyValuePair<string, string> text in texts) if (text.Key.StartsWith("Trail note ", StringComparison.Ordinal) || RuneMarkerIndex(text.Value) >= 0) notes.Add(text.Key);
            foreach (string key in notes)
            {
                string content = texts[key];
                if (key.StartsWith("Trail note ", StringComparison.Ordinal))
                {
                    // Keeps only the text after the first line as the clue.
                    string clue = content; int newline = clue.IndexOf('\n'); if (newline >= 0) clue = clue.Substring(newline + 1);
                    AppendNote(player, ClueLocalization.Key("chest") + " " + key.Substring("Trail note ".Length), "legacy:" + key, clue, true);
                    texts.Remove(key);
                }
                else
                {
                    int marker = RuneMarkerIndex(content);
                    // Takes the text from the marker onward, trims it and drops its first line
                    // (the marker's heading). The stone's own text is then cut back to what
                    // precedes the marker.
                    string clue = content.Substring(marker).Trim(); int newline = clue.IndexOf('\n'); if (newline >= 0) clue = clue.Substring(newline + 1).Trim();
                    AppendNote(player, ClueLocalization.Key("runestone") + " · " + key, "legacy:" + key, clue, true);
                    texts[key] = content.Substring(0, marker);
                }
            }
            if (notes.Count > 0) Logger.LogInfo("Moved " + notes.Count + " older clues into Scratched notes.");
        }

        /// <summary>
        /// After UpgradeClue updates the clue wording, replaces the English source labels used in
        /// older notes with the current localized keys.
        /// </summary>
        static string UpgradeJournal(string text)
        {
            return ClueLocalization.UpgradeClue(text)
                .Replace(" · Runestone ", " · " + ClueLocalization.Key("runestone") + " ")
                .Replace(" · Chest ", " · " + ClueLocalization.Key("chest") + " ")
                .Replace(">Earlier · ", ">" + ClueLocalization.Key("earlier") + " · ");
        }

        /// <summary>
        /// Draws a clear button over the texts dialog only while the clue journal is the selected
        /// topic. GUI.Button is called through reflection and looked up once; if IMGUI is missing,
        /// it warns once and gives up. A click removes the whole journal entry and reruns the
        /// dialog's Setup so the list refreshes.
        /// </summary>
        void OnGUI()
        {
            if (Player.m_localPlayer == null || InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
            TextsDialog dialog = TextsDialogField?.GetValue(InventoryGui.instance) as TextsDialog;
            if (dialog == null || !dialog.gameObject.activeInHierarchy || JournalTexts == null || SelectedText == null) return;
            IList texts = JournalTexts.GetValue(dialog) as IList; if (texts == null || texts.Count == 0) return;
            int selected = (int)SelectedText.Invoke(dialog, null); if (selected < 0 || selected >= texts.Count) return;
            string topic = AccessTools.Field(texts[selected].GetType(), "m_topic")?.GetValue(texts[selected]) as string;
            // The topic may be held either as the raw key or as its localized text, so both forms
            // are accepted.
            if (topic != JournalKey && topic != ClueLocalization.Text(JournalKey)) return;
            Dictionary<string, string> known = KnownTexts?.GetValue(Player.m_localPlayer) as Dictionary<string, string>;
            if (known == null || !known.ContainsKey(JournalKey)) return;
            if (guiButton == null)
            {
                Type type = Type.GetType("UnityEngine.GUI, UnityEngine.IMGUIModule");
                guiButton = type?.GetMethod("Button", new[]{typeof(Rect), typeof(string)});
                if (guiButton == null) { if (!journalWarning) { journalWarning = true; Logger.LogWarning("Journal delete button unavailable: Unity IMGUI was not found."); } return; }
            }
            // The button is 320 pixels wide and placed at 72% of the screen width, but never
            // closer than 10 pixels (330 − 320) to the right edge.
            Rect buttonRect = new Rect(Mathf.Min(Screen.width * .72f, Screen.width - 330f), Screen.height * .84f, 320f, 36f);
            if (!(bool)guiButton.Invoke(null, new object[] { buttonRect, ClueLocalization.Text(ClueLocalization.Key("clear")) })) return;
            known.Remove(JournalKey); SetupTexts?.Invoke(dialog, new object[]{Player.m_localPlayer});
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ClueLocalization.Text(ClueLocalization.Key("cleared")));
        }

        static int RuneMarkerIndex(string content)
        {
            int index = content.IndexOf(RuneClueMarker, StringComparison.Ordinal);
            return index < 0 ? content.IndexOf(OldRuneClueMarker, StringComparison.Ordinal) : index;
        }

        /// <summary>
        /// Site and source keys round x and z to whole units and ignore height, so the same stone
        /// or ruin always gets the same key. Example: ("rune", (10.4, 5, -20.6)) gives
        /// "rune:10:-21".
        /// </summary>
        static string Key(string prefix, Vector3 p) { return prefix + ":" + Mathf.RoundToInt(p.x) + ":" + Mathf.RoundToInt(p.z); }
        static string Point(Vector3 p) { return "(" + Mathf.RoundToInt(p.x) + ", " + Mathf.RoundToInt(p.z) + ")"; }
        static float HorizontalDistance(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }

        /// <summary>
        /// The angle is measured clockwise from +z, which is named north, and is then snapped to
        /// one of eight 45-degree sectors. Example: an offset of (x 100, z 100) gives 45°, (45 +
        /// 360)/45 = 9, 9 % 8 = 1, NE; an offset of (−100, 0) gives −90°, 270/45 = 6, W. Adding 360
        /// keeps negative angles positive before the modulo.
        /// </summary>
        static string Direction(Vector3 from, Vector3 to)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            float angle = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
            return ClueLocalization.Key("dir_" + names[Mathf.RoundToInt((angle + 360) / 45f) % 8].ToLowerInvariant());
        }
    }
}
