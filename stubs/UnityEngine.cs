// Stand-in for UnityEngine: vectors, the frame clock the host advances, keys, objects, and
// a physics ray that meets a flat ground at height 0. Only the members the plug-in, the
// game stand-in and the host example call.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => this * (1f / magnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>The host advances both once a frame.</summary>
    public static class Time
    {
        public static float unscaledTime;
        public static int frameCount;
    }

    public static class Application
    {
        /// <summary>True on a dedicated server, which runs with no graphics.</summary>
        public static bool isBatchMode;
    }

    public enum KeyCode { None, Backslash, Quote, Semicolon, G, P }

    public class Object { }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        public bool activeInHierarchy = true;
    }

    public class Component : Object
    {
        public GameObject gameObject = new GameObject();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0, 0, 1);
    }

    public class MonoBehaviour : Component
    {
        public Transform transform = new Transform();
    }

    public static class LayerMask
    {
        /// <summary>The layers of the stand-in's world, in bit order.</summary>
        private static readonly string[] Layers = { "Default", "terrain", "character" };

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var name in names)
            {
                int i = Array.IndexOf(Layers, name);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>The world is a flat ground at height 0 on the terrain layer.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if ((layerMask & LayerMask.GetMask("terrain")) == 0 || dir.y >= 0f || origin.y < 0f) return false;
            float t = origin.y / -dir.y;
            if (t > maxDistance) return false;
            hit.point = origin + dir * t;
            hit.distance = t;
            return true;
        }
    }
}
