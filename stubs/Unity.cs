// Stand-in pour le moteur Unity (UnityEngine, .UI, .Events, .SceneManagement) :
// seulement les membres qu'appellent le plug-in et l'hote, hors du jeu.
// Les rects UI sont en pixels ecran (echelle de canvas 1) ; la boucle de frames
// de l'hote est StandInFrameLoop, propre a ce stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> LiveObjects = new List<Object>();
        private static int _nextInstanceId;

        private readonly int _instanceId;
        private bool _destroyed;
        private string _name = string.Empty;

        public Object()
        {
            _instanceId = ++_nextInstanceId;
            LiveObjects.Add(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        // Regle Unity : un objet detruit vaut null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = ReferenceEquals(left, null) || left._destroyed;
            bool rightNull = ReferenceEquals(right, null) || right._destroyed;

            if (leftNull || rightNull)
            {
                return leftNull && rightNull;
            }

            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object value)
        {
            return value != null;
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        /// <summary>
        /// In this stub destruction happens at once, including OnDestroy on each MonoBehaviour.
        /// Unity destroys the object at the end of the current frame.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (value == null)
            {
                return;
            }

            value._destroyed = true;
            LiveObjects.Remove(value);
            value.OnDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject
                ?? (target as Component)?.gameObject;

            gameObject.transform.root.gameObject.KeptOnLoad = true;
        }

        internal virtual void OnDestroyed()
        {
        }

        internal static T[] FindAll<T>() where T : Object
        {
            return LiveObjects.OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool isRect = components.Contains(typeof(RectTransform));
            transform = isRect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);

            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                return _activeSelf
                    && (transform.parent == null
                        || transform.parent.gameObject.activeInHierarchy);
            }
        }

        internal bool KeptOnLoad { get; set; }

        /// <summary>
        /// In this stub only the flag changes. Unity also sends OnEnable or OnDisable to the
        /// behaviours when the active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // Here Awake is sent at once, even when the GameObject is inactive, and OnEnable and
            // Start are never sent. Unity delays Awake until the object is active, then calls
            // OnEnable, and calls Start before the first Update.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            Messages.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        internal T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        public static GameObject Find(string name)
        {
            return FindAll<GameObject>()
                .FirstOrDefault(gameObject => gameObject.name == name
                    && gameObject.activeInHierarchy);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in _components.ToArray())
            {
                Destroy(component);
            }

            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        /// <summary>
        /// This stub also searches inactive GameObjects, whereas Unity's GetComponentInParent
        /// without arguments skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();

                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(Transform current, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !current.gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(current.gameObject.GetComponents<T>());

            foreach (Transform child in current.Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroyed()
        {
            Messages.Send(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }

        public int childCount
        {
            get { return Children.Count; }
        }

        internal Transform root
        {
            get { return parent == null ? this : parent.root; }
        }

        public virtual Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        // Position du pivot en pixels ecran.
        internal virtual Vector3 WorldPosition
        {
            get { return parent == null ? localPosition : parent.WorldPosition + localPosition; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = WorldPosition;

            if (parent != null)
            {
                parent.Children.Remove(this);
            }

            parent = newParent;

            if (newParent != null)
            {
                newParent.Children.Add(this);
            }

            if (worldPositionStays)
            {
                localPosition = localPosition + world - WorldPosition;
            }
        }

        /// <summary>
        /// Here only direct children are matched, by exact name. Unity's Transform.Find also
        /// accepts a path such as a/b through descendants.
        /// </summary>
        public Transform Find(string childName)
        {
            return Children.FirstOrDefault(child => child.name == childName);
        }

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public void SetAsLastSibling()
        {
            if (parent != null)
            {
                parent.Children.Remove(this);
                parent.Children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Scale(sizeDelta, pivot);
            }
        }

        // Un objet a Canvas sans parent remplit l'ecran.
        private bool IsRootCanvas
        {
            get { return parent == null && GetComponent<Canvas>() != null; }
        }

        private Rect ParentRect
        {
            get
            {
                RectTransform parentRect = parent as RectTransform;
                return parentRect != null ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;

                if (IsRootCanvas)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                else
                {
                    Rect parentRect = ParentRect;
                    size = Scale(new Vector2(parentRect.width, parentRect.height), anchorMax - anchorMin)
                        + sizeDelta;
                }

                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Position du pivot dans le repere du pivot parent.
        public override Vector3 localPosition
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 parentMin = new Vector2(parentRect.x, parentRect.y);
                Vector2 parentSize = new Vector2(parentRect.width, parentRect.height);
                Vector2 anchorAtPivot = new Vector2(
                    anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x,
                    anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y);
                Vector2 position = parentMin + Scale(parentSize, anchorAtPivot) + anchoredPosition;
                return new Vector3(position.x, position.y, 0f);
            }
            set
            {
                Vector3 current = localPosition;
                anchoredPosition = anchoredPosition + new Vector2(value.x - current.x, value.y - current.y);
            }
        }

        internal override Vector3 WorldPosition
        {
            get
            {
                return IsRootCanvas
                    ? new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0f)
                    : base.WorldPosition;
            }
        }

        /// <summary>
        /// Corners come from the rect and the pivot position alone, with no rotation or scale,
        /// unlike Unity. The order is still bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect local = rect;
            Vector3 origin = WorldPosition;
            corners[0] = origin + new Vector3(local.x, local.y, 0f);
            corners[1] = origin + new Vector3(local.x, local.y + local.height, 0f);
            corners[2] = origin + new Vector3(local.x + local.width, local.y + local.height, 0f);
            corners[3] = origin + new Vector3(local.x + local.width, local.y, 0f);
        }

        private static Vector2 Scale(Vector2 left, Vector2 right)
        {
            return new Vector2(left.x * right.x, left.y * right.y);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>
        /// Always 1 in this stub, whereas Unity derives it from the CanvasScaler settings and the
        /// screen size.
        /// </summary>
        public float scaleFactor
        {
            get { return 1f; }
        }

        // Les rects sont calcules a la demande : rien a rafraichir.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public static class RectTransformUtility
    {
        // Le monde UI est deja en pixels ecran.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Starts at 1920 by 1080 and changes only through SetResolution, which here applies at
        /// once and ignores fullscreen. Unity reports the real display and applies a new resolution
        /// when the frame ends.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int newWidth, int newHeight, bool fullscreen)
        {
            width = newWidth;
            height = newHeight;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Advances only by the delta passed to StandInFrameLoop.RunFrame, not by real time as in
        /// Unity.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        // Les valeurs restent en memoire pour le processus.
        public static void Save()
        {
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll<T>();
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public sealed class Texture2D : Object
    {
        /// <summary>
        /// In this stub, format and mipChain are ignored and no pixels are stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // PNG seulement : la taille est lue dans l'entete IHDR.
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (data == null
                || data.Length < 24
                || !data.Take(8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }

            // Only width and height change here, and markNonReadable is ignored. Unity replaces
            // the texture's pixels and also accepts JPG.
            texture.width = ReadBigEndian(data, 16);
            texture.height = ReadBigEndian(data, 20);
            return texture.width > 0 && texture.height > 0;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// In this stub, rect, pivot and pixelsPerUnit are ignored. The sprite keeps only its
        /// texture, and its name stays empty until one is set.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 one
        {
            get { return new Vector2(1f, 1f); }
        }

        public static Vector2 operator +(Vector2 left, Vector2 right)
        {
            return new Vector2(left.x + right.x, left.y + right.y);
        }

        public static Vector2 operator -(Vector2 left, Vector2 right)
        {
            return new Vector2(left.x - right.x, left.y - right.y);
        }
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

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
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
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }

    // Crochet propre au stand-in : la boucle de frames de l'hote.
    public static class StandInFrameLoop
    {
        /// <summary>
        /// Each behaviour active in the hierarchy gets only Update, after unscaledTime has
        /// advanced. Unity also calls Start before the first Update and LateUpdate after all
        /// Updates. Behaviours created during the frame are left out because FindAll returns a
        /// snapshot. Ones destroyed during the frame are skipped because they compare equal to
        /// null.
        /// </summary>
        public static void RunFrame(float deltaSeconds)
        {
            Time.unscaledTime += deltaSeconds;

            foreach (MonoBehaviour behaviour in Object.FindAll<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                {
                    Messages.Send(behaviour, "Update");
                }
            }
        }
    }

    // Appelle les messages Unity (Awake, Update, OnDestroy), meme prives.
    internal static class Messages
    {
        internal static void Send(Component target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(
                message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);

            if (method != null)
            {
                // Here an exception thrown by the message reaches the caller wrapped in
                // TargetInvocationException. Unity logs it and goes on with the other objects.
                method.Invoke(target, null);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool preserveAspect { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(name);
        }
    }

    public static class SceneManager
    {
        private static Scene _activeScene;

        public static Scene GetActiveScene()
        {
            return _activeScene;
        }

        // Decharge les objets racines de la scene, sauf ceux
        // marques DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            // Here the unloading and the scene switch happen at once, whereas Unity's LoadScene
            // completes on the next frame.
            foreach (GameObject gameObject in Object.FindAll<GameObject>())
            {
                if (gameObject.transform.parent == null && !gameObject.KeptOnLoad)
                {
                    Object.Destroy(gameObject);
                }
            }

            _activeScene = new Scene { name = sceneName };
        }
    }
}
