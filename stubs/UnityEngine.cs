// Stand-in for the Unity engine, with only the members that the plug-in and its host call. Nothing
// runs by itself: AddComponent calls Awake; the host advances Time.time and ticks.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        /// <summary>
        /// Ignores the rotation and copies no components of the original, while Unity clones the
        /// whole object.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject clone = new GameObject(original.name);
            clone.transform.position = position;
            clone.transform.SetParent(parent);
            return clone;
        }

        /// <summary>
        /// Marks the object at once, while Unity destroys it after the current frame; components of
        /// a destroyed GameObject still test true here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
        }

        // As in Unity, an object that was destroyed tests false.
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.m_destroyed;
        }
    }

    public class GameObject : Object
    {
        public string name;
        public Transform transform;
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.Find(component => component is T) as T;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        private readonly List<Transform> m_children = new List<Transform>();

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent)
        {
            parent?.m_children.Add(this);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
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

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        // A zero vector stays zero.
        public Vector3 normalized => magnitude > 0f ? new Vector3(x / magnitude, y / magnitude, z / magnitude) : this;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity;
    }

    public static class Time
    {
        /// <summary>
        /// A writable field that the caller advances, while Unity's Time.time is read-only.
        /// </summary>
        public static float time;
    }
}
