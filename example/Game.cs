// The engine's part of the game, which Unity's scene, car prefab and NetworkManager do in the editor: it builds the
// scene and the car, starts a host or a client, runs 50 frames a second, feeds the input and prints the screen.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityStandardAssets.CrossPlatformInput;

public static class Game
{
    public static GameObject MobileControls;

    /// <summary>
    /// Must run before Screen, which finds the camera and the CountDownT text by name and reads
    /// MobileControls; without this scene those lookups give null.
    /// </summary>
    public static void BuildScene()
    {
        CameraControll camera = new GameObject("Main Camera").AddComponent<CameraControll>();
        camera.Pitch = 15f;
        camera.distanceBehind = 8f;
        camera.height = 4f;
        camera.locSpeed = 5f;
        camera.rotSpeed = 5f;
        new GameObject("CountDownT").AddComponent<Text>();
        MobileControls = new GameObject("MobileControls");
        MobileControls.AddComponent<MobilePhoneController>();
    }

    // the car prefab, at a spawn point that both sides work out from its netId
    public static GameObject Car(uint netId)
    {
        GameObject car = new GameObject("Car");
        // netId 1 starts at (6, 0.5, 0) and netId 2 at (12, 0.5, 0). The host and each client call
        // this with the same netId from NetworkManager.Create, so every car starts in the same
        // place on every side.
        car.transform.position = new Vector3(netId * 6f, 0.5f, 0f);
        car.AddComponent<NetworkIdentity>();
        car.AddComponent<Rigidbody>();
        car.AddComponent<Renderer>();
        CarControlls controls = car.AddComponent<CarControlls>();
        controls.Player = car.AddComponent<SetupPlayer>();
        controls.ComObject = new GameObject("COM");
        controls.LeftTrail = car.AddComponent<TrailRenderer>();
        controls.RightTrail = car.AddComponent<TrailRenderer>();
        controls.MaxSpeed = 40f;
        controls.CarSpeed = 15f;
        controls.ReverseFactor = 0.5f;
        controls.RotationSpeed = 4f;
        return car;
    }

    public static string Screen()
    {
        // Every networked object counts as a player, since NetworkManager.objects is filled only
        // with cars. Before a client's own car has spawned, no player is local and the players
        // field prints empty.
        SetupPlayer[] players = NetworkManager.objects.Values.Select(car => car.GetComponent<SetupPlayer>()).ToArray();
        string screen = $"players {players.FirstOrDefault(p => p.isLocalPlayer)?.playersConnected}"
            + $" | countdown {GameObject.Find("CountDownT").GetComponent<Text>().text}"
            + $" | camera {GameObject.Find("Main Camera").transform.position}"
            + $" | mobile controls {(MobileControls.activeSelf ? "shown" : "hidden")}";
        foreach (SetupPlayer p in players)
        {
            CarControlls car = p.GetComponent<CarControlls>();
            screen += $"\ncar {p.GetComponent<NetworkIdentity>().netId} {(p.isLocalPlayer ? "local" : "remote")} {car.Color}"
                + $" bomb {p.HasBomb} at {p.transform.position} trails {(car.LeftTrail.emitting ? "on" : "off")}";
        }
        return screen;
    }

    static int Main(string[] args)
    {
        int port = 0;
        // "host 7777" makes a host and "client localhost 7777" a client, and in both the port is
        // the last word. Any other shape, or a port that is not a number, exits with code 2.
        bool host = args.Length == 2 && args[0] == "host", client = args.Length == 3 && args[0] == "client";
        if (!(host || client) || !int.TryParse(args[args.Length - 1], out port))
        {
            Console.Error.WriteLine("usage: Program host PORT | Program client ADDRESS PORT");
            return 2;
        }
        BuildScene();
        if (host)
        {
            NetworkManager.StartHost(port, Car);
        }
        else
        {
            NetworkManager.StartClient(args[1], port, Car);
        }
        // lines such as "Vertical 1" or "Horizontal -1" set that axis, as the keys or the touch controls do
        ConcurrentQueue<string> input = new ConcurrentQueue<string>();
        bool ended = false;
        // Console.ReadLine blocks, so a background thread reads stdin and hands the lines over
        // through the queue while the frame loop keeps stepping. ended turns true only at end of
        // input.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                input.Enqueue(line);
            }
            ended = true;
        }) { IsBackground = true }.Start();
        // The loop stops only once stdin has closed and every queued line has been applied, so
        // closing the input shuts the network down and returns 0.
        for (int frame = 1; !ended || !input.IsEmpty; frame++)
        {
            while (input.TryDequeue(out string line))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line with other than two words, or with a number that does not parse, is
                // dropped without a message.
                if (words.Length == 2 && float.TryParse(words[1], out float value))
                {
                    CrossPlatformInputManager.SetAxis(words[0], value);
                }
            }
            Engine.Step();
            // With the 20 ms sleep, every 50th frame prints the screen about once a second, plus
            // the time the steps themselves take.
            if (frame % 50 == 0)
            {
                Console.WriteLine(Screen() + "\n");
            }
            Thread.Sleep(20);
        }
        NetworkManager.Shutdown();
        return 0;
    }
}
