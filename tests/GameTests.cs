/*
 * Runs the game's server and clients inside the test process and checks what they print and send.
 * The constructor sends Console output to a buffer and destroys the previous test's active
 * objects. A test then calls Program.Setup, advances the PlayerLoop by hand and reads the status
 * texts, sounds and log lines that the stubs print. Serve connects raw TCP clients whose incoming
 * lines collect in received, while commands are invoked by reflection on the server's copy of the
 * player. Validator answers finalize requests in place of the web service, and the last test runs
 * the server and two clients as separate processes.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Mirror;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// In this process, on the scene the start builds, the loop stepped without waiting; the clients as processes
public class GameTests : IDisposable
{
    /// <summary>
    /// The wager 0.5 reaches the validator as 50000000 (0.5 × 10^8), and id 7 as game_id, as the
    /// abandoned-game test checks.
    /// </summary>
    const string Bet = """{"id":7,"owner":"OWNERKEY","joiner":"JOINERKEY","owner_id":"alice","joiner_id":"bob","wager":0.5}""";
    /// <summary>
    /// Each server test takes the next port, because a listener started by StartServer is never
    /// stopped and keeps its port; the process test uses 7899, below this range.
    /// </summary>
    static int port = 7900;
    /// <summary>
    /// Static because the validator's background task sets it; it is null until the first finalize
    /// arrives.
    /// </summary>
    static NameValueCollection finalized;
    readonly List<TcpClient> clients = new();
    readonly List<Process> processes = new();
    readonly StringBuilder received = new();
    readonly StringWriter output = new();

    public GameTests()
    {
        Console.SetOut(output);
        // FindObjectsOfType only sees active objects, so an object left inactive would survive
        // into the next test.
        foreach (Transform transform in Object.FindObjectsOfType<Transform>()) Object.Destroy(transform.gameObject);
        // Reset because an earlier test may have ended with Application.Quit.
        Application.isPlaying = true;
        NetworkServer.active = false;
    }

    public void Dispose()
    {
        clients.ForEach(c => c.Close());
        processes.ForEach(p => p.Kill());
    }

    static NetGameManager Game => NetGameManager.instance;
    /// <summary>
    /// The scene keeps creation order, so Players[0] joined first and Players.Last() is the newest.
    /// </summary>
    static SnakeController[] Players => Object.FindObjectsOfType<SnakeController>();
    static Vector2[] Pieces(SnakeController player) => player.snakePieces.Select(p => (Vector2)p.transform.position).ToArray();
    /// <summary>
    /// Locks the same object the background readers lock while appending, so a read never overlaps
    /// a write.
    /// </summary>
    static bool Has(object output, string text) { lock (output) return output.ToString().Contains(text); }

    static void Step(float seconds)
    {
        // Assumes 60 frames a second: Step(0.5f) runs 30 frames, which is a full second of game
        // time if targetFrameRate is 30.
        for (int i = 0; i < seconds * 60; i++) PlayerLoop.Step();
    }

    static void Until(Func<bool> done)
    {
        // The 2 ms pause gives socket and HTTP threads time to deliver; the test fails after 30
        // seconds.
        for (Stopwatch clock = Stopwatch.StartNew(); !done(); Thread.Sleep(2))
        {
            Assert.True(clock.ElapsedMilliseconds < 30000, "timed out");
            PlayerLoop.Step();
        }
    }

    // Each user joins over TCP and registers as its client does
    SnakeController[] Serve(params string[] users)
    {
        Program.Setup(new[] { "server", Bet, "GAMEADDR", "dev", (++port).ToString() });
        foreach (string user in users)
        {
            TcpClient client = new TcpClient("localhost", port);
            clients.Add(client);
            Task.Run(() =>
            {
                StreamReader reader = new StreamReader(client.GetStream());
                for (string line; (line = reader.ReadLine()) != null;) lock (received) received.AppendLine(line);
            });
            // Waits for the server to spawn this client's player before registering it.
            Until(() => Players.Length == clients.Count);
            // CallRemote returns false for a command while the server is active, so the body runs
            // here instead of being sent.
            Command(Players.Last(), "CmdSetUserId", user);
        }
        return Players;
    }

    SnakeController[] StartMatch()
    {
        Serve("alice", "bob");
        // Ten seconds of countdown plus a margin.
        Step(11);
        return Players;
    }

    // A command as the network hands it to the server's copy of the player
    static void Command(SnakeController player, string method, object arg) => typeof(SnakeController).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(player, new[] { arg });

    // The client's input, one a tick
    static void Steer(SnakeController player, Vector2 direction, float seconds)
    {
        for (int i = 0; i < seconds * 60; i++)
        {
            // Each input carries the player's current tick, one input a frame.
            Command(player, "CmdOnClientInput", new InputPayload { tick = player.currentTick, direction = direction });
            PlayerLoop.Step();
        }
    }

    // The validator, played by the test: it answers each finalize and keeps the last one's parameters
    static HttpListener Validator(HttpStatusCode answer)
    {
        HttpListener validator = new HttpListener();
        validator.Prefixes.Add(Constants.VALIDATOR_URL_DEV);
        validator.Start();
        finalized = null;
        Task.Run(() =>
        {
            // Each request's response is closed once its status is set; GetContext throws after
            // the listener is disposed, which ends the task.
            for (HttpListenerContext request; (request = validator.GetContext()) != null; request.Response.Close())
            {
                finalized = request.Request.QueryString;
                request.Response.StatusCode = (int)answer;
            }
        });
        return validator;
    }

    [Fact]
    public void TwoPlayersCountDownAndStartOnTheirRows()
    {
        SnakeController[] players = Serve("alice", "bob");
        Step(0.1f);
        Assert.Equal("Game starts in 10", Game.statusText.text);
        Step(10.5f);
        Assert.Equal("Game Started", Game.statusText.text);
        Assert.Equal(new[] { PlayerType.Master, PlayerType.Client }, players.Select(p => p.playerType));
        // The first player's head starts at (10, 0) and the second's at (10, 10), with each body
        // trailing to the left.
        Assert.Equal(new Vector2[] { new(10, 0), new(9, 0), new(8, 0) }, Pieces(players[0]));
        Assert.Equal(new Vector2[] { new(10, 10), new(9, 10), new(8, 10) }, Pieces(players[1]));
        Step(1);
        Assert.Equal("", Game.statusText.text);
    }

    [Fact]
    public void LeavingDuringTheCountdownGoesBackToWaiting()
    {
        Serve("alice", "bob");
        Step(3);
        // The server's reader sees the stream end and treats it as a disconnect, which destroys
        // the player that this client owned.
        clients[1].Close();
        Until(() => Players.Length == 1);
        Step(0.1f);
        Assert.StartsWith("Waiting for another player...", Game.statusText.text);
        Step(10);
        // No match starts, so the remaining snake never gets pieces.
        Assert.Empty(Players[0].snakePieces);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public void AnAbandonedGameIsFinalizedThenTheServerQuits(HttpStatusCode answer)
    {
        using HttpListener validator = Validator(answer);
        Serve("bob");
        // After 119 seconds one second remains, so the wait for an opponent lasts 120 seconds.
        Step(119);
        Assert.Equal("Waiting for another player...\nRemaining time: 1 seconds", Game.statusText.text);
        Step(1.1f);
        // The two status lines must be printed one right after the other.
        Assert.True(Has(output, "Status: Opponent abandoned the game\nStatus: Player 2 wins!"));

        Until(() => Has(output, "quitting in 10 seconds..."));
        Assert.True(Has(output, answer == HttpStatusCode.OK ? "Processed game" : "Finalizing failed: 500"));
        // Bob is the only player, so he wins as the joiner (JOINERKEY) and alice, the owner_id,
        // loses.
        Assert.Equal("GAMEADDR JOINERKEY bob alice 50000000 7", string.Join(" ", new[] { "gameAddress", "winnerPublicKey", "winnerUsername", "loserUsername", "wager", "game_id" }.Select(p => finalized[p])));
        // The server quits 10 seconds after finalizing: it is still playing at 9.9 s and has
        // stopped by 10.1 s.
        Step(9.9f);
        Assert.True(Application.isPlaying);
        Step(0.2f);
        Assert.False(Application.isPlaying);
        // The clients are told the game was processed only when the validator answered OK.
        Assert.Equal(answer == HttpStatusCode.OK, Has(received, "RpcProcessed"));
    }

    [Fact]
    public void TenFruitsLieAtWholePointsInTheField()
    {
        StartMatch();
        Fruit[] fruits = Object.FindObjectsOfType<Fruit>();
        Assert.Equal(10, fruits.Length);
        Assert.All(fruits.Select(f => f.transform.position), p => Assert.True(p.x == (int)p.x && p.y == (int)p.y && Math.Abs(p.x) <= 80 && Math.Abs(p.y) <= 45));
    }

    [Fact]
    public void ATurnStraightBackIsRefused()
    {
        SnakeController alice = StartMatch()[0];
        ButtonSet buttons = Object.FindObjectOfType<ButtonSet>();
        // Down right after Up would reverse the snake, so it is refused and the direction stays
        // up.
        buttons.Up();
        buttons.Down();
        Assert.Equal(Vector2.up, alice.curDirection);
        Assert.True(Has(output, "Sound: turn"));

        Steer(alice, Vector2.right, 0.1f);
        // The reversal is refused, so the head keeps going right, from x 10 to 12 in the 0.4
        // seconds.
        Steer(alice, -Vector2.right, 0.3f);
        Assert.Equal(new Vector2(12, 0), Pieces(alice)[0]);

        // The host's own snake, steered on the server
        alice.netIdentity.isLocalPlayer = true;
        Step(0.25f);
        Assert.True(Pieces(alice)[0].y > 0);
    }

    [Fact]
    public void ASnakeAdvancesOneCellEachIntervalAndWrapsAtTheEdge()
    {
        SnakeController alice = StartMatch()[0];
        // Steer still counts 60 frames a second, so Steer(…, 1) covers two seconds of game time,
        // in which the head moves five cells, from 10 to 15.
        Application.targetFrameRate = 30;
        Steer(alice, Vector2.right, 1);
        Assert.Equal(new Vector2[] { new(15, 0), new(14, 0), new(13, 0) }, Pieces(alice));

        // The field spans -80 to 80, so one step right from 80 lands on -80.
        alice.snakePieces[0].transform.position = new Vector2(80, 0);
        Steer(alice, Vector2.right, 0.25f);
        Assert.Equal(new Vector2(-80, 0), Pieces(alice)[0]);

        // Ticks the buffers can't hold
        Command(alice, "CmdOnClientInput", new InputPayload { tick = -1 });
        Step(0.1f);
        Assert.False(Has(output, "Exception"));
        Command(alice, "CmdOnClientInput", new InputPayload { tick = int.MaxValue });
        Step(0.1f);
        Assert.InRange(alice.currentTick, 0, 2000);
    }

    [Fact]
    public void EatingAFruitGrowsTheSnakeAndScores()
    {
        SnakeController alice = StartMatch()[0];
        GameObject fruit = Game.spawnedFruits[0];
        // Placed one cell ahead of the head at (10, 0).
        fruit.transform.position = new Vector2(11, 0);
        Steer(alice, Vector2.right, 0.3f);
        Assert.Equal(4, alice.snakePieces.Count);
        Assert.Equal(1, alice.Score);
        Assert.DoesNotContain(fruit, Game.spawnedFruits);
        Assert.False(Has(output, "Exception"));
        // The score travels as a sync message, for example
        // {"kind":"sync",…,"name":"Score","args":[1]}.
        Until(() => Has(received, "\"name\":\"Score\",\"args\":[1]"));
    }

    [Fact]
    public void AHeadOnTheOtherSnakeLosesTheMatch()
    {
        SnakeController[] players = StartMatch();
        // The first player's head lands on the second player's body, so the first player loses.
        players[0].snakePieces[0].transform.position = players[1].snakePieces[1].transform.position;
        Step(0.1f);
        Assert.True(Has(output, "Status: Player 2 wins!"));
        Assert.True(Has(output, "Sound: death"));
    }

    // A client in this process, against a server played by the test
    [Fact]
    public void AClientPredictsItsSnakeAndSnapsToTheServerAfter20Ticks()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, ++port);
        server.Start();
        // The test plays the server: the client's Setup connects, and AcceptTcpClient waits for
        // it.
        Program.Setup(new[] { "client", "alice", "master", "localhost", port.ToString() });
        using TcpClient connection = server.AcceptTcpClient();
        connection.ReceiveTimeout = 5000;
        StreamWriter writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
        // Writes lines in the stub's message format; comp is always 2, which only the rpc messages
        // use, to pick the component they run on.
        void Send(string kind, int id, string name, string args) => writer.WriteLine($$"""{"kind":"{{kind}}","id":{{id}},"comp":2,"name":"{{name}}","args":[{{args}}]}""");
        string State(int tick, int x, int y) => $$"""{"tick":{{tick}},"positions":[{"x":{{x}},"y":{{y}}}],"directions":[{"x":1,"y":0}]}""";
        // The second spawn argument makes this player the client's own; the other player arrives
        // with false.
        Send("spawn", 90000, "Player", """{"x":0,"y":0},true""");
        Send("spawn", 90001, "SnakePiece", """{"x":10,"y":0},false""");
        // The argument 90001 is a netId, which the converter turns back into the spawned piece.
        Send("rpc", 90000, "RpcAddSnakePiece", "90001");
        Send("spawn", 91000, "Player", """{"x":0,"y":0},false""");
        Send("spawn", 91001, "SnakePiece", """{"x":10,"y":10},false""");
        Send("rpc", 91000, "RpcAddSnakePiece", "91001");
        Until(() => Players.Length == 2 && Players[1].snakePieces.Count == 1);
        Transform head = Players[0].snakePieces[0].transform;

        Step(0.1f);
        // The client predicts one cell of movement before any server state arrives.
        Assert.Equal(new Vector2(11, 0), (Vector2)head.position);
        StreamReader reader = new StreamReader(connection.GetStream());
        Assert.Contains("CmdSetUserId\",\"args\":[\"alice\"]", reader.ReadLine());
        Assert.Contains("CmdOnClientInput", reader.ReadLine());

        // The other player's state is applied at once, placing its head at (30, 30).
        Send("rpc", 91000, "RpcOnServerState", State(0, 30, 30));
        for (int i = 0; i < 60 && head.position.y == 0; i++)
        {
            // Each frame the server confirms the previous tick at (50, 20); the head must stay at
            // y 0 for the first 19 iterations and may snap from the 20th.
            Send("rpc", 90000, "RpcOnServerState", State(Players[0].currentTick - 1, 50, 20));
            Thread.Sleep(5);
            PlayerLoop.Step();
            Assert.True(i >= 19 || head.position.y == 0);
        }
        Assert.Equal(20, head.position.y);
        Assert.Equal(new Vector2(30, 30), Pieces(Players[1])[0]);
    }

    // Two client processes and the server process, as the README starts them
    [Fact]
    public void ThePlayerWhoStaysWinsAndSeesTheResultProcessed()
    {
        using HttpListener validator = Validator(HttpStatusCode.OK);
        StringBuilder server = Start("server", Bet, "GAMEADDR", "dev", "7899");
        Until(() => Has(server, "Server listening on port 7899"));
        StringBuilder alice = Start("client", "alice", "master", "localhost", "7899");
        StringBuilder bob = Start("client", "bob", "joiner", "localhost", "7899");
        Until(() => Has(alice, "Status: Game Started") && Has(bob, "Status: Game Started"));
        Assert.True(Has(bob, "Score me: 0") && Has(bob, "Score enemy: 0"));

        // The escape sequence ESC [ A reaches bob's piped input and is read as the up arrow;
        // processes[2] is bob, after the server and alice.
        processes[2].StandardInput.Write("\x1b[A");
        Until(() => Has(bob, "Sound: turn"));
        // Kills alice's process, leaving bob to win.
        processes[1].Kill();
        Until(() => Has(server, "Status: Opponent left the game\nStatus: Player 2 wins!") && Has(bob, "Game over: You win!"));
        Until(() => Has(bob, "Game over: Result processed"));
        Assert.Equal("bob", finalized["winnerUsername"]);
        // The server quits 10 seconds after finalizing, and bob's client quits when the server
        // goes away.
        Assert.True(processes[0].WaitForExit(15000) && processes[2].WaitForExit(5000));
    }

    StringBuilder Start(params string[] args)
    {
        // Runs this same assembly with dotnet, reading its output and writing its input.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", args.Prepend(typeof(Program).Assembly.Location)) { RedirectStandardOutput = true, RedirectStandardInput = true };
        Process process = Process.Start(start);
        processes.Add(process);
        StringBuilder output = new StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        return output;
    }
}
