/*
 * Plays the host's part for the plugin, through the stand-ins in stubs/: builds a small dry Meadows
 * world, loads the plugin as the loader does, lets the player read a runestone and close a ruin
 * chest, runs the engine's frames, and prints what the player would see. Progress goes into
 * example-config/ under the current directory, made anew on each run.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CylaTra.AxeClues.Example
{
    static class Program
    {
        static void Main()
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "example-config");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Paths.ConfigPath = folder;

            new GameObject("MelveDex").AddComponent<AxeCluesPlugin>();

            ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
            ZNet.instance.m_worldUid = 4242;
            SaveSystem.GetWorldList().Add(new World("Meadowland", 4242, FileHelpers.FileSource.Local));
            WorldGenerator.instance = new WorldGenerator();
            ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            ZoneSystem.instance.AddLocation("WoodHouse2", new Vector3(300, 0, 400), true);
            ZoneSystem.instance.AddLocation("WoodHouse2", new Vector3(-900, 0, 200), true);
            ZoneSystem.instance.AddLocation("WoodHouse6", new Vector3(-200, 0, -700), true);
            ZoneSystem.instance.AddLocation("WoodHouse6", new Vector3(1200, 0, -300), true);
            Container chest = new GameObject("Chest").AddComponent<Container>();
            chest.transform.position = new Vector3(306, 0, 404);
            chest.gameObject.AddComponent<Piece>();
            chest.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO();
            EnvMan.instance = new GameObject("EnvMan").AddComponent<EnvMan>();
            new GameObject("TextViewer").AddComponent<TextViewer>();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            player.transform.position = new Vector3(2, 0, 0);
            RuneStone stone = new GameObject("RuneStone").AddComponent<RuneStone>();
            stone.m_topic = "The old stone";
            stone.m_text = "Here the boar was hunted, and the hunters' houses stood by the meadow.";
            Run(1f);

            Console.WriteLine("\n== The player reads the runestone");
            stone.Interact(player, false, false);
            foreach (TMPro.TMP_Text text in UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None).Where(t => t.name != "RuneText"))
                Console.WriteLine("[" + text.name + "] " + text.text);
            TextViewer.instance.Hide();
            Run(16f);

            Console.WriteLine("\n== The player opens and closes the ruin chest");
            player.transform.position = new Vector3(304, 0, 402);
            InventoryGui.instance.Show(chest);
            InventoryGui.instance.Hide();
            Run(22f);

            Console.WriteLine("\n== The journal");
            Console.WriteLine(Localization.instance.Localize(player.KnownTexts["$ixtavo_axe_notes"]));
        }

        /// <summary>
        /// Runs frames of half a second and prints the first arrow's tip every two seconds, while
        /// a trail shows. Example: "t=12.5 arrow tip (3, 40, 4)".
        /// </summary>
        static void Run(float seconds)
        {
            for (int frame = 1; frame <= seconds * 2; frame++)
            {
                PlayerLoop.Frame(.5f);
                if (frame % 4 != 0) continue;
                LineRenderer arrow = UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).FirstOrDefault();
                if (arrow != null)
                {
                    Vector3 tip = arrow.GetPosition(1);
                    Console.WriteLine("t=" + Time.time + " arrow tip (" + Math.Round(tip.x, 1) + ", " + Math.Round(tip.y, 2) + ", " + Math.Round(tip.z, 1) + ")");
                }
            }
        }
    }
}
