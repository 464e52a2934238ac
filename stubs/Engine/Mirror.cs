// Stand-in for the Mirror networking library: one dedicated server and its clients over TCP, a line of JSON a message.
// The weaver (stubs/Weaver) makes [Command] and [ClientRpc] methods call NetworkBehaviour.CallRemote first.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace Mirror;

public class SyncVarAttribute : Attribute
{
    public string hook;
}

public class CommandAttribute : Attribute { }

public class ClientRpcAttribute : Attribute { }

public class NetworkIdentity : MonoBehaviour
{
    /// <summary>
    /// One table of spawned objects serves both sides, whereas Mirror keeps NetworkServer.spawned
    /// and NetworkClient.spawned apart.
    /// </summary>
    public static readonly Dictionary<uint, NetworkIdentity> spawned = new();
    internal static uint lastId;
    public uint netId;
    public string assetId;
    public bool isLocalPlayer;
    internal Connection owner;
}

public class NetworkBehaviour : MonoBehaviour
{
    internal readonly Dictionary<string, object> synced = new();

    public bool isServer => NetworkServer.active;
    public bool isLocalPlayer => netIdentity.isLocalPlayer;
    public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

    // The woven prologue of each [Command] and [ClientRpc]: true when the call went over the network instead,
    // a command from a client to the server, an rpc from the server to every client
    public static bool CallRemote(NetworkBehaviour behaviour, bool rpc, string method, object[] args)
    {
        if (rpc != NetworkServer.active) return false;
        Message message = new Message { kind = rpc ? "rpc" : "cmd", id = behaviour.netIdentity.netId, comp = behaviour.gameObject.components.IndexOf(behaviour), name = method, args = args };
        if (rpc) NetworkServer.SendToAll(message);
        else NetworkClient.connection?.Send(message);
        return true;
    }
}

public static class NetworkClient
{
    public static Connection connection;
}

public static class NetworkServer
{
    public static bool active;
    internal static readonly List<Connection> connections = new();

    public static void Spawn(GameObject obj, Connection owner = null)
    {
        NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
        identity.owner = owner;
        NetworkIdentity.spawned[identity.netId = ++NetworkIdentity.lastId] = identity;
        foreach (Connection connection in connections) SendSpawn(identity, connection);
    }

    public static void Destroy(GameObject obj)
    {
        NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
        NetworkIdentity.spawned.Remove(identity.netId);
        SendToAll(new Message { kind = "destroy", id = identity.netId });
        UnityEngine.Object.Destroy(obj);
    }

    internal static void SendToAll(Message message) => connections.ForEach(c => c.Send(message));

    internal static void SendSpawn(NetworkIdentity identity, Connection connection)
    {
        if (identity.assetId != null)
        {
            connection.Send(new Message { kind = "spawn", id = identity.netId, name = identity.assetId, args = new object[] { identity.transform.position, identity.owner == connection } });
        }
        foreach (Message message in SyncVars(identity, false)) connection.Send(message);
    }

    // The [SyncVar] fields of an object, or only those changed since they were last sent
    internal static IEnumerable<Message> SyncVars(NetworkIdentity identity, bool changedOnly)
    {
        List<Component> components = identity.gameObject.components;
        for (int i = 0; i < components.Count; i++)
        {
            if (components[i] is not NetworkBehaviour behaviour) continue;
            foreach (FieldInfo field in behaviour.GetType().GetFields().Where(f => f.IsDefined(typeof(SyncVarAttribute))))
            {
                object value = field.GetValue(behaviour);
                // Changes are found by comparing each field with Equals against the value last
                // sent, on every server frame, whereas Mirror marks a SyncVar dirty in its woven
                // setter and sends it at the behaviour's sync interval.
                if (changedOnly && behaviour.synced.TryGetValue(field.Name, out object sent) && Equals(sent, value)) continue;
                behaviour.synced[field.Name] = value;
                yield return new Message { kind = "sync", id = identity.netId, comp = i, name = field.Name, args = new[] { value } };
            }
        }
    }
}

// One message: what it is, the object's netId, the component's index, the method or field, the arguments
public class Message
{
    public string kind;
    public uint id;
    public int comp;
    public string name;
    public object[] args;
}

public class Connection
{
    // What each connection's thread has read, handed on by the NetworkManager each frame
    internal static readonly ConcurrentQueue<(Connection, Message)> inbox = new();
    internal static readonly JsonSerializerOptions json = new() { IncludeFields = true, IgnoreReadOnlyProperties = true, Converters = { new IdentityConverter() } };
    readonly StreamWriter writer;

    public Connection(TcpClient tcp)
    {
        tcp.NoDelay = true;
        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        StreamReader reader = new StreamReader(tcp.GetStream());
        inbox.Enqueue((this, new Message { kind = "connect" }));
        new Thread(() =>
        {
            try
            {
                for (string line; (line = reader.ReadLine()) != null;) inbox.Enqueue((this, JsonSerializer.Deserialize<Message>(line, json)));
            }
            catch (IOException)
            {
            }
            inbox.Enqueue((this, new Message { kind = "disconnect" }));
        }) { IsBackground = true }.Start();
    }

    public void Send(Message message)
    {
        try
        {
            writer.WriteLine(JsonSerializer.Serialize(message, json));
        }
        catch (IOException)
        {
        }
    }

    class IdentityConverter : JsonConverter<NetworkIdentity>
    {
        public override NetworkIdentity Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => NetworkIdentity.spawned.GetValueOrDefault(reader.GetUInt32());
        public override void Write(Utf8JsonWriter writer, NetworkIdentity value, JsonSerializerOptions options) => writer.WriteNumberValue(value.netId);
    }
}

// What the scene's NetworkManager does: starts the server or the client, makes a player for each client
// that joins, and hands on the messages each frame
public class NetworkManager : MonoBehaviour
{
    public GameObject playerPrefab;
    public List<GameObject> spawnPrefabs = new();
    public void StartServer(int port)
    {
        RegisterSceneObjects();
        NetworkServer.active = true;
        NetworkServer.connections.Clear();
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Debug.Log("Server listening on port " + port);
        new Thread(() =>
        {
            while (true) new Connection(listener.AcceptTcpClient());
        }) { IsBackground = true }.Start();
    }

    public void StartClient(string host, int port)
    {
        RegisterSceneObjects();
        NetworkClient.connection = new Connection(new TcpClient(host, port));
    }

    // Scene objects get the same ids in every process, as each builds the same scene
    static void RegisterSceneObjects()
    {
        NetworkIdentity.spawned.Clear();
        foreach (NetworkIdentity identity in FindObjectsOfType<NetworkIdentity>())
        {
            NetworkIdentity.spawned[identity.netId = ++NetworkIdentity.lastId] = identity;
        }
    }

    void Update()
    {
        while (Connection.inbox.TryDequeue(out (Connection connection, Message message) item)) Handle(item.connection, item.message);
        if (!NetworkServer.active) return;
        foreach (NetworkIdentity identity in NetworkIdentity.spawned.Values.ToArray())
        {
            foreach (Message message in NetworkServer.SyncVars(identity, true)) NetworkServer.SendToAll(message);
        }
    }

    void Handle(Connection connection, Message message)
    {
        NetworkIdentity.spawned.TryGetValue(message.id, out NetworkIdentity identity);
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        switch (message.kind)
        {
            case "connect" when NetworkServer.active:
                foreach (NetworkIdentity existing in NetworkIdentity.spawned.Values) NetworkServer.SendSpawn(existing, connection);
                NetworkServer.connections.Add(connection);
                // The player is made as soon as the client connects, whereas Mirror waits for the
                // client to become ready and ask for one.
                NetworkServer.Spawn(Instantiate(playerPrefab, Vector3.zero, Quaternion.identity), connection);
                break;
            case "disconnect" when NetworkServer.active:
                NetworkServer.connections.Remove(connection);
                foreach (NetworkIdentity owned in NetworkIdentity.spawned.Values.Where(i => i.owner == connection).ToArray())
                {
                    NetworkServer.Destroy(owned.gameObject);
                }
                break;
            case "disconnect":
                Debug.Log("Disconnected from the server");
                // Losing the server ends the whole process here, whereas Mirror's NetworkManager
                // only stops the client.
                Application.Quit();
                break;
            case "spawn":
                // Only spawnPrefabs are searched, and First throws when none matches, so a player
                // prefab must be listed there too, unlike Mirror, which registers playerPrefab on
                // the client by itself.
                GameObject prefab = spawnPrefabs.First(p => p.GetComponent<NetworkIdentity>().assetId == message.name);
                identity = Instantiate(prefab, (Vector3)Arg(message.args[0], typeof(Vector3)), Quaternion.identity).GetComponent<NetworkIdentity>();
                identity.isLocalPlayer = (bool)Arg(message.args[1], typeof(bool));
                NetworkIdentity.spawned[identity.netId = message.id] = identity;
                break;
            case "destroy" when identity != null:
                NetworkIdentity.spawned.Remove(message.id);
                Destroy(identity.gameObject);
                break;
            case "sync" when identity != null:
                Component behaviour = identity.gameObject.components[message.comp];
                FieldInfo field = behaviour.GetType().GetField(message.name);
                object old = field.GetValue(behaviour);
                object value = Arg(message.args[0], field.FieldType);
                field.SetValue(behaviour, value);
                string hook = field.GetCustomAttribute<SyncVarAttribute>().hook;
                if (hook != null) behaviour.GetType().GetMethod(hook, any).Invoke(behaviour, new[] { old, value });
                break;
            // A command runs whichever connection sent it, whereas Mirror by default refuses a
            // command from a client without authority over the object.
            case "cmd" or "rpc" when identity != null:
                Component target = identity.gameObject.components[message.comp];
                MethodInfo method = target.GetType().GetMethod(message.name, any);
                method.Invoke(target, method.GetParameters().Select((p, i) => Arg(message.args[i], p.ParameterType)).ToArray());
                break;
        }
    }

    static object Arg(object arg, Type type) => arg == null ? null : ((JsonElement)arg).Deserialize(type, Connection.json);
}
