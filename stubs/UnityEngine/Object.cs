// Stand-in for the Unity engine (not Unity): objects, game objects, components and transforms,
// enough for the project's scripts to run as Unity runs them. Destroy takes effect at the end of
// the frame, and a destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj)
                FrameLoop.destroyQueue.Add(obj);
        }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (!a || !b)
                return !a && !b;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; private set; }

        /// <summary>
        /// A RectTransform among the types replaces the plain Transform, as for a UI object.
        /// </summary>
        public GameObject(string name = "New Game Object", params Type[] componentTypes)
        {
            this.name = name;
            // Only RectTransform is looked for among componentTypes; this stub ignores every other
            // type, unlike Unity, which adds a component of each type given.
            transform = componentTypes.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            FrameLoop.objects.Add(this);
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            HierarchyChanged();
        }

        internal void HierarchyChanged()
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToArray())
                behaviour.Refresh();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.HierarchyChanged();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            (component as Behaviour)?.Refresh();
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
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
        }

        public void SetParent(Transform newParent)
        {
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (wasActive != gameObject.activeInHierarchy)
                gameObject.HierarchyChanged();
        }

        /// <summary>
        /// Root objects are ordered by their place in the scene.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Add(this);
            }
            else
            {
                FrameLoop.objects.Remove(gameObject);
                FrameLoop.objects.Add(gameObject);
            }
        }

        public int GetSiblingIndex()
        {
            if (parentTransform != null)
                return parentTransform.children.IndexOf(this);
            return FrameLoop.objects.Where(o => o.transform.parent == null).ToList().IndexOf(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }
}
