// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: only the members
// that the plug-in, the example and the tests call. The rotation math is real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // Calls this object's method of that name, as the engine sends Awake, Update and OnDestroy.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(this, null);
        }
    }

    public class GameObject
    {
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Sprite
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public static Vector3 up => new Vector3 { y = 1f };
        public static Vector3 right => new Vector3 { x = 1f };
        public static Vector3 forward => new Vector3 { z = 1f };
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            double length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            double scale = Math.Sin(half) / length;
            return new Quaternion((float)(axis.x * scale), (float)(axis.y * scale), (float)(axis.z * scale), (float)Math.Cos(half));
        }

        // Degrees about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        // The Hamilton product: turns by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
        }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    // The keyboard and mouse, fed by the host once a frame.
    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _heldBefore = new HashSet<KeyCode>();
        private static float _scrollWheel;

        public static void SetFrame(float scrollWheel, IEnumerable<KeyCode> held)
        {
            _heldBefore = _held;
            _held = new HashSet<KeyCode>(held);
            _scrollWheel = scrollWheel;
        }

        public static float GetAxis(string axisName)
        {
            return axisName == "Mouse ScrollWheel" ? _scrollWheel : 0f;
        }

        public static bool GetKey(KeyCode key)
        {
            return _held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return _held.Contains(key) && !_heldBefore.Contains(key);
        }
    }
}
