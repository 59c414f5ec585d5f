/*
 * Stand-in for the Unity engine's scene objects: Object, GameObject, Component, Transform,
 * Behaviour and MonoBehaviour, with only the members that the plugin calls, and PlayerLoop, the
 * host side's frame. Not the engine: no scenes, no rendering, just live objects in one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destroys a game object or a component at once, running each MonoBehaviour's OnDestroy.
        /// Example: destroying the plugin's game object undoes its patches.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject) gameObject.Remove();
            else if (target is Component component) component.gameObject.Remove(component);
        }

        /// <summary>
        /// Copies a game object and each of its components (field by field) under a new parent.
        /// Example: the copy of "Text" is "Text(Clone)", with its own text component.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            return original.Copy(parent);
        }

        /// <summary>
        /// Live components of T on active game objects. Example: an inactive chest's game object is
        /// skipped, an active one is found.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Adds a new component and, as the engine does, runs its Awake before returning it.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.parent = parent;
            foreach (Component component in components.Where(c => !(c is Transform))) copy.Attach(component.Copy());
            return copy;
        }

        internal void Remove()
        {
            if (!Live.Remove(this)) return;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>()) behaviour.Call("OnDestroy");
        }

        internal void Remove(Component component)
        {
            if (components.Remove(component)) (component as MonoBehaviour)?.Call("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component goes by its game object's name.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>
        /// Components of T on this game object and on each parent up the chain. Example: a chest
        /// under a ruin's game object finds both its own Piece and the ruin's.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        internal Component Copy() { return (Component)MemberwiseClone(); }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs one of the engine's messages (Awake, Update, OnGUI, OnDestroy), which scripts
        /// declare as private methods, found by name as the engine finds them.
        /// </summary>
        internal void Call(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }
    }

    /// <summary>
    /// Host side: the engine's frame. Example: Frame(0.5f) moves Time.time on by half a second,
    /// then runs Update on every live, enabled MonoBehaviour, then OnGUI on each.
    /// </summary>
    public static class PlayerLoop
    {
        public static void Frame(float seconds)
        {
            Time.time += seconds;
            foreach (string message in new[] { "Update", "OnGUI" })
                foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                    if (behaviour.enabled && GameObject.Live.Contains(behaviour.gameObject)) behaviour.Call(message);
        }
    }
}
