// Plain stand-in for the game engine (UnityEngine), written from the plugin's calls: objects in a
// list of live ones (a destroyed one reads as false), positions, and a screen that prints what a
// frame shows. No rendering, no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = (GameObject)original;
            // The copy keeps the prefab's name exactly; Unity's Instantiate appends "(Clone)" to
            // it.
            GameObject copy = new GameObject(prefab.name);
            foreach (Component component in prefab.Components) copy.Components.Add(component.CopyTo(copy));
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            GameObject.Live.Add(copy);
            return copy;
        }

        public static void Destroy(Object original)
        {
            // Destruction takes effect at once here, whereas Unity destroys the object at the end
            // of the frame.
            original._destroyed = true;
            GameObject.Live.Remove((GameObject)original);
        }

        public static implicit operator bool(Object exists)
        {
            Component component = exists as Component;
            return exists != null && !exists._destroyed && (component == null || component.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        public static readonly List<GameObject> Live = new List<GameObject>();
        public readonly List<Component> Components = new List<Component>();
        public readonly Transform transform = new Transform();
        public string name;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            foreach (Type type in components)
            {
                Component component = (Component)Activator.CreateInstance(type);
                component.gameObject = this;
                Components.Add(component);
            }
        }

        public Component GetComponent(Type type)
        {
            return Components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        internal virtual Component CopyTo(GameObject owner)
        {
            // MemberwiseClone leaves reference fields shared with the prefab, so lists must be
            // copied by an override, as MonsterAI does; Unity's Instantiate gives the copy its own
            // lists.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class GUI
    {
        public static void Box(Rect position, string text)
        {
            Show(text);
        }

        public static void Label(Rect position, string text)
        {
            Show(text);
        }

        private static void Show(string text)
        {
            if (!string.IsNullOrEmpty(text)) Console.WriteLine("[screen] " + text);
        }
    }
}
