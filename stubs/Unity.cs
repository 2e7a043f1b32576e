// Stand-in for Unity (UnityEngine) and TextMeshPro (TMPro): the plain object model that the plugin and
// the game's stand-in run on, and one call for the host that runs a frame. No engine, no rendering.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        private bool m_destroyed;

        public static implicit operator bool(Object obj) => (object)obj != null && !obj.m_destroyed;

        /// <summary>At once, not at the end of the frame: a GameObject takes its components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.m_destroyed = true;
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.m_components.ToArray()) Destroy(component);
            else if (obj is MonoBehaviour behaviour)
                behaviour.Remove();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public bool activeSelf { get; private set; } = true;

        /// <summary>Awake runs at once, or on an inactive GameObject at SetActive(true).</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { name = name, gameObject = this };
            m_components.Add(component);
            if (activeSelf) (component as MonoBehaviour)?.Wake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)m_components.Find(component => component is T && component);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (Component component in m_components.ToArray())
                    (component as MonoBehaviour)?.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> s_awake = new List<MonoBehaviour>();

        /// <summary>The host's frame: sets Time.unscaledDeltaTime, then calls Update on each live behaviour that has one.</summary>
        public static void RunFrame(float unscaledDeltaTime)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            foreach (MonoBehaviour behaviour in s_awake.ToArray())
                if (behaviour && behaviour.gameObject.activeSelf) behaviour.Call("Update");
        }

        internal void Wake()
        {
            if (s_awake.Contains(this)) return;
            s_awake.Add(this);
            Call("Awake");
        }

        internal void Remove()
        {
            gameObject.m_components.Remove(this);
            if (s_awake.Remove(this)) Call("OnDestroy");
        }

        /// <summary>Calls the message as Unity does: the most derived method of that name, whatever its access.</summary>
        private void Call(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class Sprite : Object
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
    }
}
