/*
 * Stand-in for the Unity engine's object model (Object, GameObject, components, transforms, Time
 * and the frame loop) so that the add-on runs without Unity. Engine is the host's side: Step plays
 * one frame, delivering Start and Update as the engine does, and Reset drops every object.
 * Parents add their position and angles to their children's; nothing is turned or scaled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return other is Object o && this == o; }

        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        // No scene is ever unloaded here, so every object already outlives its scene.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The object is marked destroyed and gets OnDestroy at once; Unity waits until after the
        /// current frame's Update loop, so there the object still compares unequal to null for the
        /// rest of that frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be cloned here; passing a component throws
            // InvalidCastException, unlike Unity, which clones the component's object and returns
            // the copied component.
            return (T)(Object)((GameObject)(Object)original).Clone(null);
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.All.Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public int layer;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only the flag changes; Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake is sent even when the object is inactive, unlike Unity, which delays it until
            // the object first becomes active.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        private void Attach(Component component)
        {
            // A canvas or a graphic turns the object's Transform into a RectTransform, as in Unity.
            if ((component is Canvas || component is UI.Graphic) && !(transform is RectTransform))
            {
                var rect = new RectTransform();
                Transform old = transform;
                Attach(rect);
                rect.position = old.position;
                rect.SetParent(old.parent, true);
                foreach (Transform child in old.Cast<Transform>().ToList()) child.SetParent(rect, false);
                old.SetParent(null, false);
                Components.Remove(old);
            }
            component.gameObject = this;
            // The component keeps a copy of the name taken here, so renaming the GameObject later
            // leaves its components' names as they were; in Unity a component's name is always its
            // object's name.
            component.name = name;
            if (component is Transform t) transform = t;
            Components.Add(component);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name, transform.GetType());
            copy.layer = layer;
            copy.hideFlags = hideFlags;
            copy.activeSelf = activeSelf;
            CopyFields(transform, copy.transform);
            copy.transform.SetParent(parent, false);
            var added = new List<Component>();
            foreach (Component component in Components.Where(c => !(c is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                CopyFields(component, clone);
                copy.Attach(clone);
                added.Add(clone);
            }
            foreach (Component component in added) Engine.Send(component, "Awake");
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        // Copies the fields that the component's own classes declare; the hierarchy links are
        // rebuilt by Clone instead.
        private static void CopyFields(Component from, Component to)
        {
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType != typeof(Transform) && field.FieldType != typeof(List<Transform>))
                        field.SetValue(to, field.GetValue(from));
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component component in Components.ToList()) Destroy(component);
            All.Remove(this);
        }

        internal void Collect<T>(List<T> found)
        {
            if (!activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found);
        }
    }

    public class Component : Object
    {
        internal bool Started;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            gameObject.Collect(found);
            return found.ToArray();
        }

        internal override void OnDestroyed()
        {
            if (this is MonoBehaviour) Engine.Send(this, "OnDestroy");
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable, unlike Unity; only Engine.Step reads the
        /// flag.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;

        public Vector3 localEulerAngles { get; set; }
        public Transform parent { get { return parentTransform; } }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public Vector3 eulerAngles
        {
            get { return parent == null ? localEulerAngles : parent.eulerAngles + localEulerAngles; }
            set { localEulerAngles = parent == null ? value : value - parent.eulerAngles; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldAngles = eulerAngles;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            eulerAngles = worldAngles;
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        // Nothing lays a canvas out to a screen here, so a root keeps this zero size.
        public Vector2 sizeDelta { get; set; }

        // The offsets are the lower-left and upper-right edges relative to the anchors; moving one
        // changes the size and shifts the position by the pivot's share.
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += Vector2.Scale(move, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p)
                    size += Vector2.Scale(new Vector2(p.rect.width, p.rect.height), anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>The host's side of the engine: frames and a clean world.</summary>
    public static class Engine
    {
        /// <summary>
        /// Plays one frame: Time advances, then every enabled behaviour of every active object gets
        /// Start once and then Update.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            Keyboard.current.NextFrame();
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.Started) continue;
                behaviour.Started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.Started) Send(behaviour, "Update");
            }
        }

        // The list is taken once, and each behaviour is checked again as its turn comes.
        private static IEnumerable<MonoBehaviour> Live()
        {
            return Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => b != null && b.enabled && b.gameObject.activeInHierarchy);
        }

        /// <summary>Destroys every object and sets the clock, the keyboard and the NavMesh back.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToList()) Object.Destroy(go);
            Time.time = 0f;
            Time.realtimeSinceStartup = 0f;
            Keyboard.current = new Keyboard();
            AI.NavMesh.SetTriangulation(new Vector3[0], new int[0]);
        }

        /// <summary>
        /// Calls a message method of any visibility; an exception in it is printed and the frame
        /// goes on, as the engine logs it.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine(e.InnerException);
                }
                return;
            }
        }
    }
}
