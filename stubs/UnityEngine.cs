// Stand-in for Unity's engine (UnityEngine) and TextMeshPro (TMPro): only what the plug-in and its
// host call, in their plainest working form. Not Unity's code; written from the callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        /// <summary>Destroys at once: runs OnDestroy on live behaviours; afterwards the object equals null.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens here during the call. Unity only flags the object and destroys
            // it after the current frame's Update loop, so OnDestroy and the null comparison
            // change later there.
            if (obj is GameObject go)
                go.DestroyAll();
            else if (obj is Component component)
                component.DestroySelf();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            // Only Awake is sent. Unity would also send OnEnable here, and Start before the
            // behaviour's first Update, which this stub never sends.
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Add(behaviour);
                behaviour.SendMessage("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (component is T found && !component.m_destroyed)
                    return found;
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyAll();
            foreach (Component component in m_components)
                component.DestroySelf();
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void DestroySelf()
        {
            if (m_destroyed)
                return;
            if (this is MonoBehaviour behaviour && MonoBehaviour.s_live.Remove(behaviour))
                behaviour.SendMessage("OnDestroy");
            m_destroyed = true;
        }
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// Position is stored per transform and does not follow the parent, unlike Unity, where a
        /// child's world position moves with its parent.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
            }
        }

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n)
        {
            // A name containing '/' is compared whole here. Unity's Find treats it as a path down
            // several levels.
            foreach (Transform child in m_children)
                if (child.name == n)
                    return child;
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && !gameObject.m_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        /// <summary>Runs the engine message (Awake, Update, OnDestroy) when the script declares it.</summary>
        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(this, null);
        }
    }

    public static class Time
    {
        public static int frameCount;
        public static float time;
        public static float unscaledTime;
        public static float realtimeSinceStartup;

        /// <summary>The host's frame: advances the clocks, then runs Update on every live, enabled behaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            frameCount++;
            time += deltaTime;
            unscaledTime += deltaTime;
            realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour behaviour in MonoBehaviour.s_live.ToArray())
                if (behaviour.isActiveAndEnabled)
                    behaviour.SendMessage("Update");
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        /// <summary>Parses "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            // Only '#' followed by 6 or 8 hex digits parses here. Unity also accepts 3- and
            // 4-digit forms and colour names such as red.
            if (htmlString == null || htmlString.Length < 1 || htmlString[0] != '#')
                return false;
            string hex = htmlString.Substring(1);
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
                return false;
            if (hex.Length == 6)
                value = (value << 8) | 0xFF;
            color = new Color((value >> 24) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text;
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
