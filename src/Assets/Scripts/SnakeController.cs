/*
 * Drives one networked snake on a fixed 60-tick-per-second loop, with client-side prediction and
 * server reconciliation built on Mirror. The server owns movement: each tick it checks what the
 * head touches, applies queued inputs through Move and pushes the resulting StatePayload to
 * clients through RpcOnServerState. The owning client runs the same Move on its own input, keeps
 * inputs and predicted states in tick-indexed ring buffers, sends each input by command, and snaps
 * back and replays when the server's head position keeps disagreeing. Other clients copy the
 * latest server state onto their pieces. StartGame places pieces using whatever startOffset and
 * userId hold at that moment.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Random = UnityEngine.Random;


public class SnakeController : NetworkBehaviour
{
    /// <summary>
    /// Ring buffer of states indexed by tick % BUFFER_SIZE. On the owning client it holds predicted
    /// states, which reconciliation compares against the server state for the same tick.
    /// </summary>
    StatePayload[] stateBuffer = new StatePayload[BUFFER_SIZE];
    /// <summary>
    /// Inputs the owning client sent, in the same tick-indexed slots. The stored tick lets replay
    /// skip slots that still hold an older tick after the buffer wraps.
    /// </summary>
    InputPayload[] inputBuffer = new InputPayload[BUFFER_SIZE];
    /// <summary>
    /// Server-side pending inputs. Consumers only peek at the front, so inputs are expected to
    /// arrive in tick order.
    /// </summary>
    Queue<InputPayload> inputQueue = new();
    
    public Vector2 startOffset = new Vector2(-10, -10);
    public float movingInterval = 0.2f;
    public Vector2 curDirection = new Vector2(1, 0);
    [SyncVar] public string userId;
    [SyncVar(hook = nameof(OnScoreChange))]
    public int Score;
    public List<SnakePiece> snakePieces = new();
    public GameObject snakePiecePrefab;
    public int startingLength = 3;
    /// <summary>
    /// Counts down by one tick length per Move call. The snake only steps when it reaches zero or
    /// below.
    /// </summary>
    float moveTimer;
    [SyncVar] public bool isKickstarted;
    bool queueNewPiece;
    bool isDead = false;
    public Vector2 fieldSize = new Vector2(160, 90);
    
    // For fixed time step implementation
    float timer;
    public int currentTick = 0;
    private const float SERVER_TICK_RATE = 60f;
    /// <summary>
    /// At 60 ticks per second, 2048 slots cover about 34 seconds before indices wrap.
    /// </summary>
    private const int BUFFER_SIZE = 2048;
    private float minTimeBetweenTicks => 1f / SERVER_TICK_RATE;
    
    // State synchronization
    private const float ERROR_THRESHOLD = 0.5f;
    /// <summary>
    /// Number of over-threshold comparisons needed before a client snaps to the server state. The
    /// count drops by one on each matching comparison, so isolated mismatches never trigger a snap.
    /// </summary>
    private const int MIN_ERROR_COUNT = 20;
    private int errorCounter = 0;
    private float lastReconciliationTime = 0.0f;
    private const float MIN_RECONCILIATION_INTERVAL = 0.1f; // Minimum time between reconciliations
    /// <summary>
    /// Left at default until the first state arrives. Comparisons with default(StatePayload) treat
    /// that as "nothing received yet".
    /// </summary>
    StatePayload latestServerState;
    /// <summary>
    /// The server state reconciliation last looked at, so the same state is not re-checked every
    /// tick.
    /// </summary>
    StatePayload latestProcessedState;
    
    // Screen edges
    public float topEdge => transform.position.y + fieldSize.y / 2;
    /// <summary>
    /// Edges are relative to this object's position. With the default 160x90 field they sit 80
    /// units left and right and 45 units above and below it.
    /// </summary>
    public float botEdge => transform.position.y - fieldSize.y / 2;
    public float leftEdge => transform.position.x - fieldSize.x / 2;
    public float rightEdge => transform.position.x + fieldSize.x / 2;
    
    public PlayerType playerType;
    
    /// <summary>
    /// Every instance subscribes to the static ButtonSet events. OnDestroy removes the handlers so
    /// destroyed objects are not called.
    /// </summary>
    void Start()
    {
        ButtonSet.OnUp += OnUp;
        ButtonSet.OnDown += OnDown;
        ButtonSet.OnLeft += OnLeft;
        ButtonSet.OnRight += OnRight;
        
        // Only a remote owning client reports its id to the server here.
        if (!isServer && isLocalPlayer)
        {
            CmdSetUserId(GameData.user_id);
        }
        
        if (isLocalPlayer)
        {
            playerType = GameData.isMaster ? PlayerType.Master : PlayerType.Client;
        }
    }
    
    [Command]
    void CmdSetUserId(string userId)
    {
        // Runs on the server. Without bet data the snake is shifted by a random integer 0 to 9 on
        // y. With bet data, the bet owner is shifted by 10 and becomes Master.
        if(GameData.betData == null)
        {
            startOffset.y += Random.Range(0, 10);
            this.userId = userId;
        }
        else
        {
            if(userId == GameData.betData.owner_id)
            {
                startOffset.y += 10;
            }
            this.userId = userId;
            playerType = GameData.betData.owner_id == userId ? PlayerType.Master : PlayerType.Client;
        }
    }
    
    void OnDestroy()
    {
        ButtonSet.OnUp -= OnUp;
        ButtonSet.OnDown -= OnDown;
        ButtonSet.OnLeft -= OnLeft;
        ButtonSet.OnRight -= OnRight;
    }
    
    /// <summary>
    /// Server only. It spawns startingLength pieces going left from the head. With the default
    /// offset (-10,-10), the head sits at this object's position + (10,10), then (9,10) and (8,10).
    /// </summary>
    public void StartGame()
    {
        if(!isServer) return;
        
        snakePieces = new List<SnakePiece>();
        for(int i = 0; i < startingLength; i++)
        {
            Vector3 spawnPos = (Vector2)transform.position - startOffset - Vector2.right * i;
            GameObject piece = Instantiate(snakePiecePrefab, spawnPos, Quaternion.identity);
            NetworkServer.Spawn(piece);
            
            SnakePiece snakePiece = piece.GetComponent<SnakePiece>();
            snakePiece.userId = userId;
            snakePieces.Add(snakePiece);
            // Clients learn the piece order from these RPCs, so index 0 on every peer is the head.
            RpcAddSnakePiece(snakePiece.netIdentity);
        }
        isKickstarted = true;
        isDead = false;
    }
    
    [ClientRpc]
    void RpcAddSnakePiece(NetworkIdentity identity)
    {
        SnakePiece piece = identity.GetComponent<SnakePiece>();
        // The server already added the piece in StartGame or Move, so only pure clients append it
        // here.
        if(piece != null && !isServer)
        {
            snakePieces.Add(piece);
        }
    }
    
    void Update()
    {
        // Fixed-step accumulator. A long frame runs several ticks in a row, and leftover time
        // carries into the next frame.
        timer += Time.deltaTime;

        while (timer > minTimeBetweenTicks)
        {
            timer -= minTimeBetweenTicks;
            if(isServer)
            {
                // The host feeds its own input straight into the queue with the current tick, so
                // HandleTick consumes it in the same pass.
                if(isLocalPlayer) OnClientInput(new InputPayload { tick = currentTick, direction = curDirection });
                HandleTick();
            }
            else if(isLocalPlayer)
            {
                ClientHandleTick();
            }
            // Both peers advance currentTick locally. CmdOnClientInput may also push the server's
            // tick forward to catch up with a client.
            currentTick++;
        }

        if(isLocalPlayer)
        {
            ProcessInput();
        }
    }

    void HandleTick()
    {
        if (!isServer)
            return;

        CheckHead();
        
        // Applies every queued input due at or before this tick. Each Move call also advances the
        // step timer, so the snake's speed depends on how many inputs are applied.
        while (inputQueue.Count > 0 && inputQueue.Peek().tick <= currentTick)
        {
            InputPayload input = inputQueue.Dequeue();
            int bufferIndex = input.tick % BUFFER_SIZE;
            StatePayload statePayload = Move(input);
            latestServerState = statePayload;
            stateBuffer[bufferIndex] = statePayload;
        }

        if (!latestServerState.Equals(default(StatePayload)))
        {
            // The state is sent after a short coroutine delay instead of immediately.
            StartCoroutine(SendToClient(latestServerState));
        }
    }
    
    void ClientHandleTick()
    {
        if (!isLocalPlayer)
            return;
            
        // Server reconciliation check
        if (!latestServerState.Equals(default(StatePayload)) && 
            (latestProcessedState.Equals(default(StatePayload)) || !latestServerState.Equals(latestProcessedState)))
        {
            HandleServerReconciliation();
        }

        int bufferIndex = currentTick % BUFFER_SIZE;
        InputPayload input = new InputPayload
        {
            tick = currentTick,
            direction = curDirection
        };
        
        inputBuffer[bufferIndex] = input;
        // Prediction runs the same Move the server uses, so both sides should produce the same
        // positions for the same inputs and timing.
        stateBuffer[bufferIndex] = Move(input);
        OnClientInput(input); // Send to server
    }
    
    IEnumerator SendToServer(InputPayload input)
    {
        yield return new WaitForSeconds(0.02f);
        OnClientInput(input);
    }
    
    IEnumerator SendToClient(StatePayload state)
    {
        yield return new WaitForSeconds(0.02f);
        OnServerState(state);
    }
    
    [Command]
    void CmdOnClientInput(InputPayload input)
    {
        // Rejects negative ticks and ticks more than a buffer length ahead of the server's clock.
        if (input.tick < 0 || input.tick > currentTick + BUFFER_SIZE) return;
        inputQueue.Enqueue(input);
        
        // Process any inputs that are in the past
        while (currentTick < input.tick)
        {
            currentTick++;
            int bufferIndex = currentTick % BUFFER_SIZE;
            
            while (inputQueue.Count > 0)
            {
                if (inputQueue.Peek().tick > currentTick)
                    break;
                    
                InputPayload nextInput = inputQueue.Dequeue();
                StatePayload statePayload = Move(nextInput);
                stateBuffer[bufferIndex] = statePayload;
                latestServerState = statePayload;
            }
        }
    }
    
    public void OnClientInput(InputPayload input)
    {
        if (isServer)
        {
            inputQueue.Enqueue(input);
            return;
        }

        CmdOnClientInput(input);
    }
    
    public void OnServerState(StatePayload state)
    {
        if (isServer)
        {
            // On the server the state is broadcast to all clients. Clients only ever store it.
            RpcOnServerState(state);
            return;
        }

        latestServerState = state;
    }
    
    [ClientRpc]
    void RpcOnServerState(StatePayload state)
    {
        latestServerState = state;
    }
    
    void HandleServerReconciliation()
    {
        // Prevent too frequent reconciliations
        if (Time.time - lastReconciliationTime < MIN_RECONCILIATION_INTERVAL)
        {
            return; // Skip reconciliation if not enough time has passed
        }
        
        latestProcessedState = latestServerState;

        // Bounds checking
        int bufferIndex = latestServerState.tick % BUFFER_SIZE;
        // tick % BUFFER_SIZE is negative for a negative tick, so this guard stops out-of-range
        // indexing.
        if (bufferIndex < 0 || bufferIndex >= BUFFER_SIZE)
            return;

        // Safe check for null references
        if (latestServerState.positions == null || stateBuffer[bufferIndex].positions == null ||
            latestServerState.positions.Length == 0 || stateBuffer[bufferIndex].positions.Length == 0)
            return;

        // Compare the head position for position error
        float positionError = Vector2.Distance(
            latestServerState.positions[0],
            stateBuffer[bufferIndex].positions[0]);

        // Only reconcile if error exceeds threshold for a sufficient number of updates
        if (positionError > ERROR_THRESHOLD)
        {
            errorCounter++;
            if (errorCounter >= MIN_ERROR_COUNT)
            {
                Debug.Log($"Reconciling state - Position error: {positionError:F2}", this.gameObject);

                // Safeguard for array bounds
                int minCount = Mathf.Min(snakePieces.Count, latestServerState.positions.Length);
                
                for (int i = 0; i < minCount; i++)
                {
                    snakePieces[i].transform.position = latestServerState.positions[i];
                    snakePieces[i].direction = latestServerState.directions[i];
                }

                // Update my buffer with the server state
                stateBuffer[bufferIndex] = latestServerState;

                // Replay inputs after the server state
                for (int tick = latestServerState.tick + 1; tick < currentTick; tick++)
                {
                    int replayBufferIndex = tick % BUFFER_SIZE;
                    if (inputBuffer[replayBufferIndex].tick == tick)
                    {
                        StatePayload statePayload = Move(inputBuffer[replayBufferIndex]);
                        stateBuffer[replayBufferIndex] = statePayload;
                    }
                }
                
                // Reset error counter after reconciliation
                errorCounter = 0;
                lastReconciliationTime = Time.time;
            }
        }
        else
        {
            // Decay error counter when states are matching
            errorCounter = Mathf.Max(0, errorCounter - 1);
        }
    }
    
    /// <summary>
    /// Remote snakes on pure clients are not simulated. Their pieces are placed directly from the
    /// latest server state.
    /// </summary>
    void FixedUpdate()
    {
        // Apply server state on non-authoritative clients
        if (!isLocalPlayer && !isServer)
        {
            // Only apply if we have valid server state
            if (!latestServerState.Equals(default(StatePayload)))
            {
                // The loop is bounded by positions only, since Move always builds positions and
                // directions with the same length.
                for (int i = 0; i < snakePieces.Count && i < latestServerState.positions.Length; i++)
                {
                    // Direct position update without interpolation since server manages movement
                    snakePieces[i].transform.position = latestServerState.positions[i];
                    snakePieces[i].direction = latestServerState.directions[i];
                }
            }
        }
    }

    /// <summary>
    /// Changes only curDirection. The snake turns when Move next consumes it, and the sound plays
    /// immediately.
    /// </summary>
    void ChangeDir(Vector2 newDir)
    {
        // Only play sound on input, direction change is processed in the Move method
        SetDir(newDir);
        SFXManager.instance.PlayTurn();
    }

    void SetDir(Vector2 newDir)
    {
        // Prevent moving in the opposite direction
        if (curDirection == -newDir)
            return;
            
        curDirection = newDir;
    }
    
    [Command]
    void CmdChangeDir(Vector2 newDir)
    {
        SetDir(newDir);
    }
    
    void ProcessInput()
    {
        // The else-if chain takes at most one arrow key per frame, checked in the order right,
        // left, up, down.
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            OnRight();
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            OnLeft();
        }
        else if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            OnUp();
        }
        else if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            OnDown();
        }
    }
    
    void OnRight() { ChangeDir(Vector2.right); }
    void OnLeft() { ChangeDir(-Vector2.right); }
    void OnUp() { ChangeDir(Vector2.up); }
    void OnDown() { ChangeDir(-Vector2.up); }
    
    /// <summary>
    /// Score is a SyncVar, so the increment made on the server reaches clients and fires
    /// OnScoreChange there. The RPC plays the crunch sound on clients.
    /// </summary>
    public void AddScore(int amount = 1)
    {
        Score = Score + amount;
        
        if (isServer)
        {
            RpcOnScore();
            return;
        }

        OnScore();
    }
    
    [ClientRpc]
    void RpcOnScore()
    {
        OnScore();
    }
    
    void OnScoreChange(int oldScore, int newScore)
    {
        // Hook runs when Score changes and tells the manager whether it belongs to the local
        // player.
        NetGameManager.instance.UpdateScore(isLocalPlayer, newScore);
    }
    
    void OnScore() { SFXManager.instance.PlayCrunch(); }
    
    StatePayload Move(InputPayload input)
    {
        // Not time for a step yet. With the default 0.2 s interval, twelve decrements of 1/60 pass
        // before the snake moves again.
        if (moveTimer > 0)
        {
            moveTimer -= minTimeBetweenTicks;
        }
        else if(snakePieces.Count > 0)
        {
            moveTimer = movingInterval;
            
            // Prevent 180-degree turns
            if (input.direction == -snakePieces[0].direction)
            {
                input.direction = snakePieces[0].direction; // Keep the current direction if trying to reverse
            }

            Vector2 nextPos = snakePieces[0].transform.position;
            // The old tail position is kept so a new piece can be dropped exactly where the tail
            // was.
            Vector2 prevPos = snakePieces[snakePieces.Count - 1].transform.position;
            
            // Move pieces head->tail
            for(int i = snakePieces.Count - 1; i > 0; i--)
            {
                Vector3 dir = (snakePieces[i - 1].transform.position - snakePieces[i].transform.position).normalized;
                snakePieces[i].direction = dir;
                snakePieces[i].isHead = false;
                snakePieces[i].transform.position = snakePieces[i - 1].transform.position;
            }
            
            // Add new piece
            if(queueNewPiece)
            {
                GameObject newPiece = Instantiate(snakePiecePrefab, prevPos, Quaternion.identity);
                NetworkServer.Spawn(newPiece);
                
                SnakePiece piece = newPiece.GetComponent<SnakePiece>();
                piece.userId = userId;
                
                snakePieces.Add(piece);
                RpcAddSnakePiece(piece.netIdentity);
                SFXManager.instance.PlayCrunch();
                AddScore();
                queueNewPiece = false;
            }
            
            // Move Head
            snakePieces[0].transform.position = nextPos +  input.direction;
            snakePieces[0].direction = input.direction;
            snakePieces[0].isHead = true;
            
            // Wall wrapping left right
            if(snakePieces[0].transform.position.x > rightEdge)
            {
                snakePieces[0].transform.position = new Vector2(leftEdge, snakePieces[0].transform.position.y);
            }
            else if (snakePieces[0].transform.position.x < leftEdge)
            {
                snakePieces[0].transform.position = new Vector2(rightEdge, snakePieces[0].transform.position.y);
            }
            
            // Wall wrapping top bottom
            if(snakePieces[0].transform.position.y > topEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, botEdge);
            }
            else if (snakePieces[0].transform.position.y < botEdge)
            {
                snakePieces[0].transform.position = new Vector2(snakePieces[0].transform.position.x, topEdge);
            }
        }
        
        // Snapshot of all pieces after the step, or unchanged if no step happened. It is tagged
        // with currentTick rather than the input's tick.
        Vector2[] positions = new Vector2[snakePieces.Count];
        Vector2[] directions = new Vector2[snakePieces.Count];
        for (int i = 0; i < snakePieces.Count; i++)
        {
            positions[i] = snakePieces[i].transform.position;
            directions[i] = snakePieces[i].direction;
        }
        
        return new StatePayload()
        {
            tick = currentTick,
            positions = positions,
            directions = directions
        };
    }
     
    void CheckHead()
    {
        if (snakePieces.Count == 0) return;

        // The radius matches the sphere drawn in OnDrawGizmos. Any SnakePiece other than the head
        // itself counts as a crash, whether it belongs to this snake or another.
        var hits = Physics2D.OverlapCircleAll(snakePieces[0].transform.position, 0.25f);
        foreach(var hit in hits)
        {
            if (hit.GetComponent<SnakePiece>() != null && hit.transform != snakePieces[0].transform)
            {
                Debug.Log("Crashed into " + hit.name, this.gameObject);
                isDead = true;
                // GameOver receives the opposite player type from this snake's own.
                NetGameManager.instance.GameOver(playerType == PlayerType.Master ? PlayerType.Client : PlayerType.Master);
                SFXManager.instance.PlayDeath();
            }
            
            if (hit.GetComponent<Fruit>() != null)
            {
                // Growth is deferred to the next step of Move, where the piece spawns at the old
                // tail position.
                queueNewPiece = true;
                NetGameManager.instance.DestroyFruit(hit.transform.position);
            }
        }
    }
    
   void OnDrawGizmos()
    {
        // Editor-only view of the wrap area and the head's collision circle.
        Gizmos.DrawWireCube(transform.position, new Vector3(fieldSize.x, fieldSize.y));
        
        if (snakePieces.Count > 0)
        {
            Gizmos.DrawWireSphere(snakePieces[0].transform.position, 0.25f);
        }
    }
}
