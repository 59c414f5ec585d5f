/*
 * One short test a job, through the plugin as the stand-in host joins it: the game's methods are
 * called as the game calls them, so the Harmony patches are on the path.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CylaTra.AxeClues.Tests
{
    public class JobTests
    {
        const string North = "\"500 paces N — low timbers\"", East = "\"400 paces E — tall timbers\"";

        [Fact]
        public void StartBindsSettingsAndStopEndsClues()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 0, 500);
            host.Start();
            string config = File.ReadAllText(host.MainConfig);
            Assert.Contains("Maximum clue distance", config);
            Assert.Contains("Avoid water crossings", config);
            // The ruin at (0, 500) lies due north of the stone at the origin, so the first read is
            // expected to show the North line before the plugin is destroyed.
            Assert.Contains(North, host.Read());
            // Destroying the game object runs OnDestroy on each of its MonoBehaviours at once, so
            // the read that follows expects no scratch overlay.
            UnityEngine.Object.Destroy(host.Plugin.gameObject);
            Assert.Null(host.Read());
        }

        [Fact]
        public void OldProgressMovesFromMainConfigToWorldFile()
        {
            using Host host = new Host();
            // The config is for world 7 while the host's world UID is 1, so this expects the old
            // sections to move by their own world number, not the current world's.
            File.WriteAllText(host.MainConfig, "[World 7]\nChecked sites = WoodHouse2:1:2\nRead chest notes = lid:3:4\n\n[World 7 rune scratches]\nrune:0:0 = abc=|Mysterious,1,2\n");
            host.Start();
            string world = File.ReadAllText(host.WorldFile(7));
            Assert.Contains("WoodHouse2:1:2", world);
            Assert.Contains("lid:3:4", world);
            Assert.Contains("abc=|Mysterious,1,2", world);
            Assert.DoesNotContain("World 7", File.ReadAllText(host.MainConfig));
        }

        [Fact]
        public void RunestoneShowsCluesBeneathTextAndNotesThemOnce()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 0, 500); host.Ruin("WoodHouse6", 400, 0);
            host.Start();
            string shown = host.Read();
            Assert.Contains("Scratches beneath the old words:\n" + North + "\n" + East, shown);
            // Read hides the viewer, so no overlay text may remain. The next assertion checks that
            // every remaining text still holds the stone's own words.
            Assert.DoesNotContain(Host.Texts(), t => t.name == "MelveDex_ScratchText");
            Assert.All(Host.Texts(), t => Assert.Equal("Old words", t.text));
            Assert.Equal(shown, host.Read());
            // Splitting on the heading and skipping the first piece counts the heading's
            // occurrences, so Single means reading twice adds no second entry.
            Assert.Single(host.Journal.Split("Runestone (0, 0)").Skip(1));
            Assert.Contains(North + "\n" + East, host.Journal);
        }

        [Fact]
        public void RuinChestGivesClueOnceAndChecksNearbyRuins()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 0, 500); host.Ruin("WoodHouse2", 0, -800);
            host.Start();
            // The chest is 5 units from the ruin at (0, 500), so it counts as that ruin's chest.
            // From (5, 500), the other ruin at (0, -800) is about 1300.01 away and rounds to 1300
            // paces S.
            Container chest = host.Chest(5, 500);
            Host.Close(chest); Host.Close(chest);
            Assert.Equal(new[] { "<color=#C8AE87>Scratches inside the chest lid:\n\"1300 paces S — low timbers\"</color>" }, host.Player.Messages);
            Assert.Single(host.Journal.Split("Chest (5, 500)").Skip(1));
            // A checked site is recorded as prefab:x:z of the ruin, not of the chest.
            Assert.Contains("WoodHouse2:0:500", File.ReadAllText(host.WorldFile(1)));
        }

        [Fact]
        public void TrailPointsAtEachTargetInTurnThenEnds()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 0, 500); host.Ruin("WoodHouse6", 400, 0);
            host.Start();
            host.Read();
            // Frames(1) runs two half-second frames. The tips (each line's second point) then lie
            // along +z toward the north ruin, and 7 seconds later along +x toward the east one.
            Host.Frames(1);
            Assert.Equal(new[] { 4f, 7.5f, 11f }, Tips().Select(p => p.z));
            Assert.All(Tips(), p => Assert.Equal(0f, p.x));
            Host.Frames(7);
            Assert.Equal(new[] { 4f, 7.5f, 11f }, Tips().Select(p => p.x));
            Assert.Equal(new[] { "A faint trail traces scratch 1.", "A faint trail traces scratch 2." }, host.Player.Messages);
            Host.Frames(7);
            // Tips only lists line renderers on active, live game objects, so an empty array means
            // every trail line is gone or inactive.
            Assert.Empty(Tips());
        }

        static Vector3[] Tips()
        {
            // Order follows the host's live object list, which is creation order.
            return UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Select(l => l.GetPosition(1)).ToArray();
        }

        [Fact]
        public void LingeringAtRuinWithoutChestMarksItChecked()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 6, 0);
            host.Start();
            // The player stays at the origin, 6 units from the ruin, for 20 frames, with no chest
            // anywhere.
            Host.Frames(10);
            Assert.Equal(new[] { "Only empty timbers remain here. Perhaps another carved trail will point onward." }, host.Player.Messages);
            Assert.Contains("WoodHouse2:6:0", File.ReadAllText(host.WorldFile(1)));
        }

        /// <summary>
        /// A channel 30 units wide cuts across the map at x 100 to 130: narrower than the 48 units
        /// that the straight line needs, so only the land route sees it.
        /// </summary>
        [Theory]
        [InlineData(true, true, "\"500 paces W — low timbers\"")]
        [InlineData(false, true, "\"300 paces E — low timbers, across the water\"")]
        [InlineData(true, false, "\"300 paces E — low timbers\"")]
        public void WaterCrossingsAvoidedWhileLandRouteRemains(bool shoreRuin, bool avoid, string line)
        {
            using Host host = new Host();
            // Terrain height is 20 inside the channel and 40 elsewhere. Row one expects the
            // farther west ruin to win while avoidance is on. Row two expects the east ruin when
            // it is the only one, marked as across the water. Row three expects the nearer east
            // ruin with no mark when avoidance is off.
            WorldGenerator.instance.m_terrain = (x, z) => x > 100 && x < 130 ? 20f : 40f;
            host.Ruin("WoodHouse2", 300, 0);
            if (shoreRuin) host.Ruin("WoodHouse2", -500, 0);
            // Setting overwrites the whole main config, so it must come before Start.
            if (!avoid) host.Setting("Avoid water crossings", "false");
            host.Start();
            Assert.Contains(line, host.Read());
        }

        [Fact]
        public void ChangingWorldLoadsItsCheckedSites()
        {
            using Host host = new Host();
            Directory.CreateDirectory(Path.GetDirectoryName(host.WorldFile(2)));
            File.WriteAllText(host.WorldFile(2), "[Progress]\nChecked sites = WoodHouse2:0:500\n");
            host.Ruin("WoodHouse2", 0, 500); host.Ruin("WoodHouse2", 0, -800);
            host.Start();
            Assert.Contains(North, host.Read());
            ZNet.instance.m_worldUid = 2;
            // One frame after the UID changes, world 2's file is expected to be in use. The clue
            // then skips (0, 500), which that file already marks checked.
            Host.Frames(.5f);
            Assert.Contains("\"800 paces S — low timbers\"", host.Read());
        }

        [Fact]
        public void OlderNotesMoveIntoTheOneJournal()
        {
            using Host host = new Host();
            host.Player.AddKnownText("Scratched notes", "<size=72%><color=#BEB6A5>Day 3 · 10:00 · Runestone (1, 2)</color></size>\n\"500 paces N — low timbers\"<size=1%><color=#00000000>{1:rune:1:2}</color></size>");
            host.Player.AddKnownText("Trail note (5, 6)", "Scratches inside the chest lid:\n\"300 paces E — tall timbers\"");
            host.Player.AddKnownText("Old stone 2", "Old words\n\nScratches beneath the old words:\n\"700 paces S — low timbers\"");
            host.Start();
            Assert.Equal(new[] { Host.JournalKey, "Old stone 2" }, host.Player.KnownTexts.Keys.OrderBy(k => k));
            Assert.Equal("Old words", host.Player.KnownTexts["Old stone 2"]);
            // The stored journal holds wording keys rather than plain words. Only the Journal
            // getter, which localizes, shows "500 paces".
            Assert.DoesNotContain("500 paces", host.Player.KnownTexts[Host.JournalKey]);
            string journal = host.Journal;
            Assert.Contains("Runestone (1, 2)</color></size>\n" + North, journal);
            Assert.Contains("Earlier · Chest (5, 6)</color></size>\n<color=#C0BDB3>\"300 paces E — tall timbers\"", journal);
            Assert.Contains("Earlier · Runestone · Old stone 2</color></size>\n<color=#C0BDB3>\"700 paces S — low timbers\"", journal);
        }

        [Fact]
        public void ClearButtonRemovesSelectedJournal()
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", 0, 500);
            host.Start();
            host.Read();
            // Entries are selected by index in the known-texts key order, so the journal's index
            // is looked up rather than assumed.
            InventoryGui.instance.OpenTexts(host.Player).Select(host.Player.KnownTexts.Keys.ToList().IndexOf(Host.JournalKey));
            // The click is queued before the frame because buttons are drawn, and take clicks,
            // only during OnGUI.
            GUI.Click(1500, 920);
            Host.Frames(.5f);
            Assert.Contains("Clear scratched notes", GUI.Labels);
            Assert.Null(host.Journal);
            Assert.Contains("Scratched notes cleared.", host.Player.Messages);
        }

        [Fact]
        public void DeletedWorldLosesProgressOnceUnlisted()
        {
            using Host host = new Host();
            SaveSystem.GetWorldList().Add(new World("Home", 1, FileHelpers.FileSource.Local));
            SaveSystem.GetWorldList().Add(new World("Home copy", 1, FileHelpers.FileSource.Cloud));
            host.Start();
            // World 1 is still listed under another name and source, so its progress file must
            // survive until the last listing goes.
            World.RemoveWorld("Home copy", FileHelpers.FileSource.Cloud);
            Assert.True(File.Exists(host.WorldFile(1)));
            World.RemoveWorld("Home", FileHelpers.FileSource.Local);
            Assert.False(File.Exists(host.WorldFile(1)));
        }
    }
}
