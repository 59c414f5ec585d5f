/*
 * Stand-in for the game's characters: Character, Humanoid, Player with its known texts, messages
 * and inventory, ItemDrop.ItemData and MessageHud, with only the members that the plugin calls,
 * plus what the host side reads. Not the game; plain code for the host here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    readonly Inventory m_inventory = new Inventory();

    /// <summary>Host side: every centre and corner message shown to this player, in order.</summary>
    public readonly List<string> Messages = new List<string>();
    /// <summary>Host side: the texts the player has read, by topic, as the journal lists them.</summary>
    public IReadOnlyDictionary<string, string> KnownTexts => m_knownTexts;

    /// <summary>
    /// Keeps a text under its topic unless one is already there. Example: a second runestone with
    /// the same topic leaves the first one's text.
    /// </summary>
    public void AddKnownText(string label, string text) { if (!m_knownTexts.ContainsKey(label)) m_knownTexts.Add(label, text); }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Messages.Add(msg);
        Console.WriteLine("[" + type + " message] " + Localization.instance.Localize(msg));
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>The live list: the host side adds items to it. Example: an "AxeHead1" drop.</summary>
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
