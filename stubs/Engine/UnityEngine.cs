// Stand-in for the Unity engine: the scene's objects and components, the player loop, vectors, time, input from
// the console's arrow keys, a 2D overlap test and sounds that print. There is no renderer: texts print instead.
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject clone = new GameObject(original.name + "(Clone)");
        clone.transform.position = position;
        foreach (Component component in original.components.Where(c => c is not Transform))
        {
            // Fresh components: their own lists and buffers, with the prefab's values and references
            Component copy = (Component)Activator.CreateInstance(component.GetType());
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A reference to another part of the prefab is copied as it is and still
                    // points into the prefab, whereas Unity points it at the matching part of the
                    // clone; list and array fields keep what the constructor gives them, while
                    // Unity copies serialized ones.
                    if (field.FieldType.IsValueType || field.FieldType == typeof(string) || typeof(Object).IsAssignableFrom(field.FieldType))
                    {
                        field.SetValue(copy, field.GetValue(component));
                    }
                }
            }
            copy.gameObject = clone;
            clone.components.Add(copy);
        }
        foreach (Component component in clone.components.ToArray()) PlayerLoop.Send(component, "Awake");
        return clone;
    }

    public static void Destroy(GameObject obj)
    {
        // Removal and OnDestroy happen at once, whereas Unity destroys the object after the
        // current frame's updates.
        if (!GameObject.scene.Remove(obj)) return;
        obj.destroyed = true;
        foreach (Component component in obj.components) PlayerLoop.Send(component, "OnDestroy");
    }

    public static T[] FindObjectsOfType<T>() => GameObject.scene.Where(o => o.activeSelf).SelectMany(o => o.components.OfType<T>()).ToArray();
    public static T FindObjectOfType<T>() => FindObjectsOfType<T>().FirstOrDefault();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> scene = new();
    internal readonly List<Component> components = new();
    internal bool destroyed;
    readonly bool isPrefab;
    public bool activeSelf = true;
    public Transform transform;

    public GameObject(string name) : this(name, false) { }

    // A prefab is not part of the running scene: it is only instantiated
    public GameObject(string name, bool isPrefab)
    {
        this.name = name;
        this.isPrefab = isPrefab;
        if (!isPrefab) scene.Add(this);
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        if (!isPrefab) PlayerLoop.Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
    /// </summary>
    public void SetActive(bool value) { activeSelf = value; }
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    public Vector3 position;
}

public class MonoBehaviour : Component
{
    internal bool started;

    public void StartCoroutine(IEnumerator routine) { PlayerLoop.StartCoroutine(this, routine); }
}

// The frame loop: Start once, FixedUpdate, Update, then the coroutines; Step runs one frame without waiting
public static class PlayerLoop
{
    class Routine
    {
        public MonoBehaviour owner;
        public IEnumerator body;
        public float until;
    }

    static readonly List<Routine> routines = new();

    public static void Run()
    {
        Stopwatch clock = Stopwatch.StartNew();
        double next = 0;
        while (Application.isPlaying)
        {
            Step();
            next += 1000.0 / Application.targetFrameRate;
            Thread.Sleep(Math.Max(0, (int)(next - clock.ElapsedMilliseconds)));
        }
    }

    public static void Step()
    {
        Input.NextFrame();
        MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>();
        foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        // FixedUpdate runs exactly once a frame, whereas Unity runs it on its own fixed step, zero
        // or more times a frame.
        foreach (string message in new[] { "FixedUpdate", "Update" })
        {
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.gameObject.destroyed)) Send(behaviour, message);
        }
        foreach (Routine routine in routines.ToArray())
        {
            bool ready = routine.body.Current switch
            {
                WaitForSeconds => Time.time >= routine.until,
                WWW www => www.isDone,
                _ => true
            };
            if (routine.owner.gameObject.destroyed || (ready && !Advance(routine)))
            {
                routines.Remove(routine);
            }
        }
        // Game time advances by 1 / targetFrameRate each step, whatever real time has passed (60
        // steps to a second at the default), whereas Unity measures elapsed time.
        Time.time += Time.deltaTime;
    }

    internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
    {
        Routine routine = new Routine { owner = owner, body = body };
        if (Advance(routine)) routines.Add(routine);
    }

    static bool Advance(Routine routine)
    {
        try
        {
            if (!routine.body.MoveNext()) return false;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return false;
        }
        routine.until = Time.time + ((routine.body.Current as WaitForSeconds)?.seconds ?? 0);
        return true;
    }

    internal static void Send(Component component, string message)
    {
        try
        {
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine(e.InnerException);
        }
    }
}

public class WaitForSeconds
{
    public float seconds;

    public WaitForSeconds(float seconds) { this.seconds = seconds; }
}

public static class Application
{
    /// <summary>
    /// Unity's default is -1, the platform's own rate; here it is 60, which also sets deltaTime.
    /// </summary>
    public static int targetFrameRate = 60;
    public static bool isPlaying = true;

    public static void Quit() { isPlaying = false; }
}

public static class Time
{
    public static float time;
    public static float deltaTime => 1f / Application.targetFrameRate;
}

public static class Debug
{
    public static void Log(object message, Object context = null) { Console.WriteLine(message); }
}

// The console's own key numbers
public enum KeyCode { None, LeftArrow = ConsoleKey.LeftArrow, UpArrow, RightArrow, DownArrow }

public static class Input
{
    static readonly ConcurrentQueue<KeyCode> pressed = new();
    static Thread reader;
    static KeyCode down;

    public static bool GetKeyDown(KeyCode key)
    {
        if (reader == null)
        {
            reader = new Thread(ReadKeys) { IsBackground = true };
            reader.Start();
        }
        // At most one key is down in a frame, the oldest one queued, and keys are read only from
        // the first call on, whereas Unity reports every key pressed that frame.
        return down == key;
    }

    internal static void NextFrame()
    {
        down = pressed.TryDequeue(out KeyCode key) ? key : KeyCode.None;
    }

    static void ReadKeys()
    {
        if (Console.IsInputRedirected)
        {
            // Piped input: the terminal's arrow sequences ESC [ A, B, C, D
            for (int c; (c = Console.In.Read()) >= 0;)
            {
                if (c >= 'A' && c <= 'D') pressed.Enqueue(new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.LeftArrow }[c - 'A']);
            }
            return;
        }
        while (true)
        {
            pressed.Enqueue((KeyCode)Console.ReadKey(true).Key);
        }
    }
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 right => new Vector2(1, 0);
    public static Vector2 up => new Vector2(0, 1);

    public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public override bool Equals(object other) => other is Vector2 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public struct Vector3
{
    public float x;
    public float y;

    public Vector3(float x, float y) { this.x = x; this.y = y; }

    public static Vector3 zero => new Vector3(0, 0);

    public Vector3 normalized
    {
        get
        {
            float length = Vector2.Distance(this, default);
            return length == 0 ? this : new Vector3(x / length, y / length);
        }
    }

    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object other) => other is Vector3 v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public struct Quaternion
{
    public static Quaternion identity => new Quaternion();
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
}

public static class Random
{
    static readonly System.Random random = new();

    public static int Range(int min, int max) => random.Next(min, max);
    public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
}

// A collider of unit size around its object's position
public class Collider2D : Component { }

public static class Physics2D
{
    public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) => Object.FindObjectsOfType<Collider2D>().Where(c => Vector2.Distance(c.transform.position, point) < radius + 0.5f).ToArray();
}

// Editor drawing: nothing to draw here
public static class Gizmos
{
    public static void DrawWireCube(Vector3 center, Vector3 size) { }
    public static void DrawWireSphere(Vector3 center, float radius) { }
}

public class HeaderAttribute : Attribute
{
    public HeaderAttribute(string header) { }
}

// A real HTTP GET; a coroutine that yields it resumes when it is done
public class WWW
{
    static readonly HttpClient http = new();
    readonly Task<HttpResponseMessage> request;

    public WWW(string url)
    {
        request = Task.Run(() => http.GetAsync(url));
    }

    public bool isDone => request.IsCompleted;

    public string error => !request.IsCompleted ? null
        : request.IsFaulted ? request.Exception.InnerException.Message
        : request.Result.IsSuccessStatusCode ? null : (int)request.Result.StatusCode + " " + request.Result.ReasonPhrase;

    public static string EscapeURL(string s) => Uri.EscapeDataString(s);
}

public class AudioClip : Object { }

// Prints what it plays
public class AudioSource : Component
{
    public void PlayOneShot(AudioClip clip) { Debug.Log("Sound: " + clip.name); }
}
