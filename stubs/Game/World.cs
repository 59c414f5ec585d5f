/*
 * Stand-in for the game's world: ZNet, ZoneSystem with its locations, WorldGenerator with its
 * terrain and biomes, Heightmap.Biome, EnvMan's day clock, and the world list (World, SaveSystem,
 * FileHelpers), with only the members that the plugin calls. The host side supplies the terrain,
 * the biomes and the locations.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUid;
    public bool m_isServer = true;

    public long GetWorldUID() { return m_worldUid; }
    public bool IsServer() { return m_isServer; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public bool LocationsGenerated = true;
    readonly List<KeyValuePair<string, LocationInstance>> m_locations = new List<KeyValuePair<string, LocationInstance>>();

    public struct LocationInstance
    {
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>Host side: one location of a prefab. Example: ("WoodHouse2", (300, 0, 0), true).</summary>
    public void AddLocation(string prefab, Vector3 position, bool placed)
    {
        m_locations.Add(new KeyValuePair<string, LocationInstance>(prefab, new LocationInstance { m_position = position, m_placed = placed }));
    }

    /// <summary>
    /// Appends every location of the prefab, placed or not, and tells whether there was any.
    /// </summary>
    public bool FindLocations(string name, ref List<LocationInstance> locations)
    {
        bool found = false;
        foreach (KeyValuePair<string, LocationInstance> location in m_locations)
            if (location.Key == name) { locations.Add(location.Value); found = true; }
        return found;
    }

    /// <summary>
    /// The terrain's height in units at the point, from the world generator. Example: a flat
    /// terrain at 40 gives 40; with no generator there is no ground, and false.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance == null ? 0f : WorldGenerator.instance.m_terrain(p.x, p.z);
        return WorldGenerator.instance != null;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Ocean }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>Host side: terrain height in units at (x, z). The water surface lies at 30.</summary>
    public Func<float, float, float> m_terrain = (x, z) => 40f;
    /// <summary>Host side: the biome at (x, z).</summary>
    public Func<float, float, Heightmap.Biome> m_biome = (x, z) => Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point) { return m_biome(point.x, point.z); }
    /// <summary>The terrain's height in units. Example: a flat terrain at 40 gives 40.</summary>
    public float GetHeight(float x, float z) { return m_terrain(x, z); }
}

/// <summary>
/// The day clock runs on game time. Example: with 1200-second days, at Time.time 2100 it is day 2
/// and the fraction is 0.75, evening.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;

    public float GetDayFraction() { return Mathf.Repeat(Time.time, m_dayLengthSec) / m_dayLengthSec; }
    int GetCurrentDay() { return Mathf.FloorToInt(Time.time / m_dayLengthSec) + 1; }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public class World
{
    public string m_worldName;
    public long m_uid;
    FileHelpers.FileSource m_fileSource;

    public World(string name, long uid, FileHelpers.FileSource source) { m_worldName = name; m_uid = uid; m_fileSource = source; }

    /// <summary>
    /// Takes the world of that name and source off the world list. Example: ("Home", Local) keeps
    /// a cloud world that is also named "Home".
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveWorld(string name, FileHelpers.FileSource fileSource)
    {
        SaveSystem.GetWorldList().RemoveAll(w => w.m_worldName == name && w.m_fileSource == fileSource);
    }
}

public static class SaveSystem
{
    static readonly List<World> worlds = new List<World>();

    /// <summary>The live list: the host side registers worlds by adding them.</summary>
    public static List<World> GetWorldList() { return worlds; }
}
