// Stand-in for Unity's UNET networking (UnityEngine.Networking), not UNET itself: the members that SetupPlayer calls,
// and a host or a client that carries its commands, RPCs, spawns and state updates as bytes over TCP.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking;

public class SyncVarAttribute : Attribute { }

public class CommandAttribute : Attribute { }

public class ClientRpcAttribute : Attribute { }

public struct NetworkInstanceId
{
    public uint Value;
    public override string ToString() => Value.ToString();
}

public class NetworkIdentity : Component
{
    /// <summary>
    /// A public field here, set by NetworkManager.Create. In UNET, netId is a read-only property of
    /// NetworkIdentity.
    /// </summary>
    public NetworkInstanceId netId;
}

public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);

public class NetworkBehaviour : MonoBehaviour
{
    static readonly Dictionary<int, CmdDelegate> invokers = new Dictionary<int, CmdDelegate>();

    public uint syncVarDirtyBits { get; internal set; }
    public bool isServer => NetworkServer.active;
    public bool isLocalPlayer { get; internal set; }

    protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit)
    {
        if (!EqualityComparer<T>.Default.Equals(value, fieldValue))
        {
            fieldValue = value;
            syncVarDirtyBits |= dirtyBit;
        }
    }
    protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => invokers[cmdHash] = func;
    protected static void RegisterRpcDelegate(Type invokeClass, int rpcHash, CmdDelegate func) => invokers[rpcHash] = func;
    internal static void Invoke(int hash, NetworkBehaviour obj, NetworkReader reader) => invokers[hash](obj, reader);
    /// <summary>
    /// channelId and cmdName are ignored here, and every command goes as it is to the host over
    /// TCP, whereas UNET sends on the given channel.
    /// </summary>
    protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName) =>
        NetworkManager.Send(NetworkManager.host, writer.ToArray());
    // runs on the host's own objects and goes to every remote client
    protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName)
    {
        byte[] message = writer.ToArray();
        NetworkManager.Dispatch(message);
        NetworkManager.SendToClients(message);
    }
    public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
    public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    public virtual void PreStartClient() { }
}

public class NetworkWriter : BinaryWriter
{
    public NetworkWriter() : base(new MemoryStream()) { }
    /// <summary>
    /// Uses .NET's 7-bit encoding, not UNET's own packing of unsigned integers, so the bytes differ
    /// from UNET's, though both sides here agree.
    /// </summary>
    public void WritePackedUInt32(uint value) => Write7BitEncodedInt((int)value);
    public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
    public void Write(GameObject value) => Write(value ? value.GetComponent<NetworkIdentity>().netId : default);
    public void Write(Color value)
    {
        Write(value.r);
        Write(value.g);
        Write(value.b);
        Write(value.a);
    }
    // the message, with its size filled in
    public byte[] ToArray()
    {
        byte[] message = ((MemoryStream)BaseStream).ToArray();
        // UNET's ToArray returns the bytes as written, while this one overwrites the first two
        // bytes with the length after the 4-byte header, as UNET's FinishMessage does. It fills
        // the placeholder short that Header writes.
        BinaryPrimitives.WriteInt16LittleEndian(message, (short)(message.Length - 4));
        return message;
    }
}

public class NetworkReader : BinaryReader
{
    public NetworkReader(byte[] bytes) : base(new MemoryStream(bytes)) { }
    public uint ReadPackedUInt32() => (uint)Read7BitEncodedInt();
    public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId { Value = ReadPackedUInt32() };
    // null where this side holds no object of that netId
    public GameObject ReadGameObject() => NetworkManager.objects.GetValueOrDefault(ReadNetworkId().Value);
    public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

public static class NetworkServer
{
    public static bool active { get; internal set; }
    // null for the host's own client, which shares the server's objects
    public static readonly List<TcpClient> connections = new List<TcpClient>();
}

public static class NetworkClient
{
    public static bool active { get; internal set; }
}

// the stand-in checks no scripts' CRC between the two sides
public static class NetworkCRC
{
    public static void RegisterBehaviour(string name, int channel) { }
}

// What Unity's NetworkManager and transport do: start a host or a client, spawn a car for each connection
// and carry the messages, each [short size][short type][body].
public static class NetworkManager
{
    const short Rpc = 2, Spawn = 3, Command = 5, UpdateVars = 8;
    public static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
    static Func<uint, GameObject> playerPrefab;
    static TcpListener listener;
    internal static TcpClient host;

    // returns the port listened on, a free one for port 0
    public static int StartHost(int port, Func<uint, GameObject> car)
    {
        playerPrefab = car;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        NetworkServer.active = NetworkClient.active = true;
        AddPlayer(null);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static void StartClient(string address, int port, Func<uint, GameObject> car)
    {
        playerPrefab = car;
        host = new TcpClient(address, port);
        NetworkClient.active = true;
    }

    public static void Shutdown()
    {
        listener?.Stop();
        listener = null;
        foreach (TcpClient connection in NetworkServer.connections.Append(host))
        {
            connection?.Close();
        }
        NetworkServer.connections.Clear();
        host = null;
        objects.Clear();
        NetworkServer.active = NetworkClient.active = false;
    }

    // the newcomer gets every object, its own car marked as its local player; the others get its car
    static void AddPlayer(TcpClient connection)
    {
        NetworkServer.connections.Add(connection);
        GameObject car = Create((uint)objects.Count + 1, connection == null);
        foreach (GameObject other in objects.Values)
        {
            Send(connection, SpawnMessage(other, other == car));
        }
        foreach (TcpClient other in NetworkServer.connections.Where(c => c != connection).ToArray())
        {
            Send(other, SpawnMessage(car, false));
        }
    }

    static GameObject Create(uint netId, bool localPlayer)
    {
        GameObject car = playerPrefab(netId);
        car.GetComponent<NetworkIdentity>().netId = new NetworkInstanceId { Value = netId };
        car.GetComponent<NetworkBehaviour>().isLocalPlayer = localPlayer;
        return objects[netId] = car;
    }

    static NetworkWriter Header(short type, GameObject car)
    {
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write(type);
        writer.Write(car);
        return writer;
    }

    static byte[] SpawnMessage(GameObject car, bool owner)
    {
        NetworkWriter writer = Header(Spawn, car);
        writer.Write(owner);
        car.GetComponent<NetworkBehaviour>().OnSerialize(writer, true);
        return writer.ToArray();
    }

    internal static void Send(TcpClient connection, byte[] message)
    {
        try
        {
            connection?.GetStream().Write(message);
        }
        catch (IOException)
        {
            NetworkServer.connections.Remove(connection);
        }
    }

    internal static void SendToClients(byte[] message)
    {
        foreach (TcpClient connection in NetworkServer.connections.ToArray())
        {
            Send(connection, message);
        }
    }

    // one network step: the server accepts, reads commands and sends what changed; the client reads
    internal static void Step()
    {
        if (listener != null)
        {
            while (listener.Pending())
            {
                AddPlayer(listener.AcceptTcpClient());
            }
            foreach (TcpClient connection in NetworkServer.connections.Where(c => c != null).ToArray())
            {
                Receive(connection);
            }
            foreach (GameObject car in objects.Values)
            {
                NetworkBehaviour behaviour = car.GetComponent<NetworkBehaviour>();
                if (behaviour.syncVarDirtyBits != 0)
                {
                    NetworkWriter writer = Header(UpdateVars, car);
                    behaviour.OnSerialize(writer, false);
                    behaviour.syncVarDirtyBits = 0;
                    SendToClients(writer.ToArray());
                }
            }
        }
        if (host != null)
        {
            Receive(host);
        }
    }

    static void Receive(TcpClient connection)
    {
        Socket socket = connection.Client;
        if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
        {
            NetworkServer.connections.Remove(connection);
            return;
        }
        NetworkStream stream = connection.GetStream();
        while (stream.DataAvailable)
        {
            byte[] message = new byte[4];
            stream.ReadExactly(message);
            Array.Resize(ref message, 4 + BitConverter.ToInt16(message));
            stream.ReadExactly(message, 4, message.Length - 4);
            Dispatch(message);
        }
    }

    // commands and RPCs go to the functions registered for their hash
    public static void Dispatch(byte[] message)
    {
        NetworkReader reader = new NetworkReader(message);
        reader.ReadInt16();
        short type = reader.ReadInt16();
        bool call = type == Command || type == Rpc;
        int hash = call ? (int)reader.ReadPackedUInt32() : 0;
        uint netId = reader.ReadNetworkId().Value;
        NetworkBehaviour behaviour = (type == Spawn ? Create(netId, reader.ReadBoolean()) : objects[netId]).GetComponent<NetworkBehaviour>();
        if (call)
        {
            NetworkBehaviour.Invoke(hash, behaviour, reader);
            return;
        }
        if (type == Spawn)
        {
            behaviour.PreStartClient();
        }
        behaviour.OnDeserialize(reader, type == Spawn);
    }
}
