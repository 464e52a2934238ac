/*
 * Builds the game objects and networked prefabs in code, starts either a dedicated server or a
 * client from the command-line arguments, then hands control to PlayerLoop.Run. Setup reads the
 * first argument: "server" stores the bet data, address and dev flag in GameData, while any other
 * value stores the user id and master flag. Both paths use port 7777 unless a fifth argument gives
 * another.
 */
using System;
using System.Text.Json;
using Mirror;
using TMPro;
using UnityEngine;

// The host's part, what Unity's scene and its NetworkManager would do; the README shows its arguments
public static class Program
{
    public static void Main(string[] args)
    {
        Setup(args);
        PlayerLoop.Run();
    }

    public static void Setup(string[] args)
    {
        NetworkManager network = BuildScene();
        // args must hold at least one element; with "client u1 master" the client connects to
        // localhost on port 7777.
        if (args[0] == "server")
        {
            // IncludeFields is needed because BetData exposes public fields, which the serializer
            // otherwise skips.
            GameData.betData = JsonSerializer.Deserialize<BetData>(args[1], new JsonSerializerOptions { IncludeFields = true });
            GameData.address = args[2];
            GameData.isDev = args[3] == "dev";
            network.StartServer(args.Length > 4 ? int.Parse(args[4]) : 7777);
        }
        else
        {
            GameData.user_id = args[1];
            GameData.isMaster = args[2] == "master";
            network.StartClient(args.Length > 3 ? args[3] : "localhost", args.Length > 4 ? int.Parse(args[4]) : 7777);
        }
    }

    static NetworkManager BuildScene()
    {
        GameObject manager = new GameObject("NetGameManager");
        manager.AddComponent<NetworkIdentity>();
        NetGameManager game = manager.AddComponent<NetGameManager>();
        game.statusText = new GameObject("Status").AddComponent<TMP_Text>();
        game.scoreText_me = new GameObject("Score me").AddComponent<TMP_Text>();
        game.scoreText_enemy = new GameObject("Score enemy").AddComponent<TMP_Text>();

        GameObject screen = new GameObject("Game over");
        game.gameOverScreen = screen.AddComponent<GameOverScreen>();
        game.gameOverScreen.resultText = screen.AddComponent<TMP_Text>();
        game.gameOverScreen.processedText = screen.AddComponent<TMP_Text>();
        // The screen starts inactive; GameOverScreen.Show switches it on.
        screen.SetActive(false);

        GameObject sfx = new GameObject("SFXManager");
        SFXManager sounds = sfx.AddComponent<SFXManager>();
        sounds.audioSource = sfx.AddComponent<AudioSource>();
        sounds.turnClip = new AudioClip { name = "turn" };
        sounds.crunchClip = new AudioClip { name = "crunch" };
        sounds.deathClip = new AudioClip { name = "death" };

        new GameObject("ButtonSet").AddComponent<ButtonSet>();

        // The network manager must exist before Prefab is called, because Prefab adds each prefab
        // to its spawnPrefabs list.
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        game.fruitPrefab = Prefab(network, "Fruit", typeof(Fruit), typeof(Collider2D));
        network.playerPrefab = Prefab(network, "Player", typeof(SnakeController));
        // The snake piece prefab is also registered for spawning and attached to the player
        // prefab's SnakeController.
        network.playerPrefab.GetComponent<SnakeController>().snakePiecePrefab = Prefab(network, "SnakePiece", typeof(SnakePiece), typeof(Collider2D));
        return network;
    }

    static GameObject Prefab(NetworkManager network, string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name, true);
        prefab.AddComponent<NetworkIdentity>().assetId = name;
        foreach (Type component in components) prefab.AddComponent(component);
        network.spawnPrefabs.Add(prefab);
        return prefab;
    }
}
