/*
 * The rules that the jobs rest on: how a clue line is worded, which ruins it may name, how saved
 * clues are read back and upgraded, and which chests count as ruin chests.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace CylaTra.AxeClues.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// One row a sector; distances round to the nearest hundred, halves to even, never below 100.
        /// </summary>
        [Theory]
        [InlineData(0, 500, "\"500 paces N")]
        [InlineData(400, 400, "\"600 paces NE")]
        [InlineData(1250, 0, "\"1200 paces E")]
        [InlineData(1000, -1000, "\"1400 paces SE")]
        [InlineData(0, -1350, "\"1400 paces S")]
        [InlineData(-40, -40, "\"100 paces SW")]
        [InlineData(-1249, 0, "\"1200 paces W")]
        [InlineData(-300, 300, "\"400 paces NW")]
        public void LineNamesSectorAndRoundedDistance(float x, float z, string start)
        {
            using Host host = new Host();
            host.Ruin("WoodHouse2", x, z);
            host.Start();
            Assert.Contains(start + " — low timbers\"", host.Read());
        }

        /// <summary>The range is the setting, but never less than 100.</summary>
        [Theory]
        [InlineData("1800", 1800, true)]
        [InlineData("1800", 1801, false)]
        [InlineData("50", 100, true)]
        [InlineData("50", 101, false)]
        public void RuinsBeyondRangeAreNotNamed(string range, float distance, bool named)
        {
            using Host host = new Host();
            host.Setting("Maximum clue distance", range);
            host.Ruin("WoodHouse2", 0, distance);
            host.Start();
            Assert.Equal(named, host.Read() != null);
        }

        [Theory]
        [InlineData("AxeHead1", "\"500 paces N — low timbers\"</size>")]
        [InlineData("AxeHead2", "words:\n\"400 paces E — tall timbers\"")]
        [InlineData("AxeHead1,AxeHead2", null)]
        public void CarriedHeadSkipsItsLine(string carried, string expected)
        {
            using Host host = new Host();
            foreach (string head in carried.Split(',')) host.Player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_dropPrefab = new GameObject(head) });
            host.Ruin("WoodHouse2", 0, 500); host.Ruin("WoodHouse6", 400, 0);
            host.Start();
            string shown = host.Read();
            if (expected == null) Assert.Null(shown);
            else Assert.Contains(expected, shown);
        }

        /// <summary>
        /// An undecodable saved clue is composed afresh; one saved in 0.4.1's wording is shown in
        /// the same words and saved again in keys. Either way the old value is replaced.
        /// </summary>
        [Theory]
        [InlineData("not base64!", "\"500 paces N — low timbers\"")]
        [InlineData("IjEyMDAgcGFjZXMgTkUg4oCUIGxvdyB0aW1iZXJzIg==|Mysterious,848.5,848.5", "\"1200 paces NE — low timbers\"")]
        public void SavedRuneClueIsReadBackOrComposedAfresh(string saved, string expected)
        {
            using Host host = new Host();
            Directory.CreateDirectory(Path.GetDirectoryName(host.WorldFile(1)));
            File.WriteAllText(host.WorldFile(1), "[Rune scratches]\nrune:0:0 = " + saved + "\n");
            host.Ruin("WoodHouse2", 0, 500);
            host.Start();
            Assert.Contains(expected, host.Read());
            string stored = File.ReadAllText(host.WorldFile(1));
            Assert.DoesNotContain(saved, stored);
            string value = stored.Substring(stored.IndexOf("rune:0:0 = ") + "rune:0:0 = ".Length).Split('|', '\n')[0];
            Assert.Contains("$ixtavo_axe_paces", Encoding.UTF8.GetString(Convert.FromBase64String(value)));
        }

        [Fact]
        public void UpgradeClueRewritesPlainLinesOnce()
        {
            string journal = "Chest (1, 2)\n\"1200 paces NE — low timbers, across the water\"\n\"300 paces SW — tall timbers\" 40 paces";
            string upgraded = ClueLocalization.UpgradeClue(journal);
            Assert.Equal("Chest (1, 2)\n\"1200 $ixtavo_axe_paces $ixtavo_axe_dir_ne — $ixtavo_axe_low, $ixtavo_axe_water\"\n\"300 $ixtavo_axe_paces $ixtavo_axe_dir_sw — $ixtavo_axe_tall\" 40 paces", upgraded);
            Assert.Equal(upgraded, ClueLocalization.UpgradeClue(upgraded));
        }

        /// <summary>
        /// A ruin chest is a generated piece with a valid view whose creator is 0, and a placed
        /// ruin location within 20 units; each row after the first breaks one condition.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, true, 0L, 20f, true)]
        [InlineData(false, false, false, true, 0L, 10f, true)]
        [InlineData(false, true, true, true, 0L, 10f, true)]
        [InlineData(false, true, false, false, 0L, 10f, true)]
        [InlineData(false, true, false, true, 77L, 10f, true)]
        [InlineData(false, true, false, true, 0L, 21f, true)]
        [InlineData(false, true, false, true, 0L, 10f, false)]
        public void OnlyRuinChestsGiveClues(bool gives, bool piece, bool playerBuilt, bool validView, long creator, float ruinDistance, bool placed)
        {
            using Host host = new Host();
            host.Ruin("WoodHouse1", 300 + ruinDistance, 0, placed);
            host.Ruin("WoodHouse2", 0, -800);
            host.Start();
            Host.Close(host.Chest(300, 0, piece, playerBuilt, validView, creator));
            Assert.Equal(gives, host.Player.Messages.Count == 1);
            Assert.Equal(gives, host.Journal != null);
        }
    }
}
