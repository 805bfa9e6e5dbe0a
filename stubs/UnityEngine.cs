/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), the host program that runs
 * the game and can't be had here. It keeps a plain scene of GameObjects and components, answers
 * raycasts and overlaps against axis-aligned box colliders, and runs a frame when the host calls
 * Engine.RunFrame. Only what the mod calls is here, plus what the host's side needs to build a
 * scene and read what the player would see; nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
  public class Object
  {
    // Every live component in creation order: the scene that the physics and the game's statics read.
    private static readonly List<Component> Live = new();
    private bool _destroyed;
    public string name;

    // Destroyed at once rather than at the end of the frame; a GameObject takes its components
    // and its children with it.
    public static void Destroy(Object obj)
    {
      if (!obj) return;

      obj._destroyed = true;
      if (obj is GameObject go)
      {
        foreach (var c in go.Components) Destroy(c);
        foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
        go.transform.parent = null;
      }
      else if (obj is Component component)
      {
        Live.Remove(component);
        Engine.Send(component, "OnDestroy");
      }
    }

    internal static void Register(Component component) => Live.Add(component);

    public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

    // A destroyed object reads as null, as in the engine.
    public static implicit operator bool(Object obj) => obj is not null && !obj._destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
  }

  public class GameObject : Object
  {
    internal readonly List<Component> Components = new();
    public int layer;

    public GameObject(string name)
    {
      this.name = name;
      AddComponent<Transform>();
    }

    public Transform transform => (Transform)Components[0];

    // Awake runs at once, as the engine does it.
    public T AddComponent<T>() where T : Component, new()
    {
      var component = new T { gameObject = this };
      Components.Add(component);
      Register(component);
      Engine.Send(component, "Awake");
      return component;
    }

    public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>()
    {
      for (var t = transform; t != null; t = t.parent)
        if (t.gameObject.GetComponent<T>() is T found)
          return found;

      return default;
    }

    public T GetComponentInChildren<T>() =>
      GetComponent<T>() is T found ? found
        : transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
  }

  public class MonoBehaviour : Component
  {
  }

  // A world position and a parent; children don't move with their parent here.
  public class Transform : Component
  {
    public Vector3 position;
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Transform parent
    {
      get => _parent;
      set
      {
        _parent?.Children.Remove(this);
        _parent = value;
        _parent?.Children.Add(this);
      }
    }

    public Transform root => _parent == null ? this : _parent.root;
  }

  // The host's side of the engine, which Unity keeps to itself: the frame loop.
  public static class Engine
  {
    // One frame at the given time: Update, then OnGUI, on every MonoBehaviour alive when it starts.
    public static void RunFrame(float time)
    {
      Time.time = time;
      Time.frameCount++;
      GUI.Boxes.Clear();
      var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
      foreach (var message in new[] { "Update", "OnGUI" })
        foreach (var behaviour in behaviours)
          if (behaviour)
            Send(behaviour, message);
    }

    // The engine finds its messages by name, whatever their access.
    internal static void Send(Component component, string message) =>
      component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
        ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
  }

  public static class Time
  {
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
  }

  public static class Screen
  {
    public static int width => 1920;
    public static int height => 1080;
  }

  public enum KeyCode
  {
    None,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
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

    public static Vector3 up => new(0f, 1f, 0f);
    public float this[int i] => i == 0 ? x : i == 1 ? y : z;
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
  }

  public struct Vector2
  {
    public float x, y;

    public Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }
  }

  public struct Color
  {
    public float r, g, b, a;

    public Color(float r, float g, float b, float a)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }
  }

  public struct Rect
  {
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
      this.x = x;
      this.y = y;
      this.width = width;
      this.height = height;
    }
  }

  public static class Mathf
  {
    public const float PI = MathF.PI;
    public static float Cos(float f) => MathF.Cos(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static float Ceil(float f) => MathF.Ceiling(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
  }

  // A GameObject's layer is an index into one fixed list of the game's layer names.
  public static class LayerMask
  {
    private static readonly string[] Names =
      { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "piece_nonsolid" };

    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
  }

  public struct Bounds
  {
    public Vector3 center, size;

    public Bounds(Vector3 center, Vector3 size)
    {
      this.center = center;
      this.size = size;
    }

    public Vector3 min => center - size * 0.5f;
    public Vector3 max => center + size * 0.5f;
  }

  // An axis-aligned box of the given size around its transform.
  public class Collider : Component
  {
    public Vector3 size = new(1f, 1f, 1f);
    public Bounds bounds => new(transform.position, size);
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    public Vector3 ClosestPoint(Vector3 position)
    {
      var b = bounds;
      return new Vector3(Math.Clamp(position.x, b.min.x, b.max.x), Math.Clamp(position.y, b.min.y, b.max.y),
        Math.Clamp(position.z, b.min.z, b.max.z));
    }
  }

  public class Rigidbody : Component
  {
  }

  public struct RaycastHit
  {
    public float distance;
    public Collider collider;
  }

  public static class Physics
  {
    private static IEnumerable<Collider> Colliders(int layerMask) =>
      Object.FindObjectsOfType<Collider>().Where(c => (layerMask & 1 << c.gameObject.layer) != 0);

    // The nearest box that the ray enters within maxDistance; as in the engine, a box that the ray
    // starts inside is not hit.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
      hitInfo = default;
      var dir = direction.normalized;
      foreach (var c in Colliders(layerMask))
      {
        var b = c.bounds;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        for (var i = 0; i < 3; i++)
        {
          if (dir[i] == 0f)
          {
            if (origin[i] < b.min[i] || origin[i] > b.max[i]) far = float.NegativeInfinity;

            continue;
          }

          float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
          near = Math.Max(near, Math.Min(t1, t2));
          far = Math.Min(far, Math.Max(t1, t2));
        }

        if (near < 0f || near > far || near > maxDistance || hitInfo.collider != null && near >= hitInfo.distance) continue;

        hitInfo = new RaycastHit { distance = near, collider = c };
      }

      return hitInfo.collider != null;
    }

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
    {
      var count = 0;
      foreach (var c in Colliders(layerMask))
        if (count < results.Length && Vector3.Distance(c.ClosestPoint(position), position) <= radius)
          results[count++] = c;

      return count;
    }
  }

  // Keeps its points and colours; the host reads them instead of a picture.
  public class LineRenderer : Component
  {
    private Vector3[] _positions = Array.Empty<Vector3>();
    public bool loop, useWorldSpace, receiveShadows;
    public Color startColor, endColor;
    public Material sharedMaterial;
    public float widthMultiplier;
    public Rendering.ShadowCastingMode shadowCastingMode;

    public int positionCount
    {
      get => _positions.Length;
      set => Array.Resize(ref _positions, value);
    }

    public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    public Vector3 GetPosition(int index) => _positions[index];
  }

  public class Shader : Object
  {
    public static Shader Find(string name) => new() { name = name };
  }

  // Nothing is rendered, so every shader takes every property and the values go nowhere.
  public class Material : Object
  {
    public int renderQueue;

    public Material(Shader shader) => name = shader.name;

    public bool HasProperty(string propertyName) => true;

    public void SetInt(string propertyName, int value)
    {
    }
  }

  public static class GUI
  {
    public static GUISkin skin { get; } = new();

    // The boxes of the current frame, for the host to read.
    public static readonly List<(Rect Rect, string Text)> Boxes = new();

    public static void Box(Rect position, GUIContent content, GUIStyle style) => Boxes.Add((position, content.text));
  }

  public class GUISkin
  {
    public GUIStyle box = new();
  }

  public class GUIStyle
  {
    public bool richText, wordWrap;
    public TextAnchor alignment;
    public int fontSize = 12;

    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
      richText = other.richText;
      wordWrap = other.wordWrap;
      alignment = other.alignment;
      fontSize = other.fontSize;
    }

    // Every character half the font size wide, every line 1.25 times as high; the rich-text tags
    // take no room, while a '<' that starts no tag is text.
    public Vector2 CalcSize(GUIContent content)
    {
      var lines = (richText ? Regex.Replace(content.text, "</?(b|i|color|size)(=[^>]*)?>", "") : content.text).Split('\n');
      return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.25f);
    }
  }

  public class GUIContent
  {
    public string text;

    public GUIContent(string text) => this.text = text;
  }

  public enum TextAnchor
  {
    UpperLeft
  }

  // A pinhole looking along +z from its position, the focal length one screen height.
  public class Camera : Component
  {
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
      var d = position - transform.position;
      return new Vector3(Screen.width / 2f + d.x / d.z * Screen.height, Screen.height / 2f + d.y / d.z * Screen.height, d.z);
    }
  }
}

namespace UnityEngine.Rendering
{
  public enum CompareFunction
  {
    Always = 8
  }

  public enum CullMode
  {
    Off
  }

  public enum RenderQueue
  {
    Overlay = 4000
  }

  public enum ShadowCastingMode
  {
    Off
  }
}
