// Stand-in for the Unity engine: only the members the plug-in calls, plus RunFrames and the build hook
// of SceneManager.LoadScene for the host. It keeps a plain object tree in memory; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj._destroyed;
        }

        /// <summary>
        /// Clones the object with its children and components, under the given parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // Instantiate here sends no Awake to the cloned MonoBehaviours and ignores
            // instantiateInWorldSpace, whereas Unity runs Awake on an active clone's components.
            GameObject clone = original.CloneTree();
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent);
            return clone;
        }

        /// <summary>
        /// Takes a GameObject out of the hierarchy with its children; their MonoBehaviours get OnDestroy
        /// and their coroutines stop.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            // Destruction is immediate here and only GameObjects are accepted, while Unity also
            // takes components and defers destruction to the end of the frame.
            if (obj != null)
            {
                obj.transform.SetParent(null);
                obj.DestroyTree();
            }
        }

        public static void DontDestroyOnLoad(GameObject target)
        {
            target.rootScene = SceneManager.DontDestroyOnLoadScene;
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            (this as MonoBehaviour)?.Send("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Scene rootScene;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            rootScene = SceneManager.GetActiveScene();
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public Transform transform { get; }

        public Scene scene => transform.parent == null ? rootScene : transform.parent.gameObject.scene;

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only active objects are found.
        /// </summary>
        public static GameObject Find(string name)
        {
            // Unlike Unity, a name containing "/" is not followed as a path, and only an exact
            // object name matches.
            return All.FirstOrDefault(obj => obj.activeInHierarchy && obj.name == name);
        }

        public void SetActive(bool value)
        {
            // Only the flag changes, whereas Unity also sends OnEnable or OnDisable and stops the
            // object's coroutines when it is deactivated.
            _active = value;
        }

        /// <summary>
        /// A MonoBehaviour's Awake runs at once, private or not.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(components.OfType<T>());

            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal GameObject CloneTree()
        {
            GameObject clone = new GameObject(name) { _active = _active };

            foreach (Component component in components)
            {
                Component copy = component.Clone();
                copy.gameObject = clone;
                clone.components.Add(copy);
            }

            foreach (Transform child in transform.children)
            {
                child.gameObject.CloneTree().transform.SetParent(clone.transform);
            }

            return clone;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            All.Remove(this);
            MarkDestroyed();

            foreach (Component component in components)
            {
                component.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>
        /// Instantiate copies each component's fields; a component holding listeners copies those too.
        /// </summary>
        internal virtual Component Clone()
        {
            // MemberwiseClone is shallow, so a copy's reference fields point at the original's
            // objects, whereas Unity's Instantiate rebuilds serialized fields and remaps
            // references inside the cloned tree.
            return (Component)MemberwiseClone();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Follows a "/"-separated path of child names; inactive children are found too.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;

            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.gameObject.name == part);

                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>
        /// Runs to the first yield at once, then one step each frame until it ends or its owner is
        /// destroyed.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };

            if (routine.MoveNext())
            {
                Running.Add(coroutine);
            }

            return coroutine;
        }

        /// <summary>
        /// For the host: runs the given number of frames, each stepping every running coroutine once.
        /// </summary>
        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                foreach (Coroutine coroutine in Running.ToArray())
                {
                    // Each yield counts as one frame whatever it returns, so WaitForSeconds or a
                    // nested coroutine is not waited on as in Unity, and disabling the owner does
                    // not stop it.
                    if (coroutine.owner == null || !coroutine.routine.MoveNext())
                    {
                        Running.Remove(coroutine);
                    }
                }
            }
        }

        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive ones too.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only GameObjects are searched, so a component type gives an empty array here, unlike
            // Unity.
            return GameObject.All.OfType<T>().ToArray();
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public string name { get; internal set; }

        public bool IsValid()
        {
            return handle != 0;
        }
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { name = "DontDestroyOnLoad", handle = -1 };
        private static Scene _activeScene;
        private static int _lastHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return _activeScene;
        }

        /// <summary>
        /// Destroys the previous scene's objects (not those kept by DontDestroyOnLoad), makes the new
        /// scene active, lets <paramref name="build"/> create its objects, then raises both events.
        /// </summary>
        public static void LoadScene(string sceneName, Action build = null)
        {
            Scene previous = _activeScene;

            foreach (GameObject obj in GameObject.All.Where(obj => obj.transform.parent == null && obj.rootScene.handle == previous.handle).ToArray())
            {
                Object.Destroy(obj);
            }

            // The switch happens at once, whereas Unity's LoadScene completes on the next frame.
            _activeScene = new Scene { name = sceneName, handle = ++_lastHandle };
            build?.Invoke();
            activeSceneChanged?.Invoke(previous, _activeScene);
            sceneLoaded?.Invoke(_activeScene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call)
        {
            _listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke(T0 arg0)
        {
            foreach (Action<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }

        internal UnityEvent<T0> Copy()
        {
            UnityEvent<T0> copy = new UnityEvent<T0>();
            copy._listeners.AddRange(_listeners);
            return copy;
        }
    }
}
