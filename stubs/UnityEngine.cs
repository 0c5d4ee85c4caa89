// Stand-in for the Unity engine (UnityEngine), not Unity itself: the members that the game's scripts call,
// plain physics, and the frame step that the engine runs over the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;
using UnityStandardAssets.CrossPlatformInput;

namespace UnityEngine;

public class Object
{
    public string name;
    /// <summary>
    /// Only a null check here. Unity's Object also converts to false once the object has been
    /// destroyed.
    /// </summary>
    public static implicit operator bool(Object o) => (object)o != null;
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    public Transform transform;
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        all.Add(this);
        transform = AddComponent<Transform>();
    }
    /// <summary>
    /// Awake and Start of the new component wait for the next Engine.Step here, while Unity calls
    /// Awake inside AddComponent when the object is active.
    /// </summary>
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this, name = name };
        components.Add(component);
        Engine.fresh.Add(component);
        return component;
    }
    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Only sets the flag here. Unity also calls OnEnable or OnDisable on the object's scripts.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public static GameObject Find(string name) => all.FirstOrDefault(o => o.activeSelf && o.name == name);
}

public class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 localPosition => position; // no parents here: every object is a root
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public float magnitude => (float)Math.Sqrt(Dot(this, this));
    public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
    public static Vector3 operator -(Vector3 a) => a * -1f;
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float half = angle * Mathf.Deg2Rad / 2f, sin = (float)Math.Sin(half);
        return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, (float)Math.Cos(half));
    }
    // around z, then x, then y, as Unity turns
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
        return new Vector3(r.x, r.y, r.z);
    }
    // component-wise along the shorter way, then normalized
    public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float u = 1f - t;
        if (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f)
        {
            t = -t;
        }
        Quaternion q = new Quaternion(a.x * u + b.x * t, a.y * u + b.y * t, a.z * u + b.z * t, a.w * u + b.w * t);
        float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public static Color red => new Color(1f, 0f, 0f);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public static class Mathf
{
    public const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);
    public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Round(float f) => (float)Math.Round(f);
}

public static class Time
{
    /// <summary>
    /// Fixed at 0.02 here. In Unity, outside FixedUpdate, it is the time the last frame took.
    /// </summary>
    public static float deltaTime => 0.02f;
}

public static class Random
{
    static readonly System.Random random = new System.Random();

    public static Color ColorHSV()
    {
        float h = (float)random.NextDouble() * 6f, s = (float)random.NextDouble(), v = (float)random.NextDouble();
        // HSV to RGB: each channel falls from v by how far the hue lies from it
        Func<float, float> channel = n =>
        {
            float k = (n + h) % 6f;
            return v - v * s * Mathf.Clamp(Math.Min(k, 4f - k), 0f, 1f);
        };
        return new Color(channel(5f), channel(3f), channel(1f));
    }
}

public static class Debug
{
    public static void LogError(object message) => Console.Error.WriteLine(message);
}

public enum DeviceType { Unknown, Handheld, Console, Desktop }

public static class SystemInfo
{
    // the device's stand-in: this machine is a desktop
    public static DeviceType deviceType = DeviceType.Desktop;
}

public static class Physics
{
    // the ground is the plane y = 0
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
    {
        direction = direction.normalized;
        return origin.y >= 0f && direction.y < 0f && origin.y / -direction.y <= maxDistance;
    }
}

public enum ForceMode { Acceleration }

public class Rigidbody : Component
{
    public Vector3 velocity, angularVelocity, centerOfMass;

    /// <summary>
    /// The force changes velocity at once, times deltaTime, with no mass, gravity or drag, and the
    /// mode is ignored. Unity applies added forces in its next physics step.
    /// </summary>
    public void AddRelativeForce(Vector3 force, ForceMode mode) =>
        velocity += transform.TransformDirection(force) * Time.deltaTime;
    public void AddRelativeTorque(Vector3 torque, ForceMode mode) =>
        angularVelocity += transform.TransformDirection(torque) * Time.deltaTime;
    internal void Move()
    {
        transform.position += velocity * Time.deltaTime;
        Vector3 turn = angularVelocity * (Time.deltaTime * Mathf.Rad2Deg);
        transform.rotation = Quaternion.Euler(turn.x, turn.y, turn.z) * transform.rotation;
    }
}

public class Collision { public GameObject gameObject; }

public class Material { public Color color; }

public class Renderer : Component { public Material material = new Material(); }

public class TrailRenderer : Component { public bool emitting; }

// The engine's frame: one call is one step of Time.deltaTime over the active objects.
public static class Engine
{
    internal static readonly List<Component> fresh = new List<Component>();
    static readonly HashSet<(Rigidbody, Rigidbody)> touching = new HashSet<(Rigidbody, Rigidbody)>();

    public static void Step()
    {
        Component[] started = fresh.ToArray();
        fresh.Clear();
        Call(started, "Awake");
        Call(started, "Start");
        Component[] live = GameObject.all.Where(o => o.activeSelf).SelectMany(o => o.components).ToArray();
        Call(live, "FixedUpdate");
        Rigidbody[] bodies = live.OfType<Rigidbody>().ToArray();
        foreach (Rigidbody body in bodies)
        {
            body.Move();
        }
        // two bodies closer than 2 units touch; each hears of it once, when the touch begins
        for (int i = 0; i < bodies.Length; i++)
        {
            for (int j = i + 1; j < bodies.Length; j++)
            {
                var pair = (bodies[i], bodies[j]);
                if ((bodies[i].transform.position - bodies[j].transform.position).magnitude >= 2f)
                {
                    touching.Remove(pair);
                }
                else if (touching.Add(pair))
                {
                    Call(bodies[i].gameObject.components, "OnCollisionEnter", new Collision { gameObject = bodies[j].gameObject });
                    Call(bodies[j].gameObject.components, "OnCollisionEnter", new Collision { gameObject = bodies[i].gameObject });
                }
            }
        }
        Call(live, "Update");
        NetworkManager.Step();
    }

    // a fresh start: no network, no objects, no input
    public static void Reset()
    {
        NetworkManager.Shutdown();
        GameObject.all.Clear();
        fresh.Clear();
        touching.Clear();
        CrossPlatformInputManager.axes.Clear();
        SystemInfo.deviceType = DeviceType.Desktop;
    }

    // the scripts' methods are private: the engine calls them by name
    static void Call(IEnumerable<Component> components, string method, params object[] arguments)
    {
        foreach (Component component in components.ToArray())
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }
}
