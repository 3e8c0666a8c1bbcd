// Stand-in for the Unity engine's objects, components, hierarchy, UI layout and player loop:
// a plain working replacement of what the plugin calls, so its code runs without the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    internal bool destroyed;
    public string name { get; set; }

    private static bool Dead(Object o) => o is null || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>Marks the object destroyed; a GameObject takes its components and children with it.</summary>
    public static void Destroy(Object obj)
    {
        // The object is destroyed at once and OnDestroy runs during this call; Unity's Destroy
        // waits until the end of the current frame, so there the object still tests true until
        // then.
        if (!obj) return;
        if (obj is GameObject gameObject) gameObject.Remove();
        else if (obj is Component component) component.Remove();
        else obj.destroyed = true;
    }

    /// <summary>
    /// The sort mode is ignored and components on inactive GameObjects are included; Unity's
    /// FindObjectsByType leaves out inactive objects by default.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        => GameObject.All.SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();

    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

    /// <summary>Calls the engine message (Awake, Start, Update...) that the object's class declares, whatever its access.</summary>
    internal static void Send(object target, string message)
    {
        if (!Messages.TryGetValue((target.GetType(), message), out MethodInfo method))
        {
            for (Type type = target.GetType(); type != null && method == null; type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(target.GetType(), message)] = method;
        }
        // As the engine does, an exception in a message is logged and the frame goes on.
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :Unity] " + e.InnerException); }
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    private bool active = true;
    public Transform transform { get; private set; }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        All.Add(this);
        transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes: unlike Unity, no OnEnable, OnDisable or deferred Awake runs here, and
    /// children follow only through activeInHierarchy.
    /// </summary>
    public void SetActive(bool value) => active = value;

    private Component Attach(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        return component;
    }

    /// <summary>Creates the component and calls its Awake at once.</summary>
    public Component AddComponent(Type type)
    {
        Component component = Attach(type);
        if (component is MonoBehaviour behaviour) PlayerLoop.Behaviours.Add(behaviour);
        // Awake runs even when the GameObject is inactive, where Unity waits until it is
        // activated; OnEnable is never sent.
        Send(component, "Awake");
        return component;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
    public T GetComponentInParent<T>()
    {
        // Inactive GameObjects are searched too, unlike Unity's GetComponentInParent without
        // includeInactive.
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    internal void Remove()
    {
        transform.SetParent(null, false);
        Drop();
    }

    private void Drop()
    {
        foreach (Transform child in transform.children.ToArray()) child.gameObject.Drop();
        foreach (Component component in components.ToArray()) component.Remove();
        destroyed = true;
        All.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal void Remove()
    {
        if (destroyed) return;
        destroyed = true;
        if (this is MonoBehaviour) Send(this, "OnDestroy");
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
}

/// <summary>The engine's frames: the host and the tests run one call a frame.</summary>
public static class PlayerLoop
{
    internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

    public static void Frame(float step)
    {
        Time.unscaledTime += step;
        Behaviours.RemoveAll(b => b.destroyed);
        MonoBehaviour[] live = Behaviours.ToArray();
        foreach (MonoBehaviour b in live)
            if (Runs(b) && !b.started) { b.started = true; Object.Send(b, "Start"); }
        foreach (MonoBehaviour b in live) if (Runs(b) && b.started) Object.Send(b, "Update");
        foreach (MonoBehaviour b in live) if (Runs(b) && b.started) Object.Send(b, "LateUpdate");
    }

    private static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

    /// <summary>Every object still alive, its root first: what the screen holds.</summary>
    public static IEnumerable<GameObject> Roots => GameObject.All.Where(g => g.transform.parent == null).ToArray();
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localPosition { get; set; }
    public Vector3 eulerAngles { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// Only a direct child with exactly this name matches; Unity's Find also takes a path of names
    /// separated by slashes.
    /// </summary>
    public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
    /// <summary>
    /// A root reports 0 here and SetAsLastSibling leaves it where it is, whereas Unity orders root
    /// objects within the scene.
    /// </summary>
    public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
    public void SetAsLastSibling()
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent.children.Add(this);
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        // worldPositionStays is ignored: localPosition is kept, so the world position moves with
        // the new parent, which Unity does only when the argument is false.
        if (parent != null) parent.children.Remove(this);
        parent = p;
        if (p != null) p.children.Add(this);
    }

    /// <summary>Where this transform's origin lies in its parent's space.</summary>
    internal virtual Vector3 Origin => localPosition;

    public Vector3 position
    {
        get => parent == null ? Origin : parent.TransformPoint(Origin);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        // eulerAngles plays no part here or in InverseTransformPoint, so rotation is ignored,
        // unlike Unity's Transform.
        Vector3 local = Origin + new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
        return parent == null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = (parent == null ? point : parent.InverseTransformPoint(point)) - Origin;
        return new Vector3(local.x / localScale.x, local.y / localScale.y, localScale.z == 0f ? 0f : local.z / localScale.z);
    }
}

/// <summary>Unity's layout without rotation. A root Canvas covers the 1920 x 1080 screen.</summary>
public sealed class RectTransform : Transform
{
    public const float ScreenWidth = 1920f, ScreenHeight = 1080f;
    public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
    public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 offset = value - offsetMin;
            sizeDelta -= offset;
            anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 offset = value - offsetMax;
            sizeDelta += offset;
            anchoredPosition += Vector2.Scale(offset, pivot);
        }
    }

    private bool ScreenRoot => !(parent is RectTransform) && gameObject.GetComponent<Canvas>() != null;
    private Rect ParentRect => parent is RectTransform p ? p.rect : default;

    public Rect rect
    {
        get
        {
            if (ScreenRoot) return new Rect(-ScreenWidth / 2f, -ScreenHeight / 2f, ScreenWidth, ScreenHeight);
            Rect p = ParentRect;
            float width = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, height = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * width, -pivot.y * height, width, height);
        }
    }

    internal override Vector3 Origin
    {
        get
        {
            if (ScreenRoot) return new Vector3(ScreenWidth / 2f, ScreenHeight / 2f, 0f);
            Rect p = ParentRect;
            return new Vector3(p.xMin + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x,
                p.yMin + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y, 0f);
        }
    }

    internal IEnumerable<Vector3> WorldCorners()
    {
        Rect r = rect;
        yield return TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
        yield return TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
    }
}

public static class RectTransformUtility
{
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
    {
        Vector3[] corners = rect.WorldCorners().ToArray();
        return screenPoint.x >= Math.Min(corners[0].x, corners[1].x) && screenPoint.x <= Math.Max(corners[0].x, corners[1].x)
            && screenPoint.y >= Math.Min(corners[0].y, corners[1].y) && screenPoint.y <= Math.Max(corners[0].y, corners[1].y);
    }

    /// <summary>The bounds of child and its active RectTransforms, in root's space.</summary>
    public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
    {
        Bounds? bounds = null;
        foreach (RectTransform rect in Active(child))
            foreach (Vector3 corner in rect.WorldCorners())
            {
                Vector3 local = root.InverseTransformPoint(corner);
                if (bounds == null) bounds = new Bounds(local, Vector3.zero);
                else { Bounds b = bounds.Value; b.Encapsulate(local); bounds = b; }
            }
        return bounds ?? new Bounds(Vector3.zero, Vector3.zero);
    }

    private static IEnumerable<RectTransform> Active(Transform t)
    {
        if (!t.gameObject.activeInHierarchy) yield break;
        if (t is RectTransform rect) yield return rect;
        foreach (Transform child in t.children) foreach (RectTransform r in Active(child)) yield return r;
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
}

public sealed class Camera : Behaviour
{
}

public enum KeyCode { None, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }
