/*
 * Stand-in for the game's built pieces and their network state: Container, Piece, ZNetView and
 * ZDO, with only the members that the plugin calls, plus host-side setters.
 */
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    /// <summary>Host side: true for a piece a player built, false for one the world generated.</summary>
    public bool m_placedByPlayer;

    public bool IsPlacedByPlayer() { return m_placedByPlayer; }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Host side: the network object; a view without one is not valid.</summary>
    public ZDO m_zdo;

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    /// <summary>Host side: stores a number. Example: Set("creator", 77) for a player's chest.</summary>
    public void Set(string name, long value) { m_longs[name] = value; }
    public long GetLong(string name, long defaultValue) { return m_longs.TryGetValue(name, out long value) ? value : defaultValue; }
}
