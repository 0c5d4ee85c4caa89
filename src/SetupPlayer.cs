/*
 * Per-player network state: the connected-player count, the car colours and who holds the bomb,
 * all synced from server to clients. At Start the local player becomes the camera target, picks a
 * random colour, stores it on the server as its original and broadcasts it, and the host's own
 * player starts with the bomb. Each Call method runs its command directly on a host or sends a
 * message to the server. The static constructor registers the handlers for those messages by id.
 * OnSerialize and OnDeserialize move the synced fields with a dirty-bit mask.
 */
using UnityEngine;
using UnityEngine.Networking;

public class SetupPlayer : NetworkBehaviour
{
    Color TempColor;

    /// <summary>
    /// The synced fields map to dirty bits 1, 2, 4 and 8 in this order, and that order is used by
    /// the Network properties and by serialization.
    /// </summary>
    [SyncVar] public int playersConnected;
    [SyncVar] Color CarColor;
    [SyncVar] Color OriginalColor;
    [SyncVar] public bool HasBomb;
    CarControlls Car;
    SetupPlayer Player;

    private void Update()
    {
        if (isServer)
        {
            // I want to know the server’s player’s connections.
            NetworkplayersConnected = NetworkServer.connections.Count;
        }
    }
    // Start is called before the first frame update
    void Start()
    {
        Player = GetComponent<SetupPlayer>();
        Car = GetComponent<CarControlls>();
        if (isLocalPlayer)
        {
            CameraControll.SetTarget(gameObject);

            TempColor = Random.ColorHSV();
            CallCmdSetOriginalColor(TempColor);
            CallCmdColorChange(TempColor);
            Car.SetColor(TempColor);
        }
        else
        {
            // A remote car starts with the colour already synced; later changes arrive through
            // RpcUpdateColors.
            Car.SetColor(CarColor);
        }
        // Only a player that is both server and local, the host's own car, starts holding the
        // bomb.
        if(isServer && isLocalPlayer)
        {
            CallCmdStartWithBomb();
        }

    }

    /// <summary>
    /// Server side: does nothing for a null or non-player object, for this same player, or for a
    /// car without the bomb. Otherwise it paints this car red, restores the other car's original
    /// colour and moves the bomb flag from that car to this one.
    /// </summary>
    [Command]
    public void CmdTakeBomb(GameObject OtherCar)
    {
        if (OtherCar == null)
        {
            return;
        }
        SetupPlayer OtherPlayer = OtherCar.GetComponent<SetupPlayer>();
        if (OtherPlayer == null || OtherPlayer == this || !OtherPlayer.HasBomb)
        {
            return;
        }
        CallCmdColorChange(Color.red);
        OtherPlayer.CallCmdColorChange(OtherPlayer.OriginalColor);

        OtherPlayer.NetworkHasBomb = false;
        Player.NetworkHasBomb = true;
    }

    /// <summary>
    /// Runs on each client: it stores the colour in the synced field and repaints the car, skipping
    /// the repaint if Start has not yet found the car.
    /// </summary>
    [ClientRpc]
    void RpcUpdateColors(Color InColor)
    {
        NetworkCarColor = InColor;
        if (Car != null)
        {
            Car.SetColor(InColor);

        }
    }

    /// <summary>
    /// Marks this player as the holder and paints it red for everyone.
    /// </summary>
    [Command]
    void CmdStartWithBomb()
    {
        CallCmdColorChange(Color.red);
        NetworkHasBomb = true;
    }

    /// <summary>
    /// The server relays the colour to every client, since clients cannot paint remote cars
    /// themselves.
    /// </summary>
    [Command]
    void CmdColorChange(Color InColor)
    {
        CallRpcUpdateColors(InColor);
    }
    /// <summary>
    /// The original colour is kept so that CmdTakeBomb can restore it when the bomb leaves this
    /// car.
    /// </summary>
    [Command]
    void CmdSetOriginalColor(Color InColor)
    {
        NetworkOriginalColor = InColor;
    }

    ///////////////NETWORK STUFF////////////////
    //////////////////////////////////////////
#region NetWorkS
    void UNetVersion()
    {
    }
    /// <summary>
    /// The setters go through SetSyncVar with the field's bit so the next OnSerialize includes the
    /// new value.
    /// </summary>
    public int NetworkplayersConnected
    {
        get
        {
            return playersConnected;
        }
        set
        {
            SetSyncVar(value, ref playersConnected, 1u);
        }
    }
    public Color NetworkCarColor
    {
        get
        {
            return CarColor;
        }
        set
        {
            SetSyncVar(value, ref CarColor, 2u);
        }
    }
    public Color NetworkOriginalColor
    {
        get
        {
            return OriginalColor;
        }
        set
        {
            SetSyncVar(value, ref OriginalColor, 4u);
        }
    }
    public bool NetworkHasBomb
    {
        get
        {
            return HasBomb;
        }
        set
        {
            SetSyncVar(value, ref HasBomb, 8u);
        }
    }
    /// <summary>
    /// These are the server entry points for incoming commands: they refuse when no server is
    /// active, then read the arguments in the order the matching Call method wrote them.
    /// </summary>
    protected static void InvokeCmdCmdTakeBomb(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdTakeBomb called on client.");
            return;
        }
        ((SetupPlayer)obj).CmdTakeBomb(reader.ReadGameObject());
    }
    protected static void InvokeCmdCmdStartWithBomb(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdStartWithBomb called on client.");
            return;
        }
        ((SetupPlayer)obj).CmdStartWithBomb();
    }
    protected static void InvokeCmdCmdColorChange(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdColorChange called on client.");
        }
        else
        {
            ((SetupPlayer)obj).CmdColorChange(reader.ReadColor());
        }
    }
    protected static void InvokeCmdCmdSetOriginalColor(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetOriginalColor called on client.");
        }
        else
        {
            ((SetupPlayer)obj).CmdSetOriginalColor(reader.ReadColor());
        }
    }
    /// <summary>
    /// The id ties CallCmdTakeBomb to its registered handler, so the sender and the receiver must
    /// use the same value.
    /// </summary>
    static int kCmdCmdTakeBomb = 491242695;

    /// <summary>
    /// On a host the command runs at once. On a client a message is built with two header shorts,
    /// the packed command id, this object's netId and then the argument, and sent on channel 0.
    /// </summary>
    public void CallCmdTakeBomb(GameObject OtherCar)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdTakeBomb called on server.");
        }
        else if (isServer)
        {
            CmdTakeBomb(OtherCar);
        }
        else
        {
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdTakeBomb);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(OtherCar);
            SendCommandInternal(networkWriter, 0, "CmdTakeBomb");
        }
    }
    public void CallCmdStartWithBomb()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdStartWithBomb called on server.");
        }
        else if (isServer)
        {
            CmdStartWithBomb();
        }
        else
        {
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdStartWithBomb);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            SendCommandInternal(networkWriter, 0, "CmdStartWithBomb");
        }
    }

    /// <summary>
    /// Same pattern as CallCmdTakeBomb, with early returns in place of else branches.
    /// </summary>
    public void CallCmdColorChange(Color InColor)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdColorChange called on server.");
            return;
        }
        if (isServer)
        {
            CmdColorChange(InColor);
            return;
        }
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdColorChange);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(InColor);
        SendCommandInternal(networkWriter, 0, "CmdColorChange");
    }
    public void CallCmdSetOriginalColor(Color InColor)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSetOriginalColor called on server.");
            return;
        }
        if (isServer)
        {
            CmdSetOriginalColor(InColor);
            return;
        }
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSetOriginalColor);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(InColor);
        SendCommandInternal(networkWriter, 0, "CmdSetOriginalColor");
    }
    static int kCmdCmdStartWithBomb = -1539824436;
    static int kCmdCmdColorChange = 511791925;
    static int kCmdCmdSetOriginalColor = 908194254;
    static int kRpcRpcUpdateColors = -1343076243;
    /// <summary>
    /// Runs once for the type and registers each command and the RPC handler under its id.
    /// </summary>
    static SetupPlayer()
    {
        RegisterCommandDelegate(typeof(SetupPlayer), kCmdCmdTakeBomb, InvokeCmdCmdTakeBomb);
        RegisterCommandDelegate(typeof(SetupPlayer), kCmdCmdStartWithBomb, InvokeCmdCmdStartWithBomb);
        RegisterCommandDelegate(typeof(SetupPlayer), kCmdCmdColorChange, InvokeCmdCmdColorChange);
        RegisterCommandDelegate(typeof(SetupPlayer), kCmdCmdSetOriginalColor, InvokeCmdCmdSetOriginalColor);
        RegisterRpcDelegate(typeof(SetupPlayer), kRpcRpcUpdateColors, InvokeRpcRpcUpdateColors);
        NetworkCRC.RegisterBehaviour("SetupPlayer", 0);
    }

    protected static void InvokeRpcRpcUpdateColors(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateColors called on server.");
            return;
        }
        ((SetupPlayer)obj).RpcUpdateColors(reader.ReadColor());
    }
    /// <summary>
    /// Server only: the message uses header value 2 in place of 5 and carries the colour to all
    /// clients.
    /// </summary>
    public void CallRpcUpdateColors(Color InColor)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("RPC Function RpcUpdateColors called on client.");
            return;
        }
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)2);
        networkWriter.WritePackedUInt32((uint)kRpcRpcUpdateColors);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(InColor);
        SendRPCInternal(networkWriter, 0, "RpcUpdateColors");
    }
    /// <summary>
    /// A full write sends all four fields with no mask. Otherwise the mask is written once, before
    /// the first changed field, followed by only the changed fields in bit order. For a mask of
    /// 0b1010, that is the mask, CarColor, then HasBomb. With nothing dirty, only the mask is
    /// written and false is returned.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {

        if (forceAll)
        {
            writer.WritePackedUInt32((uint)playersConnected);
            writer.Write(CarColor);
            writer.Write(OriginalColor);
            writer.Write(HasBomb);
            return true;
        }
        bool result = false;
        if ((syncVarDirtyBits & 1u) != 0u)
        {
            if (!result)
            {
                writer.WritePackedUInt32(syncVarDirtyBits);
                result = true;
            }
            writer.WritePackedUInt32((uint)playersConnected);
        }
        if ((syncVarDirtyBits & 2u) != 0u)
        {
            if (!result)
            {
                writer.WritePackedUInt32(syncVarDirtyBits);
                result = true;
            }
            writer.Write(CarColor);
        }
        if ((syncVarDirtyBits & 4u) != 0u)
        {
            if (!result)
            {
                writer.WritePackedUInt32(syncVarDirtyBits);
                result = true;
            }
            writer.Write(OriginalColor);
        }
        if ((syncVarDirtyBits & 8u) != 0u)
        {
            if (!result)
            {
                writer.WritePackedUInt32(syncVarDirtyBits);
                result = true;
            }
            writer.Write(HasBomb);
        }
        if (!result)
        {
            writer.WritePackedUInt32(syncVarDirtyBits);
        }
        return result;
    }

    /// <summary>
    /// Reads the fields in exactly the order and conditions OnSerialize writes them; any mismatch
    /// would misalign every value read after it.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            playersConnected = (int)reader.ReadPackedUInt32();
            CarColor = reader.ReadColor();
            OriginalColor = reader.ReadColor();
            HasBomb = reader.ReadBoolean();
            return;
        }
        uint dirtyBits = reader.ReadPackedUInt32();
        if ((dirtyBits & 1) != 0)
        {
            playersConnected = (int)reader.ReadPackedUInt32();
        }
        if ((dirtyBits & 2) != 0)
        {
            CarColor = reader.ReadColor();
        }
        if ((dirtyBits & 4) != 0)
        {
            OriginalColor = reader.ReadColor();
        }
        if ((dirtyBits & 8) != 0)
        {
            HasBomb = reader.ReadBoolean();
        }
    }

    public override void PreStartClient()
    {
    }
#endregion
}
