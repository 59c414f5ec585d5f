/*
 * The host's part for the tests, through the stand-ins: a dry Meadows world of UID 1 around a
 * runestone at the origin, with the player beside it, and the loader's and the player's actions.
 * Each test builds one and disposes it, which destroys every object, the plugin among them.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaTra.AxeClues.Tests
{
    sealed class Host : IDisposable
    {
        internal const string JournalKey = "$ixtavo_axe_notes";
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "axeclues-" + Guid.NewGuid().ToString("N"));
        internal readonly Player Player;
        internal readonly RuneStone Stone;
        internal AxeCluesPlugin Plugin;

        internal Host()
        {
            Directory.CreateDirectory(Folder);
            Paths.ConfigPath = Folder;
            SaveSystem.GetWorldList().Clear();
            GUI.Labels.Clear();
            ZNet.instance = Add<ZNet>("ZNet"); ZNet.instance.m_worldUid = 1;
            WorldGenerator.instance = new WorldGenerator();
            ZoneSystem.instance = Add<ZoneSystem>("ZoneSystem");
            EnvMan.instance = Add<EnvMan>("EnvMan");
            Add<TextViewer>("TextViewer"); Add<InventoryGui>("InventoryGui");
            Player = Player.m_localPlayer = Add<Player>("Player");
            Stone = Add<RuneStone>("RuneStone"); Stone.m_topic = "Old stone"; Stone.m_text = "Old words";
        }

        internal static T Add<T>(string name) where T : Component, new() { return new GameObject(name).AddComponent<T>(); }

        /// <summary>The loader's part: the plugin's game object, then one frame.</summary>
        internal Host Start() { Plugin = Add<AxeCluesPlugin>("MelveDex"); Frames(.5f); return this; }

        internal void Ruin(string prefab, float x, float z, bool placed = true) { ZoneSystem.instance.AddLocation(prefab, new Vector3(x, 0, z), placed); }

        internal static void Frames(float seconds) { for (float t = 0; t < seconds; t += .5f) PlayerLoop.Frame(.5f); }

        internal string MainConfig => Path.Combine(Folder, "ixtavo.mods.axeclues.cfg");
        internal string WorldFile(long uid) { return Path.Combine(Folder, "MelveDexWorlds", "world-" + uid + ".dat"); }

        /// <summary>Writes one setting of the main config before the plugin starts.</summary>
        internal void Setting(string key, string value) { File.WriteAllText(MainConfig, "[Clues]\n" + key + " = " + value + "\n"); }

        /// <summary>
        /// The player reads the stone and closes the viewer; returns the scratch overlay's text as
        /// it was shown, or null when none was.
        /// </summary>
        internal string Read()
        {
            Stone.Interact(Player, false, false);
            string shown = Texts().FirstOrDefault(t => t.name == "MelveDex_ScratchText")?.text;
            TextViewer.instance.Hide();
            return shown;
        }

        internal static TMPro.TMP_Text[] Texts() { return UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None); }

        internal Container Chest(float x, float z, bool piece = true, bool playerBuilt = false, bool validView = true, long creator = 0)
        {
            Container chest = Add<Container>("Chest");
            chest.transform.position = new Vector3(x, 0, z);
            if (piece) chest.gameObject.AddComponent<Piece>().m_placedByPlayer = playerBuilt;
            ZNetView view = chest.gameObject.AddComponent<ZNetView>();
            if (validView) { view.m_zdo = new ZDO(); view.m_zdo.Set("creator", creator); }
            return chest;
        }

        internal static void Close(Container chest) { InventoryGui.instance.Show(chest); InventoryGui.instance.Hide(); }

        /// <summary>The journal entry as the texts dialog shows it, or null.</summary>
        internal string Journal => Player.KnownTexts.TryGetValue(JournalKey, out string text) ? Localization.instance.Localize(text) : null;

        public void Dispose()
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(t.gameObject);
            Directory.Delete(Folder, true);
        }
    }
}
