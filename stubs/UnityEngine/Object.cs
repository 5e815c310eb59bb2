// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and the coroutine player loop; called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(a, b) || (!a && !b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        internal Object Clone() { return (Object)MemberwiseClone(); }

        /// <summary>
        /// A non-GameObject is copied shallowly with MemberwiseClone, so a cloned component keeps
        /// the original's gameObject and shares its references. Unity instead copies a component's
        /// whole GameObject and returns the new component.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            GameObject go = original as GameObject;
            Object copy = go != null ? go.Copy() : original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Marks the object dead at once, so it tests false in the same frame. It leaves a
        /// GameObject's components and children alone and sends no OnDisable or OnDestroy. Unity
        /// destroys later in the frame and does all of these.
        /// </summary>
        public static void Destroy(Object o) { o.destroyed = true; }
    }

    public class GameObject : Object
    {
        List<Component> components = new List<Component>();

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }

        public GameObject(string name = "New Game Object", params Type[] types)
        {
            this.name = name;
            activeSelf = true;
            Type transformType = Array.Find(types, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Add((Component)Activator.CreateInstance(transformType));
            foreach (Type t in types)
                if (t != transformType) AddComponent(t);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type) { return Add((Component)Activator.CreateInstance(type)); }

        // Attaches a component: a MonoBehaviour gets Awake and OnEnable now, Start before the next frame.
        Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                mb.Send("Awake");
                if (activeSelf) mb.Send("OnEnable");
                MonoBehaviour.starting.Add(mb);
            }
            return c;
        }

        public T GetComponent<T>() where T : Component { return (T)components.Find(c => c is T); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!activeSelf && !includeInactive) return;
            foreach (Component c in components)
                if (c is T) found.Add((T)c);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Only this object's own MonoBehaviours get OnEnable or OnDisable, and their coroutines
        /// keep running; Unity also notifies active children and stops coroutines on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour) ((MonoBehaviour)c).Send(value ? "OnEnable" : "OnDisable");
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name, transform.GetType());
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components)
                if (c != transform) copy.Add((Component)c.Clone());
            foreach (Transform child in transform.children) child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// Keeps localPosition and localScale as they are, like Unity's SetParent(p, false);
        /// Unity's one-argument SetParent keeps the world position instead.
        /// </summary>
        public void SetParent(Transform p)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class MonoBehaviour : Behaviour
    {
        // Game time that one frame of the stand-in player loop takes.
        public const float FrameTime = 1f / 30;

        internal static List<MonoBehaviour> starting = new List<MonoBehaviour>();
        static List<Coroutine> running = new List<Coroutine>();
        internal static float time;

        internal object Send(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m == null ? null : m.Invoke(this, null);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            c.Advance();
            if (!c.done) running.Add(c);
            return c;
        }

        // Stand-in only: one frame of the player loop. Pending Start messages run, then each routine
        // whose wait is over resumes. Says whether any routine still runs.
        public static bool Step()
        {
            time += FrameTime;
            MonoBehaviour[] starts = starting.ToArray();
            starting.Clear();
            foreach (MonoBehaviour mb in starts)
            {
                IEnumerator routine = mb.Send("Start") as IEnumerator;
                if (routine != null) mb.StartCoroutine(routine);
            }
            foreach (Coroutine c in running.ToArray())
                if (c.Ready(time)) c.Advance();
            running.RemoveAll(c => c.done);
            return running.Count > 0 || starting.Count > 0;
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get { return true; } }
    }

    public class Coroutine : YieldInstruction
    {
        Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        float since;
        internal bool done;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal bool Ready(float now)
        {
            if (wait is WaitForSeconds) return now - since >= ((WaitForSeconds)wait).seconds - 0.0001f;
            if (wait is Coroutine) return ((Coroutine)wait).done;
            if (wait is AsyncOperation) return ((AsyncOperation)wait).isDone;
            return true;
        }

        // Runs to the next yield; a yielded IEnumerator runs nested. An exception ends the routine and is logged.
        internal void Advance()
        {
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator)
                    {
                        stack.Push((IEnumerator)top.Current);
                        continue;
                    }
                    wait = top.Current;
                    since = MonoBehaviour.time;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            done = true;
        }
    }
}
