using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// The bare connection standing in for a second player. Nothing is read from it, and a test can
    /// close it to watch the server drop that player.
    /// </summary>
    static TcpClient second;

    // a host started as the example starts it, with a second player connected if asked; its car
    static GameObject Host(bool twoPlayers = false)
    {
        Engine.Reset();
        Game.BuildScene();
        int port = NetworkManager.StartHost(0, Game.Car);
        second = twoPlayers ? new TcpClient("localhost", port) : null;
        // Three steps let the pending connection be accepted at the end of the first, which spawns
        // car 2 at x 12, and let Awake and Start run on car 2's components in the next.
        Steps(3);
        // The host's own car is netId 1, because StartHost adds it while objects is still empty.
        return NetworkManager.objects[1];
    }

    static void Steps(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Step();
        }
    }

    static SetupPlayer Player(GameObject car) => car.GetComponent<SetupPlayer>();
    static Color Colour(GameObject car) => car.GetComponent<Renderer>().material.color;

    [Fact]
    public void HostStartsWithItsCarUnderTheCameraAndNoCountdownAlone()
    {
        GameObject car = Host();
        Steps(100);
        Assert.Same(car, CameraControll.ObjectTarget);
        Assert.StartsWith("players 1 | countdown  |", Game.Screen());
        Assert.Contains($"car 1 local {Color.red} bomb True", Game.Screen());
    }

    [Fact]
    public void ClientInAnotherProcessAndHostSeeBothCarsInTheClientsColour()
    {
        Engine.Reset();
        Game.BuildScene();
        int port = NetworkManager.StartHost(0, Game.Car);
        Process client = Process.Start(new ProcessStartInfo("dotnet", $"{typeof(Game).Assembly.Location} client localhost {port}")
        { RedirectStandardInput = true, RedirectStandardOutput = true });
        // 300 frames of about 20 ms give the client process some six seconds to connect, receive
        // both cars and print screens.
        for (int i = 0; i < 300; i++)
        {
            Steps(1);
            Thread.Sleep(20);
        }
        // End of input ends the client's frame loop and its process, so ReadToEnd below returns.
        client.StandardInput.Close();
        string screen = client.StandardOutput.ReadToEnd();
        Color theirs = Colour(NetworkManager.objects[2]);
        Assert.NotEqual(Color.red, theirs);
        Assert.Contains("players 2 |", screen);
        Assert.Contains($"car 1 remote {Color.red} bomb True", screen);
        Assert.Contains($"car 2 local {theirs} bomb False", screen);
    }

    [Fact]
    public void VerticalAxisPushesOnlyTheLocalCarOnTheGroundBoostedByTheBomb()
    {
        GameObject car = Host(true);
        Rigidbody body = car.GetComponent<Rigidbody>();
        CrossPlatformInputManager.SetAxis("Vertical", 1f);
        Steps(1);
        // One frame of full throttle: the expected 0.36 is 15 (CarSpeed from Game.Car) times 1.2
        // times 0.02 s.
        Assert.Equal(15f * 1.2f * 0.02f, body.velocity.z, 4);
        Assert.Equal(0f, NetworkManager.objects[2].GetComponent<Rigidbody>().velocity.z);
        Player(car).NetworkHasBomb = false;
        Steps(1);
        body.velocity = Vector3.zero;
        CrossPlatformInputManager.SetAxis("Vertical", -1f);
        Steps(1);
        // Lifted to y 10.5 the car is off the ground, so this frame must add nothing, and the
        // velocity stays at the -0.3 from the one reversing frame.
        car.transform.position = new Vector3(0f, 10.5f, 0f);
        Steps(1);
        Assert.Equal(-15f * 0.02f, body.velocity.z, 4);
    }

    [Fact]
    public void TurningGrowsWithSpeedAndIsWeakerToTheRight()
    {
        Rigidbody body = Host().GetComponent<Rigidbody>();
        // Each case is speed, axis and the turn rate expected per second: 8 with axis 1 gives 3.2,
        // 8 with -1 gives -4, and 4 with -1 gives -2, each times one 0.02 s frame.
        foreach ((float speed, float axis, float turn) in new[] { (8f, 1f, 4f * 0.8f), (8f, -1f, -4f), (4f, -1f, -2f) })
        {
            body.velocity = new Vector3(0f, 0f, speed);
            body.angularVelocity = Vector3.zero;
            CrossPlatformInputManager.SetAxis("Horizontal", axis);
            Steps(1);
            Assert.Equal(turn * 0.02f, body.angularVelocity.y, 4);
        }
    }

    [Fact]
    public void CameraSettlesBehindAndAboveTheCarPitchedDown()
    {
        Host();
        Steps(300);
        Transform camera = GameObject.Find("Main Camera").transform;
        // The car stands at (6, 0.5, 0), so (6, 4.5, -8) is 4 above and 8 behind it, the height
        // and distanceBehind set in BuildScene. -0.259 is minus the sine of the 15° Pitch.
        Assert.Equal(0f, (camera.position - new Vector3(6f, 4.5f, -8f)).magnitude, 3);
        Assert.Equal(-0.259f, camera.forward.y, 3);
    }

    [Fact]
    public void HolderCountsDownWithTwoPlayersAndIsPutBackAfter35Seconds()
    {
        GameObject car = Host(true);
        car.transform.position = new Vector3(3f, 0.5f, 3f);
        // Host's 3 frames, these 49 and the 1700 below make 1752 frames, which is 35.04 s at 0.02
        // s each.
        Steps(49);
        Assert.Equal("1", GameObject.Find("CountDownT").GetComponent<Text>().text);
        Steps(1700);
        Assert.Equal(Vector3.zero, car.transform.position);
        Assert.True(Player(car).HasBomb);
    }

    [Fact]
    public void TouchingAHolderTakesTheBombOnlyOnceItHeldItASecond()
    {
        GameObject car = Host(true), theirs = NetworkManager.objects[2];
        void Touch(int apart)
        {
            theirs.transform.position = new Vector3(12f, 0.5f, 0f);
            Steps(apart);
            theirs.transform.position = new Vector3(7f, 0.5f, 0f);
            Steps(1);
        }
        Touch(0);
        Assert.True(Player(car).HasBomb);
        Touch(50);
        Assert.True(Player(theirs).HasBomb && !Player(car).HasBomb);
        Assert.Equal(Color.red, Colour(theirs));
        Assert.NotEqual(Color.red, Colour(car));
        Assert.Equal(1f, Colour(car).a);
        // taken back, it counts from zero and can't be passed on at once
        Touch(50);
        Assert.True(Player(car).HasBomb);
        // "0.02" is the one frame since the bomb came back.
        Assert.Equal("0.02", GameObject.Find("CountDownT").GetComponent<Text>().text);
    }

    [Fact]
    public void TakingTheBombFromNoCarOneselfOrACarWithoutItChangesNothing()
    {
        GameObject car = Host(true), theirs = NetworkManager.objects[2];
        Player(theirs).NetworkOriginalColor = Color.red;
        Player(car).CmdTakeBomb(null);
        Player(car).CmdTakeBomb(car);
        Player(car).CmdTakeBomb(theirs);
        Assert.True(Player(car).HasBomb && !Player(theirs).HasBomb);
        Assert.Equal(Color.red, Colour(car));
        Assert.Equal(new Color(), Colour(theirs));
    }

    [Fact]
    public void TrailsEmitOnlyWhileSlidingFast()
    {
        GameObject car = Host();
        CarControlls controls = car.GetComponent<CarControlls>();
        foreach ((float x, float z, bool emitting) in new[] { (20f, 0f, true), (0f, 20f, false), (5f, 0f, false) })
        {
            car.GetComponent<Rigidbody>().velocity = new Vector3(x, 0f, z);
            Steps(1);
            Assert.Equal(emitting, controls.LeftTrail.emitting && controls.RightTrail.emitting);
        }
    }

    [Theory]
    [InlineData(DeviceType.Handheld, true)]
    [InlineData(DeviceType.Desktop, false)]
    public void MobileControlsShowOnlyOnAHandheld(DeviceType device, bool shown)
    {
        Engine.Reset();
        SystemInfo.deviceType = device;
        Game.BuildScene();
        Steps(1);
        Assert.Equal(shown, Game.MobileControls.activeSelf);
    }

    [Fact]
    public void ServerCountsConnectionsAndDropsAClosedOne()
    {
        GameObject car = Host(true);
        Assert.Equal(2, Player(car).playersConnected);
        second.Close();
        // Closing makes the socket readable with nothing to read, so the next Receive removes the
        // connection.
        Steps(2);
        Assert.Equal(1, Player(car).playersConnected);
    }

    [Fact]
    public void CommandsAndRpcsOnTheWrongSideLogAnError()
    {
        Engine.Reset();
        // Registered by hand with no host or client started, so NetworkServer.active and
        // NetworkClient.active are both false after Reset.
        SetupPlayer player = Player(NetworkManager.objects[1] = Game.Car(1));
        NetworkWriter command = new NetworkWriter();
        // A command message built by hand: a size placeholder, type 5 (Command), the hash, netId 1
        // and the colour. Dispatch finds the player through objects[1].
        command.Write((short)0);
        command.Write((short)5);
        command.WritePackedUInt32(511791925);
        command.WritePackedUInt32(1);
        command.Write(Color.red);
        TextWriter stderr = Console.Error, errors = new StringWriter();
        Console.SetError(errors);
        player.CallCmdColorChange(Color.red);
        player.CallRpcUpdateColors(Color.red);
        NetworkManager.Dispatch(command.ToArray());
        Console.SetError(stderr);
        Assert.Equal("Command function CmdColorChange called on server.\nRPC Function RpcUpdateColors called on client.\n"
            + "Command CmdColorChange called on client.\n", errors.ToString());
    }
}
