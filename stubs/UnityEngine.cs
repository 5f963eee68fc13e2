// Stand-in for the Unity engine: the types and members the plug-in, the host and the tests call,
// plus Engine, which plays the engine's own frame loop. Transforms hold world values only.
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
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

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public float magnitude
        {
            get { return MathF.Sqrt(sqrMagnitude); }
        }

        public void Normalize()
        {
            float length = magnitude;
            this = length > 1e-5f ? this / length : default(Vector3);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        public override string ToString()
        {
            return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
        }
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

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        // Perceived grey level of the colour.
        public float grayscale
        {
            get { return 0.299f * r + 0.587f * g + 0.114f * b; }
        }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Sqrt(float f)
        {
            return MathF.Sqrt(f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int CeilToInt(float f)
        {
            return (int)MathF.Ceiling(f);
        }

        // t is held to 0..1, as Unity's Lerp does.
        public static float Lerp(float a, float b, float t)
        {
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            return a + (b - a) * t;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Object : Il2CppObjectBase
    {
        // Every object not yet destroyed, in the order made, so frames and casts can find them.
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public Object()
        {
            Live.Add(this);
        }

        public int GetInstanceID()
        {
            return _id;
        }

        /// <summary>
        /// Sends OnDestroy to a behaviour, and destroys a GameObject's components with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || !Live.Remove(obj))
            {
                return;
            }
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            if (obj is MonoBehaviour)
            {
                Engine.Send(obj, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;
        public bool activeInHierarchy = true;
        public readonly Transform transform;

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public Transform parent;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Light : Behaviour
    {
        public float range = 10f;
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// An axis-aligned box in world space, which is all the stand-in physics knows.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class LayerMask
    {
        // The stand-in's layers; index is the layer number.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "PlayerSynced", "PlayerMover", "FirstPersonItem", "ThirdPersonItem"
        };

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Names, layerName);
        }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest collider on a layer in the mask that the ray meets within maxDistance.
        /// </summary>
        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            out RaycastHit hitInfo,
            float maxDistance,
            int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            direction.Normalize();
            float[] from = { origin.x, origin.y, origin.z };
            float[] along = { direction.x, direction.y, direction.z };
            foreach (Object obj in Object.Live)
            {
                Collider box = obj as Collider;
                if (box == null || (layerMask & (1 << box.gameObject.layer)) == 0)
                {
                    continue;
                }
                float[] low = { box.center.x - box.size.x / 2f, box.center.y - box.size.y / 2f, box.center.z - box.size.z / 2f };
                float[] high = { box.center.x + box.size.x / 2f, box.center.y + box.size.y / 2f, box.center.z + box.size.z / 2f };
                // Slab test: the ray is inside the box between the latest entry and the earliest exit.
                float enter = float.NegativeInfinity;
                float exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (MathF.Abs(along[axis]) < 1e-6f)
                    {
                        // Parallel to this slab, so never entering it when starting outside.
                        if (from[axis] < low[axis] || from[axis] > high[axis])
                        {
                            enter = float.PositiveInfinity;
                        }
                        continue;
                    }
                    float t1 = (low[axis] - from[axis]) / along[axis];
                    float t2 = (high[axis] - from[axis]) / along[axis];
                    enter = MathF.Max(enter, MathF.Min(t1, t2));
                    exit = MathF.Min(exit, MathF.Max(t1, t2));
                }
                // As in Unity, a ray that starts inside a box does not report it.
                if (enter > 0f && enter <= exit && enter <= maxDistance
                    && (hitInfo.collider == null || enter < hitInfo.distance))
                {
                    hitInfo.collider = box;
                    hitInfo.distance = enter;
                }
            }
            return hitInfo.collider != null;
        }
    }

    /// <summary>
    /// Not Unity API: plays the engine's part, which here is the frame loop and closing the game.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Advances the clock, then sends LateUpdate by name to every live, enabled MonoBehaviour.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (Object obj in Object.Live.ToArray())
            {
                MonoBehaviour behaviour = obj as MonoBehaviour;
                if (behaviour != null && behaviour.enabled)
                {
                    Send(behaviour, "LateUpdate");
                }
            }
        }

        /// <summary>
        /// Destroys every live object, as closing the game does, and starts the clock again.
        /// </summary>
        public static void Quit()
        {
            foreach (Object obj in Object.Live.ToArray())
            {
                Object.Destroy(obj);
            }
            Time.time = 0f;
        }

        internal static void Send(Object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(
                message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(target, null);
            }
        }
    }
}
