// Stand-in for the Unity engine's object model: objects that compare equal to null once
// destroyed, GameObjects with components and a transform hierarchy, Awake on AddComponent,
// and Engine.Step, which plays one frame (Update and coroutines). Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool _destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Takes effect at once and calls no OnDestroy, unlike Unity, which destroys the object at
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c)
            {
                c.gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else obj._destroyed = true;
        }

        // Live components of type T on active objects.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject._all.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> _all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            _all.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)_components[0]; } }
        public bool activeInHierarchy { get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            _components.Add(c);
            // Awake runs here even when the object is inactive, and Start and OnEnable are never
            // called, unlike Unity.
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component { return _components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : Component { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(_components.OfType<T>());
                foreach (Transform child in transform._children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (Transform child in transform._children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in _components) c._destroyed = true;
            _destroyed = true;
            _all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : Component { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>() where T : Component { return gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        // Runs to the first yield now; Engine.Step resumes it once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            // The value a routine yields is ignored, so a WaitForSeconds or a nested routine
            // resumes on the next frame, unlike Unity, which waits as the yielded value asks.
            if (routine.MoveNext()) _coroutines.Add(routine);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The host's frame loop.
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (GameObject go in GameObject._all.ToArray())
            {
                foreach (MonoBehaviour mb in go._components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb._destroyed || !mb.enabled || !go.activeInHierarchy) continue;
                    Call(mb, "Update");
                    // Each behaviour's coroutines resume right after its own Update, unlike Unity,
                    // which resumes them only after every Update of the frame has run.
                    foreach (IEnumerator routine in mb._coroutines.ToArray())
                    {
                        if (!mb._destroyed && !routine.MoveNext()) mb._coroutines.Remove(routine);
                    }
                }
            }
        }

        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent._children.Remove(this);
            parent = newParent;
            if (parent != null) parent._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, v);
            return parent == null ? local : parent.TransformVector(local);
        }

        public Vector3 TransformPoint(Vector3 p) { return position + TransformVector(p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parent == null ? p : parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }
    }
}
