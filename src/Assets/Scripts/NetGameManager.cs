/*
 * Runs a two-player networked snake match on the server and mirrors its state to clients through
 * ClientRpc calls. Each server frame, Update counts the SnakeController objects and moves the
 * match through its states: waiting for an opponent, the StartGame countdown, play with fruit
 * spawning, and the single GameOver. Status text is set on the server and pushed to clients in the
 * same call. When the match ends, the winner is sent to every client's game-over screen. The
 * server then reports the result to a validator URL as a query string and quits the application
 * ten seconds later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

public class NetGameManager : NetworkBehaviour
{
    public const int WAITING_TIME = 120;
    /// <summary>
    /// Counts down in seconds from WAITING_TIME while only one player is present. Nothing in the
    /// shown code resets it, so time used up in one wait carries into the next.
    /// </summary>
    float waitingTimer = WAITING_TIME;

    public static NetGameManager instance;

    public TMP_Text statusText;

    public TMP_Text scoreText_me;
    public TMP_Text scoreText_enemy;

    public GameOverScreen gameOverScreen;

    public PlayerType winner = PlayerType.Client;

    public bool gameStarted = false;

    public bool gameOver;

    private void Awake()
    {
        // Last one wins, so each instance that runs Awake replaces the static reference.
        instance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        Application.targetFrameRate = 60;
    }

    public void UpdateScore(bool isLocalPlayer, int score)
    {
        if (isLocalPlayer)
        {
            scoreText_me.text = score.ToString();
        }
        else
        {
            scoreText_enemy.text = score.ToString();
        }
    }

    [Header("MP")]
    public List<GameObject> spawnedFruits = new List<GameObject>();
    public GameObject fruitPrefab;
    public int maxFruits = 10;
    public float fruitSpawnInterval = 5f;
    /// <summary>
    /// Set only after the countdown finishes. Update uses it to tell a player leaving mid-match
    /// apart from one leaving during the countdown.
    /// </summary>
    public bool playerSpawned = false;

    private void Update()
    {
        // All match logic is server-side, and clients only receive the resulting Rpc calls.
        if (!isServer) return;

        SnakeController[] players = FindObjectsOfType<SnakeController>();

        // The flag is set before the coroutine starts, so later frames with two players do not
        // start a second countdown.
        if (!gameStarted && (players.Length > 1))
        {
            gameStarted = true;
            RpcSetGameStarted(gameStarted);
            StartCoroutine(StartGame());
        }
        else if (!gameStarted && (players.Length == 1))
        {
            if (waitingTimer > 0)
            {
                waitingTimer -= Time.deltaTime;
                SetStatusText($"Waiting for another player...\nRemaining time: {waitingTimer.ToString("F0")} seconds");
            }
            else
            {
                SetStatusText("Opponent abandoned the game");
                // The player who stayed wins by default.
                GameOver(players[0].playerType);
            }
        }
        else if (gameStarted)
        {
            if (players.Length == 1)
            {
                if (playerSpawned)
                {
                    SetStatusText("Opponent left the game");
                    GameOver(players[0].playerType);
                }
                else
                {
                    // The countdown coroutine stops on its own once it sees one player. Clearing
                    // the flag here lets a new arrival trigger a fresh countdown.
                    gameStarted = false;
                    SetStatusText("Waiting for another player...");
                }
            }

            // This runs every frame once the flag is set, including during the countdown, so at
            // most one fruit is added per frame until maxFruits is reached.
            ManageAndPopulateFruits();
        }
    }

    [ClientRpc]
    void RpcSetGameStarted(bool started)
    {
        gameStarted = started;
    }

    private void ManageAndPopulateFruits()
    {
        if (spawnedFruits.Count < maxFruits)
        {
            SpawnFruit();
        }
    }

    private void SpawnFruit()
    {
        GameObject fruit = Instantiate(fruitPrefab, GetRandomPoint(), Quaternion.identity);
        NetworkServer.Spawn(fruit);

        spawnedFruits.Add(fruit);
    }

    /// <summary>
    /// Matching uses exact Vector3 equality, so the caller must pass the fruit's exact spawn
    /// coordinates. When several fruits share a position, only the first in the list is removed,
    /// and a position with no match does nothing.
    /// </summary>
    public void DestroyFruit(Vector2 position)
    {
        int foundIndex = -1;

        for (int i = 0; i < spawnedFruits.Count; i++)
        {
            if (spawnedFruits[i].transform.position == (Vector3)position)
            {
                foundIndex = i;
                break;
            }
        }

        if (foundIndex != -1)
        {
            NetworkServer.Destroy(spawnedFruits[foundIndex]);
            spawnedFruits.RemoveAt(foundIndex);
        }
    }

    private Vector2 GetRandomPoint()
    {
        // The centre is whichever SnakeController the search finds first. The method requires at
        // least one player to exist.
        SnakeController player = FindObjectOfType<SnakeController>();

        // The random offset is truncated to a whole number. For example, with fieldSize.x 20 and
        // player x 5.5, a Range result of 3.7 becomes 3, giving x = 2.5. Fruit positions therefore
        // differ from the player's position by whole steps.
        float x = player.transform.position.x - ((int)UnityEngine.Random.Range(-player.fieldSize.x / 2, player.fieldSize.x / 2));
        float y = player.transform.position.y - ((int)UnityEngine.Random.Range(-player.fieldSize.y / 2, player.fieldSize.y / 2));

        return new Vector2(x, y);
    }

    public IEnumerator StartGame()
    {
        int counter = 10;
        SnakeController[] players = FindObjectsOfType<SnakeController>();

        while (counter > 0)
        {
            // The player list is re-read every second, and the countdown is abandoned if an
            // opponent leaves before it reaches zero.
            players = FindObjectsOfType<SnakeController>();
            if (players.Length <= 1)
            {
                yield break;
            }

            SetStatusText("Game starts in " + counter);
            yield return new WaitForSeconds(1);

            counter--;
        }

        SetStatusText("Game Started");

        foreach (SnakeController player in players)
        {
            player.StartGame();
        }

        // Only from this point does losing a player count as abandoning the match.
        playerSpawned = true;

        yield return new WaitForSeconds(1);

        SetStatusText("");
    }

    private void SetStatusText(string text)
    {
        if (!isServer) return;
        statusText.text = text;
        RpcSetStatusText(text);
    }

    [ClientRpc]
    void RpcSetStatusText(string text)
    {
        statusText.text = text;
    }

    public void GameOver(SnakeController player)
    {
        winner = player.playerType;
        GameOver(winner);
    }

    public void GameOver(PlayerType winner)
    {
        // Update can call this on every frame after a player leaves, and this guard lets only the
        // first call take effect.
        if (gameOver) return;

        SetStatusText("Player " + (winner == PlayerType.Master ? "1" : "2") + " wins!");

        Debug.Log("Game Over " + winner);
        gameOver = true;

        string winnerKey = winner == PlayerType.Master ? "master" : "client";

        StartCoroutine(CoroutineGameOver(winnerKey));
        RpcGameOver(winnerKey);
    }

    [ClientRpc]
    void RpcGameOver(string winnerKey)
    {
        // Each client compares the winner key with its own role. For example, a client whose
        // GameData.isMaster is false sees a win only when the key is "client".
        bool youWin = ((winnerKey == "master") && GameData.isMaster) || ((winnerKey == "client") && !GameData.isMaster);
        gameOverScreen.Show(youWin);

        Debug.Log("Game Over " + winnerKey);
    }

    IEnumerator CoroutineGameOver(string winnerKey)
    {
        string winnerPublicKey = winnerKey == "master" ? GameData.betData.owner : GameData.betData.joiner;
        string winnerUsername = winnerKey == "master" ? GameData.betData.owner_id : GameData.betData.joiner_id;
        int masterScore = 0;
        int clientScore = 0;

        Dictionary<string, string> dict = new Dictionary<string, string>();

        dict.Add("gameAddress", GameData.address);
        dict.Add("winnerPublicKey", winnerPublicKey);
        dict.Add("winnerUsername", winnerUsername);
        dict.Add("wager", (GameData.betData.wager * 100000000).ToString());
        dict.Add("game_id", GameData.betData.id.ToString());
        dict.Add("loserUsername", winnerKey == "master" ? GameData.betData.joiner_id : GameData.betData.owner_id);
        dict.Add("masterScore", masterScore.ToString());
        dict.Add("clientScore", clientScore.ToString());
        dict.Add("masterId", GameData.betData.owner_id);
        dict.Add("clientId", GameData.betData.joiner_id);

        string querystring = "?";

        // Each value is URL-escaped and followed by '&'. The trailing '&' is trimmed below, giving
        // "?gameAddress=...&...&clientId=...".
        foreach (KeyValuePair<string, string> kvp in dict)
        {
            querystring += kvp.Key + "=" + WWW.EscapeURL(kvp.Value) + "&";
        }

        querystring = querystring.TrimEnd('&');

        string url = (GameData.isDev ? Constants.VALIDATOR_URL_DEV : Constants.VALIDATOR_URL_PROD) + "finalize" + querystring;

        Debug.Log("Finalizing game on " + url);

        WWW www = new WWW(url);

        yield return www;

        // The Processed screen is shown only when the request had no error, but the quit below
        // runs either way.
        if (www.error == null)
        {
            RpcProcessed();
        }

        Debug.Log((www.error == null ? "Processed game" : "Finalizing failed: " + www.error) + ", quitting in 10 seconds...");

        yield return new WaitForSeconds(10f);

        Application.Quit();
    }

    [ClientRpc]
    void RpcProcessed()
    {
        gameOverScreen.Processed();
    }
}
