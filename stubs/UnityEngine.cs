// Stand-in for the Unity engine: objects and components, a transform, coroutines, vector math
// (handed on to System.Numerics) and sphere colliders for the physics casts.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine {
  public class Object {
    bool destroyed;

    // As in Unity, a destroyed object counts as false and as null.
    public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    // Marks the object destroyed, with a GameObject's components, and calls their OnDestroy.
    public static void Destroy(Object o) {
      if (o is GameObject go) foreach (var c in go.components.ToList()) Destroy(c);
      if (!o) return;
      o.destroyed = true;
      o.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(o, null);
    }
  }

  public class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    public int layer;
    public Transform transform => (Transform)components[0];

    public GameObject() {
      AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component, new() {
      var c = new T();
      c.gameObject = this;
      components.Add(c);
      return c;
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    // No hierarchy here: the object's own components.
    public T GetComponentInChildren<T>() => gameObject.components.OfType<T>().FirstOrDefault();
  }

  public class Transform : Component {
    public Vector3 position;
    public Quaternion rotation = new Quaternion(N.Quaternion.Identity);

    // Turns about its own axes.
    public void Rotate(float x, float y, float z) {
      rotation = new Quaternion(rotation.q * Quaternion.Euler(x, y, z).q);
    }
  }

  public class Rigidbody : Component {
    public Vector3 velocity;
  }

  public class SphereCollider : Component {
    internal static readonly List<SphereCollider> all = new List<SphereCollider>();
    public float radius = 0.5f;

    public SphereCollider() {
      all.Add(this);
    }
  }

  public class WaitForSeconds(float seconds) {
    internal readonly float seconds = seconds;
  }

  public class Coroutine {
    internal MonoBehaviour owner;
    internal IEnumerator routine;
    internal float wait;
  }

  public class MonoBehaviour : Component {
    static readonly List<Coroutine> running = new List<Coroutine>();

    public Coroutine StartCoroutine(IEnumerator routine) {
      var c = new Coroutine { owner = this, routine = routine };
      running.Add(c);
      Step(c);
      return c;
    }

    // The host calls this each frame: coroutines whose wait is over run to their next yield, and
    // those of destroyed behaviours stop.
    public static void UpdateCoroutines(float dt) {
      foreach (var c in running.ToList()) {
        c.wait -= dt;
        if (!c.owner) running.Remove(c);
        else if (c.wait <= 0) Step(c);
      }
    }

    static void Step(Coroutine c) {
      if (!c.routine.MoveNext()) running.Remove(c);
      else c.wait = c.routine.Current is WaitForSeconds w ? w.seconds : 0;
    }
  }

  public struct Vector3 {
    public float x, y, z;
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 down => new Vector3(0, -1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);

    public Vector3(float x, float y, float z) {
      this.x = x;
      this.y = y;
      this.z = z;
    }

    internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
    internal N.Vector3 n => new N.Vector3(x, y, z);

    public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.n, b.n);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.n + b.n);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.n - b.n);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.n * d);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
  }

  public struct Quaternion {
    internal N.Quaternion q;

    internal Quaternion(N.Quaternion q) {
      this.q = q;
    }

    // Degrees about x, y and z; Unity's Euler(x, y, z) is System.Numerics' yaw y, pitch x, roll z.
    public static Quaternion Euler(float x, float y, float z) =>
      new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

    public static Vector3 operator *(Quaternion r, Vector3 v) => new Vector3(N.Vector3.Transform(v.n, r.q));
  }

  public static class Mathf {
    public const float PI = System.MathF.PI;
    public const float Deg2Rad = PI / 180;
    public static float Sin(float f) => System.MathF.Sin(f);
    public static float Cos(float f) => System.MathF.Cos(f);
  }

  public static class Random {
    public static float value => System.Random.Shared.NextSingle();
  }

  public static class LayerMask {
    // The layers of this stand-in, by number.
    static readonly string[] layers = { "Default", "terrain", "piece" };

    public static int NameToLayer(string name) => System.Array.IndexOf(layers, name);
    public static int GetMask(params string[] names) => names.Aggregate(0, (mask, name) => mask | 1 << NameToLayer(name));
  }

  public struct RaycastHit {
    public float distance;
  }

  public static class Physics {
    // A sphere of the given radius moved from origin along direction hits each live collider on
    // the mask's layers that it touches within maxDistance; one it overlaps at the start is hit at 0.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) {
      var hits = new List<RaycastHit>();
      var d = N.Vector3.Normalize(direction.n);
      foreach (var c in SphereCollider.all) {
        if (!c || (layerMask & 1 << c.gameObject.layer) == 0) continue;
        var m = origin.n - c.transform.position.n;
        var reach = radius + c.radius;
        var b = N.Vector3.Dot(m, d);
        var e = m.LengthSquared() - reach * reach;
        // Below 0 where the cast moves away, NaN where its line misses.
        var t = e <= 0 ? 0 : -b - System.MathF.Sqrt(b * b - e);
        if (t >= 0 && t <= maxDistance) hits.Add(new RaycastHit { distance = t });
      }
      return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
      var hits = SphereCastAll(origin, 0, direction, maxDistance, layerMask);
      hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
      return hits.Length > 0;
    }
  }
}
