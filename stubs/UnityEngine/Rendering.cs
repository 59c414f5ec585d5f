/*
 * Stand-in for the Unity engine's rendering types: Shader, Material and LineRenderer, with only the
 * members that the plugin calls. Nothing is drawn; they hold the values the plugin sets, so the
 * host side can read them back.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly string[] BuiltIn = { "Sprites/Default", "Unlit/Color", "TextMeshPro/Distance Field" };

        /// <summary>
        /// A shader the engine has, or null. Example: "Sprites/Default" is found, "Custom/Fog" is not.
        /// </summary>
        public static Shader Find(string name) { return BuiltIn.Contains(name) ? new Shader { name = name } : null; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { name = shader.name; }
        public Material(Material source) { name = source.name; properties = new Dictionary<string, object>(source.properties); }

        /// <summary>
        /// Keywords only choose how a material draws, and nothing draws here, so this does nothing.
        /// </summary>
        public void DisableKeyword(string keyword) { }
        public bool HasProperty(string property) { return properties.ContainsKey(property); }
        public void SetFloat(string property, float value) { properties[property] = value; }
        public void SetColor(string property, Color value) { properties[property] = value; }
    }

    public sealed class LineRenderer : Component
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Material sharedMaterial { get; set; }
        public bool useWorldSpace { get; set; }

        /// <summary>
        /// Setting the count keeps the first points and drops or zeroes the rest. Example: 3 gives
        /// three points, each (0, 0, 0) until SetPosition moves it.
        /// </summary>
        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, value); }
        }

        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        /// <summary>Host side: where a point of the line now lies.</summary>
        public Vector3 GetPosition(int index) { return positions[index]; }
    }
}
