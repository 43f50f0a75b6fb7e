/*
 * Stand-in for the Unity engine: plain objects with no rendering. Every Object is kept in one list,
 * which Resources.FindObjectsOfTypeAll searches; Time.StepFrame plays one frame by advancing the clock
 * and running Update, then LateUpdate, of every live behaviour whose object is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public Object() => Live.Add(this);

        public virtual string name { get; set; }

        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Works at once here, OnDestroy included, and a destroyed object's transform stays in its
        /// parent's children list; Unity delays destruction to the end of the frame and removes it
        /// from the hierarchy.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                if (target is MonoBehaviour)
                {
                    MonoBehaviour.Call(target, "OnDestroy");
                }
            }
            Live.Remove(target);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            transform = Array.IndexOf(componentTypes, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in componentTypes.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Only Awake is called, and at once even on an inactive object; Unity delays Awake
            // until the object is active and also calls OnEnable and, before its first Update,
            // Start.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            MonoBehaviour.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || t.gameObject.activeInHierarchy))
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeSelf)
            {
                return;
            }
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (Transform child in at.children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored and position is one stored value with no parent offset,
        /// whereas Unity recomputes local position so the world position is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }

    public class Collider : Component
    {
    }

    public class Sprite : Object
    {
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>Plays one frame: the clock moves on, then every live behaviour runs Update and LateUpdate.</summary>
        public static void StepFrame(float seconds)
        {
            time += seconds;
            deltaTime = seconds;
            MonoBehaviour[] behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour.enabled && Object.Live.Contains(behaviour) && behaviour.gameObject.activeInHierarchy)
                    {
                        MonoBehaviour.Call(behaviour, method);
                    }
                }
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class SystemInfo
    {
        /// <summary>Set by the host: Null for a process started without graphics.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;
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

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1f;

        /// <summary>The top-most canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Vulkan,
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode;
        /// <summary>
        /// Nothing copies this to the Canvas here; Unity's CanvasScaler writes its factor into the
        /// canvas on each update.
        /// </summary>
        public float scaleFactor = 1f;
    }
}
