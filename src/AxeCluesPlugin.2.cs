/*
 * Gives Meadows runestones and chests written hints toward unvisited timber-house ruins of two
 * kinds, one line per kind the player still lacks. It shows briefly fading ground arrows toward
 * each hint target and keeps a journal of the hints. Progress is kept per world in its own config
 * file: ruins already checked, chests already read, and the clue fixed to each runestone. Static
 * hook methods wrap runestone reading, text display and inventory closing, and share per-read
 * state through the pending fields. Update keeps the world state current, moves older journal
 * entries into the shared journal entry, animates the trail and retires ruins that have no chest.
 * Awake first moves older per-world entries out of the main config; if that fails, no patches are
 * applied and every hook returns early.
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
	/// <summary>
	/// Entry point of the plugin; Instance is the only link between the static hook methods and
	/// this component, and each hook returns early while it is null.
	/// </summary>
	[BepInPlugin("ixtavo.mods.axeclues", "MelveDex", "0.4.1")]
	public sealed class AxeCluesPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set in Awake and cleared in OnDestroy or when migration fails; a null value switches off
		/// every hook and Update.
		/// </summary>
		internal static AxeCluesPlugin Instance;
		/// <summary>
		/// Topic of the single journal entry that collects every clue note for the player.
		/// </summary>
		private const string JournalKey = "Scratched notes";
		/// <summary>
		/// Prefix stored in pendingRuneClue ahead of the clue; RuneMarkerIndex also searches for it
		/// to find older entries that held a clue inside runestone text.
		/// </summary>
		private const string RuneClueMarker = "\n\nScratches beneath the old words:\n";
		/// <summary>
		/// Older form of the rune marker, still looked for when moving notes into the journal
		/// entry.
		/// </summary>
		private const string OldRuneClueMarker = "\n\nAnother hand has scratched a trail beneath the old words:\n";
		private ConfigEntry<float> clueRange;
		private ConfigEntry<bool> avoidWaterCrossings;
		private ConfigEntry<string> checkedWorldSites;
		private ConfigEntry<string> readWorldLids;
		private ConfigFile worldConfig;
		private string worldProgressDirectory;
		/// <summary>
		/// Private game members are reached by reflection; Awake refuses to patch if RuneText or
		/// CurrentContainer cannot be found.
		/// </summary>
		private static readonly FieldInfo RuneText = AccessTools.Field(typeof(RuneStone), "m_text");
		private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
		private static readonly FieldInfo KnownTexts = AccessTools.Field(typeof(Player), "m_knownTexts");
		private static readonly FieldInfo TextsDialogField = AccessTools.Field(typeof(InventoryGui), "m_textsDialog");
		private static readonly FieldInfo JournalTexts = AccessTools.Field(typeof(TextsDialog), "m_texts");
		private static readonly MethodInfo SelectedText = AccessTools.Method(typeof(TextsDialog), "GetSelectedText");
		private static readonly MethodInfo SetupTexts = AccessTools.Method(typeof(TextsDialog), "Setup");
		private static readonly MethodInfo CurrentDay = AccessTools.Method(typeof(EnvMan), "GetCurrentDay");
		private Harmony harmony;
		/// <summary>
		/// Shared buffer refilled by FindCandidate and MarkNearbyRuins; each use clears it first.
		/// </summary>
		private List<ZoneSystem.LocationInstance> locations = new List<ZoneSystem.LocationInstance>();
		/// <summary>
		/// Keys made by Key(prefab, position) for ruins that need no more hints, mirrored into
		/// checkedWorldSites by SaveChecked.
		/// </summary>
		private readonly HashSet<string> checkedSites = new HashSet<string>();
		/// <summary>
		/// Keys made by Key("lid", position) for chests that have already given a clue, so each
		/// chest gives one at most.
		/// </summary>
		private readonly HashSet<string> readLids = new HashSet<string>();
		/// <summary>
		/// long.MinValue means no world has been loaded yet, so the first EnsureWorld call always
		/// loads progress.
		/// </summary>
		private long worldUid = long.MinValue;
		private float nextEmptyCheck;
		private float nearEmptySince;
		private string nearEmptyKey;
		/// <summary>
		/// Non-null only between BeforeRune and AfterRune; other hooks read it to know that a
		/// runestone with a clue is being read.
		/// </summary>
		private string pendingRuneClue;
		private string pendingRuneSource;
		/// <summary>
		/// Object whose m_text was changed by AddRandomRuneClue, with its earlier text, so
		/// AfterRune can put it back.
		/// </summary>
		private object randomRuneText;
		private string originalRandomRuneText;
		private List<Candidate> pendingTrail;
		private readonly List<Candidate> trail = new List<Candidate>();
		private Material arrowMaterial;
		/// <summary>
		/// Three chevrons drawn one behind another toward the current trail target.
		/// </summary>
		private readonly LineRenderer[] arrows = new LineRenderer[3];
		/// <summary>
		/// trailStarted below zero means the trail has not been given a start time yet; trailDelay
		/// is the wait before the first arrow.
		/// </summary>
		private float trailStarted = -1f, trailDelay = 0.5f;
		private int trailLastIndex = -1;
		private bool trailWarning, journalWarning, fontWarning;
		private MethodInfo guiButton;
		/// <summary>
		/// The player whose notes were last moved, so MigrateNotes runs once for each player
		/// object.
		/// </summary>
		private Player migratedPlayer;

		/// <summary>
		/// Search result for one ruin; a default value has Valid false and stands for no ruin
		/// found.
		/// </summary>
		private struct Candidate
		{
			public string Key;
			public Vector3 Position;
			public float Distance;
			public string Head;
			public string Landmark;
			/// <summary>
			/// True when the ruin is not reached over land or the straight line to it has a long
			/// wet stretch.
			/// </summary>
			public bool WaterCrossing;
			public bool Valid;
		}

		/// <summary>
		/// Binds the settings, moves older progress out of the main config, then applies the
		/// Harmony patches only if the needed private fields exist.
		/// </summary>
		private void Awake()
		{
			Instance = this;
			clueRange = Config.Bind("Clues", "Maximum clue distance", 1800.0f, "Only describe candidate ruins within this straight-line distance in game units.");
			avoidWaterCrossings = Config.Bind("Clues", "Avoid water crossings", true, "Only describe ruins connected to the clue source by an approximate dry-land route. Disable to use the old nearest-site behavior.");
			// Per-world progress files live in their own folder beside the main config.
			worldProgressDirectory = Path.Combine(Paths.ConfigPath, "MelveDexWorlds");
			try { MigrateLegacyProgress(); }
			catch (Exception exception)
			{
				Logger.LogError("Could not move existing axe clue progress; mod stopped to preserve it: " + exception);
				// Clearing Instance keeps Update and every hook inactive, so no new progress is
				// written over entries that could not be moved.
				Instance = null;
				return;
			}
			if (RuneText == null || CurrentContainer == null)
				Logger.LogError("RuneStone or InventoryGui fields changed; axe clues cannot start on this game version.");
			else
			{
				harmony = new Harmony("ixtavo.mods.axeclues");
				harmony.PatchAll(typeof(AxeCluesPlugin).Assembly);
				Logger.LogInfo("MelveDex 0.4.1 ready. Read a Meadows runestone or open a Meadows chest to discover clues.");
			}
		}

		/// <summary>
		/// Removes the patches, destroys the trail objects and material, and clears Instance.
		/// </summary>
		private void OnDestroy()
		{
			harmony?.UnpatchSelf();
			ClearArrows();
			if (arrowMaterial != null) Destroy(arrowMaterial);
			Instance = null;
		}

		/// <summary>
		/// Runs each frame and does nothing while another instance owns Instance; leaving a world
		/// stops the trail.
		/// </summary>
		private void Update()
		{
			if (Instance != this) return;
			if (Player.m_localPlayer == null || ZNet.instance == null || ZoneSystem.instance == null) { StopTrail(); return; }
			EnsureWorld();
			MigrateNotes(Player.m_localPlayer);
			UpdateTrail();
			// The empty-ruin check needs location data, so it runs only when Ready, and at most
			// once every 2 seconds.
			if (Time.time < nextEmptyCheck || !Ready()) return;
			nextEmptyCheck = Time.time + 2.0f;
			CheckEmptyRuin();
		}

		/// <summary>
		/// Reloads the checked-site and read-chest sets whenever the world uid changes, so progress
		/// never mixes across worlds.
		/// </summary>
		private void EnsureWorld()
		{
			long uid = ZNet.instance.GetWorldUID();
			if (uid == worldUid) return;
			worldUid = uid;
			StopTrail();
			// Dropping the pending empty-ruin key restarts the 8-second wait in CheckEmptyRuin in
			// the new world.
			nearEmptyKey = null;
			checkedSites.Clear();
			readLids.Clear();
			worldConfig = OpenWorldConfig(uid);
			checkedWorldSites = worldConfig.Bind("Progress", "Checked sites", "", "Visited axe-head ruins. Clear to reset search progress for this world.");
			readWorldLids = worldConfig.Bind("Progress", "Read chest notes", "", "Chests that already revealed a clue. Clear to repeat their notes for testing.");
			// Both values are ';'-joined key lists; empty parts are skipped, so an empty value
			// gives an empty set.
			foreach (string site in checkedWorldSites.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) checkedSites.Add(site);
			foreach (string lid in readWorldLids.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) readLids.Add(lid);
			Logger.LogInfo("World " + uid + ": " + checkedSites.Count + " checked ruins, " + readLids.Count + " previously read chest notes.");
		}

		private string WorldProgressPath(long uid)
		{
			// For example uid 42 maps to world-42.dat; the invariant culture keeps the name free
			// of locale formatting.
			return Path.Combine(worldProgressDirectory, "world-" + uid.ToString(CultureInfo.InvariantCulture) + ".dat");
		}

		private ConfigFile OpenWorldConfig(long uid)
		{
			// Creating an existing directory does nothing, so this is safe to repeat on every
			// open.
			Directory.CreateDirectory(worldProgressDirectory);
			return new ConfigFile(WorldProgressPath(uid), false);
		}

		/// <summary>
		/// Recognises older main-config entries and gives the per-world section they move to; the
		/// section is null and the result false for anything else.
		/// </summary>
		private static bool LegacyWorldEntry(ConfigDefinition definition, out long uid, out string section)
		{
			uid = 0; section = null;
			// Example: section "World 7 rune scratches" with key "rune:10:20" gives uid 7 and
			// "Rune scratches"; section "World 7" with key "Checked sites" gives "Progress".
			if (!definition.Section.StartsWith("World ", StringComparison.Ordinal)) return false;
			string label = definition.Section.Substring("World ".Length);
			bool runeSection = label.EndsWith(" rune scratches", StringComparison.Ordinal);
			if (runeSection) label = label.Substring(0, label.Length - " rune scratches".Length);
			// A label that is not a plain integer, such as "World abc", is not treated as an older
			// entry.
			if (!long.TryParse(label, NumberStyles.Integer, CultureInfo.InvariantCulture, out uid)) return false;
			if (runeSection && definition.Key.StartsWith("rune:", StringComparison.Ordinal)) section = "Rune scratches";
			else if (!runeSection && (definition.Key == "Checked sites" || definition.Key == "Read chest notes")) section = "Progress";
			return section != null;
		}

		/// <summary>
		/// Moves older per-world entries from the main config into per-world files and removes them
		/// from the main config.
		/// </summary>
		private void MigrateLegacyProgress()
		{
			HashSet<ConfigDefinition> definitions = new HashSet<ConfigDefinition>(Config.Keys);
			// Entries with no binding are kept only in the orphaned-entry store of ConfigFile,
			// reached here through its auto-property backing field; without it the move cannot be
			// done, so it throws.
			FieldInfo orphanField = AccessTools.Field(typeof(ConfigFile), "<OrphanedEntries>k__BackingField");
			Dictionary<ConfigDefinition, string> orphans = orphanField?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
			if (orphans == null) throw new InvalidOperationException("Cannot read older world entries from BepInEx config.");
			foreach (ConfigDefinition definition in orphans.Keys) definitions.Add(definition);
			var byWorld = new Dictionary<long, List<ConfigDefinition>>();
			foreach (ConfigDefinition definition in definitions)
			{
				long uid; string section;
				if (!LegacyWorldEntry(definition, out uid, out section)) continue;
				if (!byWorld.TryGetValue(uid, out List<ConfigDefinition> entries)) byWorld.Add(uid, entries = new List<ConfigDefinition>());
				entries.Add(definition);
			}
			// Nothing older was found, so the main config is left as it is.
			if (byWorld.Count == 0) return;
			bool saveMain = Config.SaveOnConfigSet;
			// Turns off save-on-set while values are bound and removed, so the main file is
			// written once at the end; the finally block restores the setting even on failure.
			Config.SaveOnConfigSet = false;
			try
			{
				foreach (KeyValuePair<long, List<ConfigDefinition>> group in byWorld)
				{
					ConfigFile destination = OpenWorldConfig(group.Key);
					foreach (ConfigDefinition definition in group.Value)
					{
						string destinationSection;
						long ignored;
						LegacyWorldEntry(definition, out ignored, out destinationSection);
						// Binding with an empty default turns the orphaned text into an entry so
						// its value can be read.
						string value = Config.Bind(definition.Section, definition.Key, "", "Previous axe clue progress").Value;
						ConfigEntry<string> migrated = destination.Bind(destinationSection, definition.Key, "", "World-specific axe clue progress");
						// A value already in the world file wins, so running the move again never
						// overwrites newer progress.
						if (string.IsNullOrEmpty(migrated.Value) && !string.IsNullOrEmpty(value)) migrated.Value = value;
					}
					// Each world file is saved before its entries are removed from the main
					// config, so a failure leaves the data in at least one place.
					destination.Save();
					foreach (ConfigDefinition definition in group.Value) Config.Remove(definition);
					Logger.LogInfo("Moved " + group.Value.Count + " progress entries for world " + group.Key + " out of the main config.");
				}
				Config.Save();
			}
			finally { Config.SaveOnConfigSet = saveMain; }
		}

		/// <summary>
		/// Finds the uid of the world with this name and file source, or long.MinValue when none
		/// matches or the lookup throws.
		/// </summary>
		internal static long BeforeWorldDeleted(string name, object source)
		{
			AxeCluesPlugin plugin = Instance; if (plugin == null) return long.MinValue;
			try
			{
				foreach (World world in SaveSystem.GetWorldList())
					if (world.m_worldName == name && Equals(AccessTools.Field(typeof(World), "m_fileSource")?.GetValue(world), source)) return world.m_uid;
			}
			catch (Exception exception) { plugin.Logger.LogWarning("Cannot identify deleted world: " + exception.Message); }
			return long.MinValue;
		}

		/// <summary>
		/// Deletes the progress file for the uid only if no listed world still has that uid;
		/// long.MinValue means nothing to remove.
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
			catch (Exception exception) { plugin.Logger.LogWarning("Could not clean deleted world progress: " + exception.Message); }
		}

		/// <summary>
		/// Locations can only be searched where the location list exists: on a server that has
		/// finished generating them.
		/// </summary>
		private bool Ready() { return ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated; }

		private bool IsMeadows(Vector3 point)
		{
			return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Meadows;
		}

		/// <summary>
		/// Checks the local player's inventory by the name of each item's drop prefab.
		/// </summary>
		private static bool Carries(string prefab)
		{
			Player player = Player.m_localPlayer;
			if (player == null) return false;
			var items = player.GetInventory().GetAllItems();
			for (int index = 0; index < items.Count; index++)
			{
				ItemDrop.ItemData item = items[index];
				if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) return true;
			}
			return false;
		}

		/// <summary>
		/// Picks the nearest unchecked ruin of one kind within range, keeping the best land and the
		/// best water-crossing result apart. With preferLand it returns the land result whenever
		/// there is one; otherwise it returns whichever is closer. Without land, reachability is
		/// assumed and only the wet-stretch test can mark a crossing.
		/// </summary>
		private Candidate FindCandidate(bool curious, Vector3 origin, LandReachability land = null, bool preferLand = true)
		{
			string prefab = curious ? "WoodHouse6" : "WoodHouse2";
			Candidate bestLand = new Candidate();
			Candidate bestWater = new Candidate();
			float landDistance = float.MaxValue, waterDistance = float.MaxValue;
			locations.Clear();
			// When no location of the prefab is known, the empty default is returned.
			if (!ZoneSystem.instance.FindLocations(prefab, ref locations)) return bestLand;
			for (int index = 0; index < locations.Count; index++)
			{
				Vector3 point = locations[index].m_position;
				string key = Key(prefab, point);
				if (checkedSites.Contains(key)) continue;
				float distance = HorizontalDistance(origin, point);
				// The range never drops below 100 units, even if the setting is smaller.
				if (distance > Mathf.Max(100.0f, clueRange.Value))
				{
					continue;
				}
				// Skips the costlier tests when the ruin is no closer than both current bests.
				if (distance >= landDistance && distance >= waterDistance)
				{
					continue;
				}
				bool onLand = land == null || land.Reaches(point);
				float waterStretch = BroadWaterLength(origin, point);
				// A ruin is a crossing when the land search does not reach it or the straight line
				// has at least 48 units of wet run.
				bool waterCrossing = !onLand || waterStretch >= 48.0f;
				// The candidate has to beat only the best of its own group.
				if (waterCrossing ? distance >= waterDistance : distance >= landDistance)
				{
					continue;
				}
				Candidate candidate = new Candidate { Key = key, Position = point, Distance = distance, Valid = true, WaterCrossing = waterCrossing, Head = curious ? "Curious" : "Mysterious", Landmark = curious ? "a tall broken timber house" : "a low abandoned timber house" };
				if (waterCrossing) { waterDistance = distance; bestWater = candidate; }
				else { landDistance = distance; bestLand = candidate; }
			}
			// Example: land best 900, water best 400; with preferLand false the 400 result wins,
			// with it true the 900 result is returned.
			if (!preferLand && bestWater.Valid && (!bestLand.Valid || bestWater.Distance < bestLand.Distance)) return bestWater;
			return bestLand.Valid ? bestLand : bestWater;
		}

		/// <summary>
		/// Builds the clue lines and their targets for the kinds the player lacks; null when not
		/// Ready, when both heads are carried or when no ruin is found.
		/// </summary>
		private string ComposeClue(Vector3 origin, out List<Candidate> targets)
		{
			targets = new List<Candidate>();
			if (!Ready()) return null;
			bool hasCurious = Carries("AxeHead1"), hasMysterious = Carries("AxeHead2");
			if (hasCurious && hasMysterious) return null;
			var lines = new List<string>();
			// One reachability search from the origin, sized to the clue range, serves both kinds.
			LandReachability land = avoidWaterCrossings.Value ? new LandReachability(origin, Mathf.Max(100.0f, clueRange.Value)) : null;
			// The low-timber line comes before the tall-timber line, so the first trail target is
			// the low one when both exist.
			if (!hasMysterious) AddLine(false, origin, lines, targets, land);
			if (!hasCurious) AddLine(true, origin, lines, targets, land);
			return lines.Count == 0 ? null : string.Join("\n", lines);
		}

		/// <summary>
		/// Adds one quoted line and its target when FindCandidate finds a ruin of this kind.
		/// </summary>
		private void AddLine(bool curious, Vector3 origin, List<string> lines, List<Candidate> targets, LandReachability land)
		{
			Candidate target = FindCandidate(curious, origin, land, avoidWaterCrossings.Value);
			if (!target.Valid) return;
			targets.Add(target);
			// Distances are rounded to hundreds with 100 as the least value: 1249 gives 1200 and
			// 40 gives 100.
			int distance = Mathf.Max(100, Mathf.RoundToInt(target.Distance / 100.0f) * 100);
			lines.Add("\"" + distance + " paces " + Direction(origin, target.Position) + " — " + (curious ? "tall timbers" : "low timbers") + (target.WaterCrossing ? ", across the water" : "") + "\"");
			Logger.LogInfo(target.Head + " clue: source " + Point(origin) + ", target " + target.Key + " at " + Point(target.Position) + ", " + Mathf.RoundToInt(target.Distance) + " paces; longest direct water stretch " + Mathf.RoundToInt(BroadWaterLength(origin, target.Position)) + " paces; " + (target.WaterCrossing ? "water crossing indicated" : "land route indicated") + "; world UID " + worldUid + ".");
		}

		/// <summary>
		/// Longest unbroken run of sampled points below height 30.3 on the straight line, in world
		/// units. With distance 80 there are 10 steps of 8 and points 1 to 9 are tested; the two
		/// ends are never sampled. Six low points in a row give 48, enough for a crossing in
		/// FindCandidate.
		/// </summary>
		private static float BroadWaterLength(Vector3 from, Vector3 to)
		{
			if (WorldGenerator.instance == null) return 0.0f;
			float distance = HorizontalDistance(from, to);
			// At least one step, so a zero distance gives no samples and a result of 0.
			int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 8.0f));
			float longest = 0.0f, current = 0.0f;
			for (int index = 1; index < samples; index++)
			{
				float amount = index / (float)samples;
				float x = Mathf.Lerp(from.x, to.x, amount), z = Mathf.Lerp(from.z, to.z, amount);
				if (WorldGenerator.instance.GetHeight(x, z) < 30.3f)
				{
					current += distance / samples;
					longest = Mathf.Max(longest, current);
				}
				else current = 0.0f;
			}
			return longest;
		}

		/// <summary>
		/// Before a runestone is read, adds its clue under the text and sets up the pending state
		/// that AfterRune consumes; original stays null when nothing was changed.
		/// </summary>
		internal static void BeforeRune(RuneStone stone, Humanoid user, bool hold, out string original)
		{
			original = null; AxeCluesPlugin plugin = Instance;
			// Only the local player's plain use of a Meadows stone on a Ready world gets a clue.
			if (plugin == null || hold || user != Player.m_localPlayer || !plugin.Ready() || !plugin.IsMeadows(stone.transform.position)) return;
			plugin.EnsureWorld();
			plugin.MigrateNotes(Player.m_localPlayer);
			string runeKey = Key("rune", stone.transform.position);
			// A stone's clue is fixed on the first read and saved, so later reads repeat it even
			// as ruins get checked.
			ConfigEntry<string> savedRune = plugin.worldConfig.Bind("Rune scratches", runeKey, "", "Clue fixed when this runestone was first read. Clear only to reroll this stone.");
			List<Candidate> targets;
			// A missing or unreadable saved value decodes to null, and a new clue is then made and
			// saved.
			string clue = DecodeRune(savedRune.Value, out targets);
			if (clue == null)
			{
				clue = plugin.ComposeClue(stone.transform.position, out targets);
				if (!string.IsNullOrEmpty(clue)) { savedRune.Value = EncodeRune(clue, targets); plugin.worldConfig.Save(); }
			}
			if (string.IsNullOrEmpty(clue)) return;
			plugin.pendingTrail = targets;
			plugin.pendingRuneSource = runeKey;
			plugin.pendingRuneClue = RuneClueMarker + clue;
			// The old text is handed back through original so AfterRune can restore it; the clue
			// is only shown during this read.
			original = (string)RuneText.GetValue(stone);
			RuneText.SetValue(stone, original + "\n\n<size=75%>Scratches beneath the old words:\n" + clue + "</size>");
		}

		/// <summary>
		/// Restores the runestone text, and when a clue was shown queues its trail and adds it to
		/// the journal; then clears all pending state.
		/// </summary>
		internal static void AfterRune(RuneStone stone, string original)
		{
			if (original != null) RuneText.SetValue(stone, original);
			AxeCluesPlugin plugin = Instance; if (plugin == null) return;
			if (original != null && plugin.pendingTrail != null)
			{
				plugin.QueueTrail(plugin.pendingTrail, false);
				// The marker prefix is cut off so the note holds only the clue lines.
				plugin.AppendNote(Player.m_localPlayer, "Runestone " + Point(stone.transform.position), plugin.pendingRuneSource, plugin.pendingRuneClue.Substring(RuneClueMarker.Length));
			}
			if (plugin.randomRuneText != null)
			{
				AccessTools.Field(plugin.randomRuneText.GetType(), "m_text")?.SetValue(plugin.randomRuneText, plugin.originalRandomRuneText);
				plugin.randomRuneText = null; plugin.originalRandomRuneText = null;
			}
			plugin.pendingRuneClue = null;
			plugin.pendingRuneSource = null;
			plugin.pendingTrail = null;
		}

		/// <summary>
		/// While a rune clue is pending, appends it to the m_text of another text object and
		/// remembers the old value for AfterRune.
		/// </summary>
		internal static void AddRandomRuneClue(object randomText)
		{
			AxeCluesPlugin plugin = Instance;
			if (plugin == null || randomText == null || plugin.pendingRuneClue == null) return;
			FieldInfo field = AccessTools.Field(randomText.GetType(), "m_text");
			if (field == null) return;
			plugin.randomRuneText = randomText;
			plugin.originalRandomRuneText = (string)field.GetValue(randomText);
			field.SetValue(randomText, plugin.originalRandomRuneText + "\n\n<size=75%>Scratches beneath the old words:\n" + plugin.pendingRuneClue.Substring(RuneClueMarker.Length) + "</size>");
		}

		/// <summary>
		/// Format: base64 of the clue text, then one "Head,x,z" part per target, all joined by '|'.
		/// Base64 never holds '|' or ',', so the parts split back cleanly; "R" keeps the
		/// coordinates exact.
		/// </summary>
		private static string EncodeRune(string clue, List<Candidate> targets)
		{
			var parts = new List<string> { Convert.ToBase64String(Encoding.UTF8.GetBytes(clue)) };
			foreach (Candidate target in targets) parts.Add(target.Head + "," + target.Position.x.ToString("R", CultureInfo.InvariantCulture) + "," + target.Position.z.ToString("R", CultureInfo.InvariantCulture));
			return string.Join("|", parts);
		}

		/// <summary>
		/// Targets rebuilt here have only Head, Position and Valid set, which is all the trail
		/// uses; any malformed part makes the whole value count as missing.
		/// </summary>
		private static string DecodeRune(string saved, out List<Candidate> targets)
		{
			targets = new List<Candidate>();
			if (string.IsNullOrEmpty(saved)) return null;
			try
			{
				string[] parts = saved.Split('|');
				string clue = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
				for (int index = 1; index < parts.Length; index++)
				{
					string[] values = parts[index].Split(',');
					targets.Add(new Candidate { Head = values[0], Valid = true, Position = new Vector3(float.Parse(values[1], CultureInfo.InvariantCulture), 0.0f, float.Parse(values[2], CultureInfo.InvariantCulture)) });
				}
				return clue;
			}
			catch { return null; }
		}

		/// <summary>
		/// While a rune clue is pending, cuts the added scratches from text before it is stored, so
		/// only the stone's own words are kept.
		/// </summary>
		internal static void KeepRuneOutOfJournal(ref string text)
		{
			if (Instance?.pendingRuneClue == null || text == null) return;
			int marker = text.IndexOf("\n\n<size=75%>Scratches beneath the old words:", StringComparison.Ordinal);
			if (marker >= 0) text = text.Substring(0, marker);
		}

		/// <summary>
		/// Wraps the scratches in the viewer's rune text in the font of its plain text, so the clue
		/// stays readable below the rune lettering.
		/// </summary>
		internal static void UsePlainScratchFont(TextViewer viewer)
		{
			AxeCluesPlugin plugin = Instance; if (plugin?.pendingRuneClue == null) return;
			try
			{
				object text = AccessTools.Field(typeof(TextViewer), "m_text")?.GetValue(viewer);
				object rune = AccessTools.Field(typeof(TextViewer), "m_runeText")?.GetValue(viewer);
				object plainFont = text?.GetType().GetProperty("font")?.GetValue(text);
				UnityEngine.Object plainFontAsset = plainFont as UnityEngine.Object;
				if (rune == null || plainFontAsset == null) return;
				Type materialManager = text.GetType().Assembly.GetType("TMPro.MaterialReferenceManager");
				MethodInfo addFontAsset = AccessTools.Method(materialManager, "AddFontAsset");
				// The font asset is registered with the TMPro material manager so the font tag can
				// find it by name.
				addFontAsset?.Invoke(null, new[] { plainFont });
				PropertyInfo runeProperty = rune.GetType().GetProperty("text");
				string runeContent = runeProperty?.GetValue(rune) as string;
				if (runeContent == null) return;
				int start = runeContent.IndexOf("<size=75%>Scratches beneath the old words:", StringComparison.Ordinal);
				if (start < 0) return;
				// Every "</size>" after the start gets a closing font tag, ending the font span
				// where the scratch block ends.
				runeProperty.SetValue(rune, runeContent.Substring(0, start) + "<font=\"" + plainFontAsset.name + "\">" + runeContent.Substring(start).Replace("</size>", "</size></font>"));
			}
			catch (Exception exception)
			{
				// Warns only once per session, as this runs on every rune read.
				if (!plugin.fontWarning) { plugin.fontWarning = true; plugin.Logger.LogWarning("Plain scratch font unavailable: " + exception.Message); }
			}
		}

		/// <summary>
		/// Captures the open container before the inventory hides, since the field no longer points
		/// at it afterwards.
		/// </summary>
		internal static Container BeforeInventoryHide(InventoryGui gui) { return Instance == null ? null : CurrentContainer.GetValue(gui) as Container; }

		/// <summary>
		/// After a Meadows chest is closed, marks nearby ruins as checked and, once per chest,
		/// shows and records a clue with its trail.
		/// </summary>
		internal static void AfterInventoryHide(Container chest)
		{
			AxeCluesPlugin plugin = Instance;
			if (plugin == null || chest == null || Player.m_localPlayer == null) return;
			plugin.EnsureWorld();
			if (!plugin.Ready() || !plugin.IsMeadows(chest.transform.position)) return;
			Vector3 point = chest.transform.position;
			// A chest within 20 units of a ruin marks that ruin as found, even if the chest
			// already gave its clue.
			plugin.MarkNearbyRuins(point);
			string lid = Key("lid", point);
			if (plugin.readLids.Contains(lid)) return;
			List<Candidate> targets;
			string clue = plugin.ComposeClue(point, out targets);
			if (string.IsNullOrEmpty(clue)) return;
			// The chest counts as read only when a clue was actually given, so a chest opened with
			// nothing to say can still give one later.
			plugin.readLids.Add(lid);
			plugin.readWorldLids.Value = string.Join(";", plugin.readLids);
			plugin.worldConfig.Save();
			plugin.QueueTrail(targets, true);
			string display = "Scratches inside the chest lid:\n" + clue;
			plugin.AppendNote(Player.m_localPlayer, "Chest " + Point(point), lid, clue);
			Player.m_localPlayer.Message(MessageHud.MessageType.Center, display);
		}

		/// <summary>
		/// Adds every ruin of either kind within 20 units of the point to the checked set and saves
		/// only if one was new.
		/// </summary>
		private void MarkNearbyRuins(Vector3 point)
		{
			bool changed = false;
			foreach (string prefab in new[] { "WoodHouse2", "WoodHouse6" })
			{
				locations.Clear();
				ZoneSystem.instance.FindLocations(prefab, ref locations);
				for (int index = 0; index < locations.Count; index++) if (HorizontalDistance(point, locations[index].m_position) < 20.0f) changed |= checkedSites.Add(Key(prefab, locations[index].m_position));
			}
			if (changed) SaveChecked();
		}

		/// <summary>
		/// Marks a ruin checked when the player has stayed within 12 units of it for 8 seconds and
		/// no container is within 18 units of it.
		/// </summary>
		private void CheckEmptyRuin()
		{
			Vector3 player = Player.m_localPlayer.transform.position;
			Candidate nearest = new Candidate();
			foreach (bool curious in new[] { false, true })
			{
				// Passing no reachability and preferLand false returns the nearest ruin of either
				// group.
				Candidate candidate = FindCandidate(curious, player, null, false);
				if (candidate.Valid && candidate.Distance < 12.0f && (!nearest.Valid || candidate.Distance < nearest.Distance)) nearest = candidate;
			}
			if (!nearest.Valid) { nearEmptyKey = null; return; }
			// A new nearest ruin restarts the 8-second wait.
			if (nearest.Key != nearEmptyKey) { nearEmptyKey = nearest.Key; nearEmptySince = Time.time; return; }
			if (Time.time - nearEmptySince < 8.0f) return;
			var containers = FindObjectsByType<Container>(FindObjectsSortMode.None);
			// Any container near the ruin keeps it open, since the chest there is meant to be
			// found by opening it.
			for (int index = 0; index < containers.Length; index++) if (HorizontalDistance(containers[index].transform.position, nearest.Position) < 18.0f) return;
			checkedSites.Add(nearest.Key); SaveChecked(); nearEmptyKey = null;
			Logger.LogInfo("No chest found at " + nearest.Key + " at " + Point(nearest.Position) + "; marked checked.");
			Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Only empty timbers remain here. Perhaps another carved trail will point onward.");
		}

		/// <summary>
		/// Writes the whole checked set back as a ';'-joined list and saves the world file.
		/// </summary>
		private void SaveChecked() { checkedWorldSites.Value = string.Join(";", checkedSites); worldConfig.Save(); }

		/// <summary>
		/// Replaces any running trail; a chest waits 5 seconds before the first arrow, a runestone
		/// 0.5 seconds.
		/// </summary>
		private void QueueTrail(List<Candidate> targets, bool chest)
		{
			StopTrail();
			trail.AddRange(targets);
			trailDelay = chest ? 5.0f : 0.5f;
			trailStarted = -1.0f;
			trailLastIndex = -1;
		}

		/// <summary>
		/// Clears the targets and timing and destroys the arrows.
		/// </summary>
		private void StopTrail() { trail.Clear(); trailStarted = -1.0f; trailLastIndex = -1; ClearArrows(); }

		private void ClearArrows()
		{
			for (int index = 0; index < arrows.Length; index++)
			{
				if (arrows[index] != null) Destroy(arrows[index].gameObject);
				arrows[index] = null;
			}
		}

		/// <summary>
		/// Shows each target for 7 seconds in order, then stops. Example: elapsed 12.3 gives index
		/// 1 with 1.7 seconds left, fully opaque; at 13.3 only 0.6 is left and alpha is about 0.43.
		/// </summary>
		private void UpdateTrail()
		{
			if (trail.Count == 0) return;
			// Arrows are hidden while a text viewer is open; the start time is not set until it
			// closes, so the delay counts from then.
			if (TextViewer.instance != null && TextViewer.instance.IsVisible()) { ClearArrows(); return; }
			if (trailStarted < 0.0f) trailStarted = Time.time + trailDelay;
			float elapsed = Time.time - trailStarted;
			if (elapsed < 0.0f) return;
			int index = Mathf.FloorToInt(elapsed / 7.0f);
			if (index >= trail.Count) { StopTrail(); return; }
			if (!EnsureArrows()) return;
			if (index != trailLastIndex)
			{
				trailLastIndex = index;
				Player.m_localPlayer.Message(MessageHud.MessageType.Center, "A faint trail traces scratch " + (index + 1) + ".");
			}
			Vector3 origin = Player.m_localPlayer.transform.position;
			Vector3 towards = trail[index].Position - origin;
			towards.y = 0.0f;
			// Standing on the target gives no direction, so the arrows are hidden.
			if (towards.sqrMagnitude < 0.01f) { ClearArrows(); return; }
			towards.Normalize();
			// Horizontal perpendicular of the direction, used for the chevron's wings.
			Vector3 right = new Vector3(-towards.z, 0.0f, towards.x);
			float remaining = 7.0f - elapsed % 7.0f;
			float fade = Mathf.Clamp01(remaining / 1.4f);
			// The first target is drawn in a cyan tint and later ones in amber.
			Color color = index == 0 ? new Color(0.25f, 0.95f, 0.9f, fade) : new Color(1.0f, 0.75f, 0.32f, fade);
			for (int number = 0; number < arrows.Length; number++)
			{
				LineRenderer arrow = arrows[number];
				arrow.startColor = arrow.endColor = color;
				// Chevron tips are 4, 7.5 and 11 units ahead of the player.
				Vector3 tip = origin + towards * (4.0f + number * 3.5f);
				Vector3 back = tip - towards * 1.15f;
				arrow.SetPosition(0, Ground(back + right * 0.65f));
				arrow.SetPosition(1, Ground(tip));
				arrow.SetPosition(2, Ground(back - right * 0.65f));
			}
		}

		/// <summary>
		/// Puts a point just above the ground, or near the player's height when no ground height is
		/// found.
		/// </summary>
		private Vector3 Ground(Vector3 point)
		{
			float height;
			if (ZoneSystem.instance.GetGroundHeight(point, out height)) point.y = height + 0.24f; else point.y = Player.m_localPlayer.transform.position.y + 0.12f;
			return point;
		}

		/// <summary>
		/// Creates the three chevron renderers once, sharing one material; with no usable shader it
		/// warns once and stops the trail.
		/// </summary>
		private bool EnsureArrows()
		{
			if (arrows[0] != null) return true;
			Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
			if (shader == null)
			{
				if (!trailWarning) { trailWarning = true; Logger.LogWarning("No shader available for the clue trail."); }
				StopTrail(); return false;
			}
			if (arrowMaterial == null) arrowMaterial = new Material(shader);
			for (int index = 0; index < arrows.Length; index++)
			{
				GameObject go = new GameObject("Axe clue fleeting trail");
				go.layer = 2;
				LineRenderer line = go.AddComponent<LineRenderer>();
				line.sharedMaterial = arrowMaterial;
				line.useWorldSpace = true;
				line.positionCount = 3;
				line.startWidth = line.endWidth = 0.12f;
				arrows[index] = line;
			}
			return true;
		}

		/// <summary>
		/// Adds one note to the shared journal entry unless a note with the same world and id is
		/// already there. Each note ends with its marker in near-invisible text, which serves as
		/// the duplicate check. Example: a day fraction of 0.5 gives 720 minutes and "12:00"; old
		/// notes say "Earlier".
		/// </summary>
		private void AppendNote(Player player, string source, string id, string clue, bool old = false)
		{
			Dictionary<string, string> known = KnownTexts?.GetValue(player) as Dictionary<string, string>;
			if (known == null || string.IsNullOrEmpty(clue)) return;
			string existing = known.TryGetValue(JournalKey, out existing) ? existing : "";
			string marker = "{" + worldUid + ":" + id + "}";
			if (existing.Contains(marker)) return;
			int day = EnvMan.instance != null && CurrentDay != null ? (int)CurrentDay.Invoke(EnvMan.instance, null) : 0;
			float fraction = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.0f;
			int minutes = Mathf.FloorToInt(Mathf.Repeat(fraction, 1.0f) * 1440);
			string time = old ? "Earlier" : "Day " + day + " · " + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
			string note = "<size=72%><color=#BEB6A5>" + time + " · " + source + "</color></size>\n" + clue.Trim() + "<size=1%><color=#00000000>" + marker + "</color></size>";
			string combined = existing.Length == 0 ? note : existing + "\n\n" + note;
			// The first note creates the entry through AddKnownText; later notes replace its text
			// in the dictionary.
			if (existing.Length == 0) player.AddKnownText(JournalKey, combined); else known[JournalKey] = combined;
		}

		/// <summary>
		/// Once per player, moves older clue entries into the journal entry: whole "Trail note"
		/// topics are removed, and runestone texts keep only the part before their marker.
		/// </summary>
		private void MigrateNotes(Player player)
		{
			if (player == migratedPlayer) return;
			Dictionary<string, string> known = KnownTexts?.GetValue(player) as Dictionary<string, string>;
			if (known == null) return;
			migratedPlayer = player;
			// Keys are gathered first because the dictionary is changed in the loop after.
			List<string> legacyKeys = new List<string>();
			foreach (KeyValuePair<string, string> pair in known)
				if (pair.Key.StartsWith("Trail note ", StringComparison.Ordinal) || RuneMarkerIndex(pair.Value) >= 0) legacyKeys.Add(pair.Key);
			foreach (string source in legacyKeys)
			{
				string content = known[source];
				if (source.StartsWith("Trail note ", StringComparison.Ordinal))
				{
					// The first line of an older note is its header and is dropped.
					string clue = content; int header = clue.IndexOf('\n'); if (header >= 0) clue = clue.Substring(header + 1);
					AppendNote(player, "Chest " + source.Substring("Trail note ".Length), "legacy:" + source, clue, true);
					known.Remove(source);
				}
				else
				{
					int marker = RuneMarkerIndex(content);
					// The marker's heading line is dropped, leaving only the clue lines.
					string clue = content.Substring(marker).Trim(); int header = clue.IndexOf('\n'); if (header >= 0) clue = clue.Substring(header + 1).Trim();
					AppendNote(player, "Runestone · " + source, "legacy:" + source, clue, true);
					known[source] = content.Substring(0, marker);
				}
			}
			if (legacyKeys.Count > 0) Logger.LogInfo("Moved " + legacyKeys.Count + " older clues into " + JournalKey + ".");
		}

		/// <summary>
		/// Draws an IMGUI button while the journal shows the scratched-notes entry; clicking it
		/// removes the entry and rebuilds the dialog list.
		/// </summary>
		private void OnGUI()
		{
			if (Player.m_localPlayer == null || InventoryGui.instance == null || !InventoryGui.IsVisible()) return;
			TextsDialog dialog = TextsDialogField?.GetValue(InventoryGui.instance) as TextsDialog;
			if (dialog == null || !dialog.gameObject.activeInHierarchy || JournalTexts == null || SelectedText == null) return;
			IList texts = JournalTexts.GetValue(dialog) as IList;
			if (texts == null || texts.Count == 0) return;
			int selected = (int)SelectedText.Invoke(dialog, null);
			if (selected < 0 || selected >= texts.Count) return;
			Type textType = texts[selected].GetType();
			string topic = AccessTools.Field(textType, "m_topic")?.GetValue(texts[selected]) as string;
			if (topic != JournalKey) return;
			Dictionary<string, string> known = KnownTexts?.GetValue(Player.m_localPlayer) as Dictionary<string, string>;
			if (known == null || !known.ContainsKey(JournalKey)) return;
			if (guiButton == null)
			{
				// GUI.Button is looked up by reflection once and reused; if it is missing, a
				// single warning is logged.
				Type guiType = Type.GetType("UnityEngine.GUI, UnityEngine.IMGUIModule");
				guiButton = guiType?.GetMethod("Button", new[] { typeof(Rect), typeof(string) });
				if (guiButton == null) { if (!journalWarning) { journalWarning = true; Logger.LogWarning("Journal delete button unavailable: Unity IMGUI was not found."); } return; }
			}
			Rect rect = new Rect(Screen.width * 0.76f, Screen.height * 0.84f, 210.0f, 32.0f);
			if (!(bool)guiButton.Invoke(null, new object[] { rect, "Clear scratched notes" })) return;
			known.Remove(JournalKey);
			// Running the dialog's Setup again rebuilds the list without the removed entry.
			SetupTexts?.Invoke(dialog, new object[] { Player.m_localPlayer });
			Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Scratched notes cleared.");
		}

		/// <summary>
		/// Looks for the current marker first and falls back to the older one; -1 when neither is
		/// found.
		/// </summary>
		private static int RuneMarkerIndex(string content) { int marker = content.IndexOf(RuneClueMarker, StringComparison.Ordinal); return marker >= 0 ? marker : content.IndexOf(OldRuneClueMarker, StringComparison.Ordinal); }
		/// <summary>
		/// Keys use rounded horizontal coordinates, for example "WoodHouse2:120:-340", so nearby
		/// float noise maps to the same key.
		/// </summary>
		private static string Key(string prefix, Vector3 p) { return prefix + ":" + Mathf.RoundToInt(p.x) + ":" + Mathf.RoundToInt(p.z); }
		private static string Point(Vector3 p) { return "(" + Mathf.RoundToInt(p.x) + ", " + Mathf.RoundToInt(p.z) + ")"; }
		private static float HorizontalDistance(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
		/// <summary>
		/// Atan2 of the x and z offsets gives degrees clockwise from +z. Example: offset (1, 1)
		/// gives 45, so 405 / 45 = 9 and 9 % 8 = 1, which is "NE"; offset (-1, 0) gives -90, so 270
		/// / 45 = 6, which is "W".
		/// </summary>
		private static string Direction(Vector3 from, Vector3 to)
		{
			string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
			float angle = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
			return names[Mathf.RoundToInt((angle + 360.0f) / 45.0f) % 8];
		}
	}
}
