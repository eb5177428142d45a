/*
 * Runs the authoritative cube physics for a Godot multiplayer session and exposes it to external
 * programs over raw TCP. On the server, rigid-body cubes are kept in _cubes and their changed
 * transforms are pushed to peers by RPC every physics frame; peers hold frozen copies that only
 * follow those RPCs. TCP clients authenticate with a shared password, then send JSON commands
 * framed by an end marker. Scene-changing commands are queued and run on the main thread at the
 * end of _PhysicsProcess. Joints and bones link cube pairs and are drawn as cylinders re-posed
 * each frame; removals all funnel into CleanupCube.
 */
using Godot;
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using Timer = Godot.Timer;

public partial class CubeSyncServer : Node
{
    /// <summary>
    /// Every cube the node knows about, keyed by its node name. On the server these are simulated
    /// bodies; on peers they are frozen copies created by SyncCreateCube. Names are the only
    /// identity shared between server, peers and TCP clients, so every RPC and command refers to
    /// cubes by these keys.
    /// </summary>
    private Dictionary<string, RigidBody3D> _cubes = new Dictionary<string, RigidBody3D>();
    private static string SHARED_PASSWORD => Global.SharedPassword;
    /// <summary>
    /// Sync thresholds used by _PhysicsProcess: a cube is re-sent only when it has moved at least
    /// 0.01 units or its Euler rotation in degrees has changed by a vector length of at least 0.5
    /// since the last send.
    /// </summary>
    private const float POSITION_THRESHOLD = 0.01f;
    private const float ROTATION_THRESHOLD = 0.5f;
    /// <summary>
    /// Transform last broadcast for each cube name, compared against the current transform to
    /// decide whether a new SyncCubeTransform is needed. Entries are removed together with their
    /// cube so a recreated name starts with a forced sync.
    /// </summary>
    private Dictionary<string, (Vector3 pos, Vector3 rot)> _lastSyncData
    = new Dictionary<string, (Vector3, Vector3)>();
    /// <summary>
    /// Marker that ends every TCP message in both directions; ReadLoopAsync splits incoming text on
    /// it and SendStringAsync appends it to every reply.
    /// </summary>
    private string endOfMsg = "<???DONE???---";
    /// <summary>
    /// Connected TCP clients and their per-connection state. It is read and written from the accept
    /// task, each client's read task and the main thread, so every access here takes a lock on the
    /// dictionary itself.
    /// </summary>
    private Dictionary<TcpClient, TcpClientInfo> _tcpClients
    = new Dictionary<TcpClient, TcpClientInfo>();
    /// <summary>
    /// Work handed from TCP tasks to the main thread. Godot scene nodes are touched from these
    /// actions, which ProcessQueuedActions drains once per physics frame.
    /// </summary>
    private ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
    private TcpListener _tcpListener;
    private bool _tcpServerRunning = false;
    private CancellationTokenSource _tcpCancelSource;
    private System.Collections.Generic.Dictionary<string, Skeleton3D> _skeletons = new System.Collections.Generic.Dictionary<string, Skeleton3D>();
    private System.Collections.Generic.Dictionary<string, int> _lastBoneIndices = new System.Collections.Generic.Dictionary<string, int>();
    private System.Collections.Generic.List<string> _skeletonNames = new System.Collections.Generic.List<string>();
    private System.Collections.Generic.Dictionary<string, Godot.Node> _jointVisuals = new System.Collections.Generic.Dictionary<string, Godot.Node>();
    /// <summary>
    /// Recursively counts a node and all its descendants, the node itself included; a root with two
    /// children that each have one child gives 1 + 2 + 2 = 5.
    /// </summary>
    private int CountSceneNodes(Node node)
    {
        int count = 1; // count this node
        foreach (Node child in node.GetChildren())
            count += CountSceneNodes(child);
        return count;
    }
    /// <summary>
    /// Per-connection state for one TCP client. PartialBuffer holds decoded text received after the
    /// last end marker, waiting for the rest of its message. Authenticated stays false until the
    /// first message matches the shared password. OwnedCubeName is set by spawn_cube and is the
    /// cube that force, physics, state and reset commands act on; OwnedBallName is set by
    /// throw_ball and cleared when the ball times out, limiting each client to one ball at a time.
    /// </summary>
    private class TcpClientInfo
    {
        public TcpClient Client;
        public bool Authenticated;
        public string PartialBuffer = "";

        // For linking ball physics properties:
        public string OwnedCubeName = null;
        public string OwnedBallName = null;
    }

    /// <summary>
    /// Adds a repeating one-second timer as a child so its ticks run OnConnectionMonitorTimeout on
    /// the main thread; the timer lives as long as this node.
    /// </summary>
    private void StartConnectionMonitorTimer()
    {
        var timer = new Timer();
        timer.WaitTime = 1.0f; // Check every 1 second
        timer.OneShot = false;
        timer.Autostart = true;
        timer.Timeout += OnConnectionMonitorTimeout;
        AddChild(timer);
    }

    // Connection monitor timer callback - Cleans up disconnected clients
    private void OnConnectionMonitorTimeout()
    {
        var clientsToRemove = new List<TcpClient>();

        lock (_tcpClients)
        {
            foreach (var kvp in _tcpClients)
            {
                TcpClient client = kvp.Key;

                try
                {
                    if (!client.Connected)
                    {
                        clientsToRemove.Add(client);
                    }
                }
                catch
                {
                    clientsToRemove.Add(client);
                }
            }
        }

        // Clean up dead clients
        foreach (var client in clientsToRemove)
        {
            GD.Print($"[Monitor] Cleaning up dead client {client.Client.RemoteEndPoint}");
            DisconnectTcpClient(client);
        }

        // Force full cleanup if the server is no longer running
        if (!_tcpServerRunning)
        {
            lock (_tcpClients)
            {
                _tcpClients.Clear();
            }
        }

        // Force garbage collection
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Only the server may create authoritative cubes. Builds a 5×5×5 grid, 125 cubes, with corners
    /// at 0 and 20 on each axis because coordinates step by 5 units; each cube is broadcast to
    /// peers through CreateCube.
    /// </summary>
    public void SpawnInitialCubes()
    {
        if (!Multiplayer.IsServer())
        {
            GD.PrintErr("SpawnInitialCubes called, but we're not the server!");
            return;
        }

        GD.Print("Spawning initial 5x5x5 cube grid (CubeSyncServer).");

        int gridSize = 5;
        float spacing = 5.0f;

        for (int x = 0; x < gridSize; x++)
        {
            for (int y = 0; y < gridSize; y++)
            {
                for (int z = 0; z < gridSize; z++)
                {
                    var pos = new Vector3(x * spacing, y * spacing, z * spacing);
                    CreateCube(pos, Vector3.Zero);
                }
            }
        }
    }

    /// <summary>
    /// Subscribes to new peer connections so late joiners receive existing cubes, joints and bones.
    /// The debug timer is not one-shot, so it prints the cube count every five seconds. The
    /// client-side visual dictionaries are created here rather than at declaration, so the
    /// Sync*Visual RPCs and UpdateClientVisuals rely on _Ready having run first.
    /// </summary>
    public override void _Ready()
    {
        Multiplayer.PeerConnected += OnPeerConnected;

        if (Global.MonitorMode)
        {
            GD.Print("MonitorMode is enabled, starting resource monitor timer.");
            StartResourceMonitorTimer();
        }
        var dbgTimer = new Timer();
        dbgTimer.WaitTime = 5.0;
        dbgTimer.Autostart = true;
        dbgTimer.Timeout += PrintDebugInfo;
        AddChild(dbgTimer);
        _clientActiveJoints = new Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)>();
        _clientActiveBones = new Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)>();
    }
    /// <summary>
    /// Repeating one-second timer driving OnResourceMonitorTimeout; each call adds another timer,
    /// so calling it twice doubles the reports.
    /// </summary>
    private void StartResourceMonitorTimer()
    {
        var timer = new Timer();
        timer.WaitTime = 1.0f;  // Check every second (adjust as needed)
        timer.OneShot = false;
        timer.Autostart = true;
        timer.Timeout += OnResourceMonitorTimeout;
        AddChild(timer);
    }

    /// <summary>
    /// Recursive count of nodes assignable to T in the subtree rooted at node, the root included if
    /// it matches.
    /// </summary>
    private int CountNodesOfType<T>(Node node) where T : Node
    {
        int count = 0;
        if (node is T) count++;
        foreach (Node child in node.GetChildren())
        {
            count += CountNodesOfType<T>(child);
        }
        return count;
    }

    /// <summary>
    /// Prints a snapshot of collection sizes and scene size for leak hunting. The client count is
    /// read under the lock because TCP tasks change it; the other collections are main-thread only.
    /// Managed memory is converted from bytes to mebibytes, so 52,428,800 bytes prints as 50.00 MB.
    /// A full blocking garbage collection follows each report.
    /// </summary>
    private void OnResourceMonitorTimeout()
    {
        int clientCount;
        lock (_tcpClients)
        {
            clientCount = _tcpClients.Count;
        }

        int cubeCount = _cubes.Count;
        int syncDataCount = _lastSyncData.Count;
        int mainThreadActionsCount = _mainThreadActions.Count;
        int nodeCount = CountSceneNodes(GetTree().Root);
        int timerCount = CountNodesOfType<Timer>(GetTree().Root);
        long memoryBytes = System.GC.GetTotalMemory(false);
        double memoryMB = memoryBytes / (1024.0 * 1024.0);

        GD.Print($"[Monitor] TCPClients: {clientCount}, Cubes: {cubeCount}, LastSyncData: {syncDataCount}, " +
                 $"MainThreadActions: {mainThreadActionsCount}, Scene Nodes: {nodeCount}, Timer Nodes: {timerCount}, " +
                 $"Managed Memory: {memoryMB:F2} MB");

        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }
    private void PrintDebugInfo()
    {
        GD.Print($"🟦 Total Cubes: {_cubes.Count}");
    }

    /// <summary>
    /// Server-only creation of an unowned cube: the server instance is simulated, registered under
    /// its generated name and announced to all peers with the three-argument SyncCreateCube.
    /// </summary>
    public void CreateCube(Vector3 position, Vector3 rotation)
    {
        if (Multiplayer.IsServer())
        {
            var cube = CreateCubeInstance(position, rotation, isServer: true);
            string cubeName = cube.Name;
            _cubes[cubeName] = cube;

            Rpc(nameof(SyncCreateCube), cubeName, position, rotation);
        }
        else
        {
            GD.PrintErr("CreateCube called, but we're not the server!");
        }
    }

    /// <summary>
    /// Same as the unowned overload but tags the cube with owner_id metadata and sends it to peers,
    /// so OnPeerConnected can later replay the owner to late joiners.
    /// </summary>
    public void CreateCube(Vector3 position, Vector3 rotation, long ownerId)
    {
        if (Multiplayer.IsServer())
        {
            var cube = CreateCubeInstance(position, rotation, isServer: true);
            string cubeName = cube.Name;
            _cubes[cubeName] = cube;

            cube.SetMeta("owner_id", ownerId);

            Rpc(nameof(SyncCreateCube), cubeName, position, rotation, ownerId);
        }
        else
        {
            GD.PrintErr("CreateCube called, but we're not the server!");
        }
    }

    /// <summary>
    /// Builds a cube body with a unit box collider and box mesh and adds it as a child of this
    /// node. The name is a fresh GUID, which callers may overwrite with a shared name. Client
    /// copies start asleep. The spawn position is stored as metadata so ResetClientCube and
    /// ResetAICubes can move the cube back to where it first appeared.
    /// </summary>
    private RigidBody3D CreateCubeInstance(Vector3 position, Vector3 rotation, bool isServer)
    {
        var body = new RigidBody3D
        {
            Name = Guid.NewGuid().ToString(),
            GlobalPosition = position,
            RotationDegrees = rotation,
            Sleeping = !isServer
        };

        body.SetMeta("spawn_position", position);

        body.Set("multiplayer/active", false);

        var collider = new CollisionShape3D
        {
            Shape = new BoxShape3D()
        };
        collider.Set("multiplayer/active", false);

        body.AddChild(collider);

        var mesh = new MeshInstance3D
        {
            Mesh = new BoxMesh()
        };
        mesh.Set("multiplayer/active", false);
        body.AddChild(mesh);

        AddChild(body);
        return body;
    }

    /// <summary>
    /// Runs on the main thread as a queued action for reset_position. Only the client's own cube
    /// moves: position goes back to its spawn point and both velocities are zeroed, while rotation
    /// is kept and broadcast unchanged. A client without a cube, or whose cube is gone, just gets
    /// an error logged.
    /// </summary>
    private void ResetClientCube(TcpClient client)
    {
        TcpClientInfo clientInfo;
        lock (_tcpClients)
        {
            if (!_tcpClients.TryGetValue(client, out clientInfo))
            {
                GD.PrintErr("[TCP] ResetClientCube: Client not found in dictionary.");
                return;
            }
        }

        if (string.IsNullOrEmpty(clientInfo.OwnedCubeName))
        {
            GD.PrintErr($"[TCP] ResetClientCube: Client {client.Client.RemoteEndPoint} does not own a cube.");
            return;
        }

        if (_cubes.TryGetValue(clientInfo.OwnedCubeName, out RigidBody3D cube))
        {
            if (cube.HasMeta("spawn_position"))
            {
                Vector3 spawnPos = (Vector3)cube.GetMeta("spawn_position");

                cube.GlobalPosition = spawnPos;
                cube.LinearVelocity = Vector3.Zero;
                cube.AngularVelocity = Vector3.Zero;

                // Broadcast reset
                Rpc(nameof(SyncCubeTransform), cube.Name, cube.GlobalPosition, cube.RotationDegrees);

                GD.Print($"[TCP] Reset cube {cube.Name} for client {client.Client.RemoteEndPoint} to spawn position {spawnPos}");
            }
            else
            {
                GD.PrintErr($"[TCP] Cube {cube.Name} is missing spawn_position metadata.");
            }
        }
        else
        {
            GD.PrintErr($"[TCP] ResetClientCube: Owned cube {clientInfo.OwnedCubeName} not found.");
        }
    }

    /// <summary>
    /// Returns every cube in _cubes to its spawn position, not only a subset, because every cube
    /// made by CreateCubeInstance carries spawn_position metadata. Rotation is left as it is;
    /// velocities are cleared so the cube does not keep drifting after the jump.
    /// </summary>
    public void ResetAICubes()
    {
        GD.Print("Resetting AI cube positions...");

        foreach (var kvp in _cubes)
        {
            RigidBody3D cube = kvp.Value;

            if (cube.HasMeta("spawn_position"))
            {
                Vector3 spawnPos = (Vector3)cube.GetMeta("spawn_position");

                cube.GlobalPosition = spawnPos;
                cube.LinearVelocity = Vector3.Zero;
                cube.AngularVelocity = Vector3.Zero;

                // Broadcast reset
                Rpc(nameof(SyncCubeTransform), cube.Name, cube.GlobalPosition, cube.RotationDegrees);

                GD.Print($"Cube {cube.Name} reset to spawn position {spawnPos}");
            }
            else
            {
                GD.PrintErr($"Cube {cube.Name} missing spawn_position metadata.");
            }
        }
    }

    /// <summary>
    /// Peer-side creation of a cube copy announced by the server. The server skips it, and an
    /// already known name is ignored so a repeated announcement does not duplicate the cube. The
    /// copy is frozen static with zero gravity so it never simulates on its own and moves only
    /// through SyncCubeTransform. The local GUID name from CreateCubeInstance is replaced by the
    /// server's name so later RPCs can find it.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncCreateCube(string cubeName, Vector3 position, Vector3 rotation)
    {
        if (!Multiplayer.IsServer())
        {
            if (!_cubes.ContainsKey(cubeName))
            {
                var cube = CreateCubeInstance(position, rotation, isServer: false);
                cube.Name = cubeName;
                cube.Freeze = true;
                cube.FreezeMode = RigidBody3D.FreezeModeEnum.Static;
                cube.GravityScale = 0;
                _cubes[cubeName] = cube;
            }
        }
    }

    /// <summary>
    /// Owner-tagged variant of the peer-side creation; identical except that owner_id metadata is
    /// copied onto the local cube.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncCreateCube(string cubeName, Vector3 position, Vector3 rotation, long ownerId)
    {
        if (!Multiplayer.IsServer())
        {
            if (!_cubes.ContainsKey(cubeName))
            {
                var cube = CreateCubeInstance(position, rotation, isServer: false);
                cube.Name = cubeName;
                cube.SetMeta("owner_id", ownerId);
                cube.Freeze = true;
                cube.FreezeMode = RigidBody3D.FreezeModeEnum.Static;
                cube.GravityScale = 0;
                _cubes[cubeName] = cube;
            }
        }
    }

    /// <summary>
    /// Authority mode limits callers to the multiplayer authority. The dictionary entry is removed
    /// first so no later transform RPC can reach the node while it is being freed; detaching from
    /// the parent takes it out of the scene at once instead of at the end of the frame.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void RemoveCubeFromClient(string cubeName)
    {
        if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
        {
            _cubes.Remove(cubeName);
            if (GodotObject.IsInstanceValid(cube))
            {
                if (cube.GetParent() != null)
                {
                    cube.GetParent().RemoveChild(cube);
                }
                cube.QueueFree();
            }
            GD.Print($"[Client] Removed cube {cubeName}");
        }
    }

    /// <summary>
    /// On the server each cube is compared with its last broadcast transform and re-sent only when
    /// it has moved past a threshold; a cube with no previous entry is always sent. For example, a
    /// shift of 0.005 units with a 0.2 degree turn is skipped, while 0.02 units is sent regardless
    /// of rotation. Queued TCP actions run last, so their effects reach peers on the next frame
    /// unless the action sends its own RPC.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (Multiplayer.IsServer())
        {
            foreach (var kvp in _cubes)
            {
                RigidBody3D cube = kvp.Value;
                var name = cube.Name;
                var pos = cube.GlobalPosition;
                var rot = cube.RotationDegrees;

                bool shouldSync = true;

                if (_lastSyncData.TryGetValue(name, out var prev))
                {
                    float posDiff = pos.DistanceTo(prev.pos);
                    float rotDiff = (rot - prev.rot).Length();
                    if (posDiff < POSITION_THRESHOLD && rotDiff < ROTATION_THRESHOLD)
                    {
                        shouldSync = false;
                    }
                }

                if (shouldSync)
                {
                    _lastSyncData[name] = (pos, rot);
                    Rpc(nameof(SyncCubeTransform), name, pos, rot);
                }
            }
            UpdateJointVisuals();
            UpdateBoneVisuals();
        }
        else
        {
            UpdateClientVisuals(_clientActiveJoints, "joint");
            UpdateClientVisuals(_clientActiveBones, "bone");
        }
        // Process main-thread actions (from TCP)
        ProcessQueuedActions();
    }
    /// <summary>
    /// Server-side bone cylinders run from cube centre to cube centre. A pair with any freed member
    /// is dropped and its mesh freed; removal happens after the loop because the dictionary cannot
    /// change while enumerated. For cubes at (0,0,0) and (0,4,0) the mesh sits at (0,2,0) with
    /// height 4. The mesh's local Y, the cylinder axis, is aligned to the pair direction; the
    /// helper axis switches from Right to Forward when the direction is almost parallel to it,
    /// where the cross product would collapse.
    /// </summary>
    private void UpdateBoneVisuals()
    {
        var toRemove = new System.Collections.Generic.List<string>();

        foreach (var kvp in _activeBones)
        {
            string boneName = kvp.Key;
            var (cubeA, cubeB, meshInstance) = kvp.Value;
            if (!GodotObject.IsInstanceValid(cubeA) || !GodotObject.IsInstanceValid(cubeB) || !GodotObject.IsInstanceValid(meshInstance))
            {
                if (GodotObject.IsInstanceValid(meshInstance))
                {
                    meshInstance.GetParent()?.RemoveChild(meshInstance);
                    meshInstance.QueueFree();
                }
                toRemove.Add(boneName);
                continue;
            }
            Vector3 posA = cubeA.GlobalPosition;
            Vector3 posB = cubeB.GlobalPosition;
            float boneLength = posA.DistanceTo(posB);
            // Coincident cubes give no usable direction, so the visual keeps its last pose.
            if (boneLength < 1e-3f)
                continue;
            Vector3 midpoint = (posA + posB) * 0.5f;
            Vector3 direction = (posB - posA).Normalized();
            Vector3 yAxis = direction;
            Vector3 arbitrary = Vector3.Right;
            if (Mathf.Abs(yAxis.Dot(arbitrary)) > 0.99f)
                arbitrary = Vector3.Forward;
            Vector3 zAxis = arbitrary.Cross(yAxis).Normalized();
            Vector3 xAxis = yAxis.Cross(zAxis).Normalized();
            Basis boneBasis = new Basis(xAxis, yAxis, zAxis);
            Transform3D boneTransform = new Transform3D(boneBasis, midpoint);
            meshInstance.GlobalTransform = boneTransform;
            if (meshInstance.Mesh is CylinderMesh cyl)
            {
                cyl.Height = boneLength;
            }
        }
        foreach (var key in toRemove)
        {
            _activeBones.Remove(key);
        }
    }

    /// <summary>
    /// Server-side joint cylinders span only the gap between cube surfaces, assuming each cube
    /// extends half a unit from its centre. For cubes at (0,0,0) and (3,0,0) the ends are 0.5 and
    /// 2.5, so the cylinder has length 2 with its centre at x = 1.5. Its Y axis follows the gap;
    /// because that axis is parallel to (1,0,0) here, the helper axis becomes (0,0,1), giving x
    /// axis (0,1,0) and z axis (0,0,1).
    /// </summary>
    private void UpdateJointVisuals()
    {
        var toRemove = new System.Collections.Generic.List<string>();

        foreach (var kvp in _activeJoints)
        {
            string jointName = kvp.Key;
            var (cubeA, cubeB, meshInstance) = kvp.Value;

            if (!GodotObject.IsInstanceValid(cubeA) || !GodotObject.IsInstanceValid(cubeB) || !GodotObject.IsInstanceValid(meshInstance))
            {
                if (GodotObject.IsInstanceValid(meshInstance))
                {
                    meshInstance.GetParent()?.RemoveChild(meshInstance);
                    meshInstance.QueueFree();
                }
                toRemove.Add(jointName);
                continue;
            }

            Vector3 aPos = cubeA.GlobalTransform.Origin;
            Vector3 bPos = cubeB.GlobalTransform.Origin;

            float cubeRadius = 0.5f;

            Vector3 dir = bPos - aPos;
            float distance = dir.Length();
            if (distance < 0.0001f)
                continue;

            dir /= distance;

            Vector3 aSurface = aPos + dir * cubeRadius;
            Vector3 bSurface = bPos - dir * cubeRadius;

            Vector3 cylinderDir = bSurface - aSurface;
            float cylinderLength = cylinderDir.Length();
            // Cubes one unit apart or closer leave no gap between surfaces; this check only skips
            // a gap of almost exactly zero.
            if (cylinderLength < 0.0001f)
                continue;

            Vector3 jointMidpoint = aSurface + cylinderDir * 0.5f;
            cylinderDir = cylinderDir.Normalized();

            Vector3 yAxis = cylinderDir;
            Vector3 arbitrary = new Vector3(1, 0, 0);
            if (Mathf.Abs(yAxis.Dot(arbitrary)) > 0.99f)
                arbitrary = new Vector3(0, 0, 1);

            Vector3 xAxis = arbitrary.Cross(yAxis).Normalized();
            Vector3 zAxis = yAxis.Cross(xAxis).Normalized();

            Basis jointBasis = new Basis(xAxis, yAxis, zAxis);

            Transform3D t = new Transform3D(jointBasis, jointMidpoint);
            meshInstance.GlobalTransform = t;

            if (meshInstance.Mesh is CylinderMesh cyl)
            {
                cyl.Height = cylinderLength;
            }
        }

        foreach (var key in toRemove)
        {
            _activeJoints.Remove(key);
        }
    }

    /// <summary>
    /// Runs every queued action on the main thread. The loop keeps dequeuing until the queue is
    /// empty, so actions enqueued by running actions, as HandleHingeParam does, run in the same
    /// pass. An exception thrown by an action propagates out of _PhysicsProcess and leaves the
    /// remaining actions for the next frame.
    /// </summary>
    private void ProcessQueuedActions()
    {
        while (_mainThreadActions.TryDequeue(out var action))
            action();
    }

    /// <summary>
    /// Authority-only transform update for peer copies; unknown names are ignored, so an update
    /// that arrives before its cube exists is dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void SyncCubeTransform(string cubeName, Vector3 position, Vector3 rotation)
    {
        if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
        {
            cube.GlobalPosition = position;
            cube.RotationDegrees = rotation;
        }
    }

    /// <summary>
    /// Brings a newly connected peer up to date with targeted RPCs. Cubes go first because the
    /// joint and bone visual handlers look both cubes up in _cubes and give up if either is
    /// missing. The four-argument creation is used only when owner_id is nonzero; a missing tag
    /// reads as 0 and takes the unowned path.
    /// </summary>
    private void OnPeerConnected(long id)
    {
        if (Multiplayer.IsServer())
        {
            GD.Print($"[CubeSyncServer] OnPeerConnected: {id}. Syncing existing cubes...");
            foreach (var kvp in _cubes)
            {
                RigidBody3D cube = kvp.Value;
                string cubeName = cube.Name;
                Vector3 pos = cube.GlobalPosition;
                Vector3 rot = cube.RotationDegrees;
                long ownerId = cube.HasMeta("owner_id") ? (long)cube.GetMeta("owner_id") : 0;
                if (ownerId != 0)
                {
                    RpcId(id, nameof(SyncCreateCube), cubeName, pos, rot, ownerId);
                }
                else
                {
                    RpcId(id, nameof(SyncCreateCube), cubeName, pos, rot);
                }
            }
            foreach (var kvp in _activeJoints)
            {
                string jointName = kvp.Key;
                var (cubeA, cubeB, _) = kvp.Value;
                RpcId(id, nameof(SyncCreateJointVisual), jointName, cubeA.Name, cubeB.Name);
            }
            foreach (var kvp in _activeBones)
            {
                string boneName = kvp.Key;
                var (cubeA, cubeB, _) = kvp.Value;
                RpcId(id, nameof(SyncCreateBoneVisual), boneName, cubeA.Name, cubeB.Name);
            }
        }
    }

    /// <summary>
    /// Lets a Godot peer ask the server for an owned cube. Any peer may call it, but only the
    /// server instance acts: it builds the cube, tags the owner and announces it to everyone.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    public void HandleClientCubeRequest(Vector3 position, Vector3 rotation, long ownerId)
    {
        GD.Print($"HandleClientCubeRequest -> IsServer? {Multiplayer.IsServer()}  pos={position} rot={rotation}");
        if (!Multiplayer.IsServer())
        {
            GD.Print("Ignoring request because this instance is not server.");
            return;
        }

        var cube = CreateCubeInstance(position, rotation, isServer: true);
        string cubeName = cube.Name;
        _cubes[cubeName] = cube;

        cube.SetMeta("owner_id", ownerId);

        Rpc(nameof(SyncCreateCube), cubeName, position, rotation, ownerId);
    }

    /// <summary>
    /// Opens the TCP listener on every local interface and starts accepting on a thread-pool task.
    /// The running flag is set only after the listener has started, so a failed bind leaves the
    /// server stopped and a later call may retry. The cancellation token is shared with every read
    /// loop, so cancelling it ends them all.
    /// </summary>
    public void StartTcpServer(int port)
    {
        if (_tcpServerRunning)
        {
            GD.PrintErr("TCP server already running!");
            return;
        }

        try
        {
            _tcpListener = new TcpListener(System.Net.IPAddress.Any, port);
            _tcpListener.Start();
            _tcpCancelSource = new CancellationTokenSource();
            CancellationToken token = _tcpCancelSource.Token;
            _tcpServerRunning = true;
            GD.Print($"[CubeSyncServer] TCP server started on port {port}.");

            // Start the accept loop on a background task
            Task.Run(() => AcceptLoopAsync(token));
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error starting TCP server: {e}");
        }
    }

    /// <summary>
    /// Cancels first so accept and read loops stop taking new work, then disconnects clients from a
    /// snapshot of the keys, because DisconnectTcpClient removes entries from the same dictionary.
    /// Stopping the listener makes the pending accept fail; since the token is already cancelled,
    /// the accept loop exits after that failure instead of retrying.
    /// </summary>
    public void StopTcpServer()
    {
        if (!_tcpServerRunning) return;
        _tcpServerRunning = false;

        try
        {
            _tcpCancelSource?.Cancel();

            // Get list of clients before we start disconnecting
            TcpClient[] clients;
            lock (_tcpClients)
            {
                clients = _tcpClients.Keys.ToArray();
            }

            // Disconnect all clients
            foreach (var client in clients)
            {
                DisconnectTcpClient(client);
            }

            // Final cleanup
            _tcpListener?.Stop();
            _tcpCancelSource?.Dispose();
            _tcpListener = null;
            _tcpCancelSource = null;

            GD.Print("[TCP] Server stopped and all clients disconnected.");
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error stopping TCP server: {e}");
        }
    }

    /// <summary>
    /// Accepts connections until cancelled. The accept itself does not take the token, so
    /// cancellation is noticed only after an accept completes or fails; the re-check after it keeps
    /// a connection that arrives during shutdown from being registered. A disposed listener ends
    /// the loop, and any other error waits a second before retrying so a persistent failure does
    /// not spin.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var newClient = await _tcpListener.AcceptTcpClientAsync();
                if (ct.IsCancellationRequested)
                    break;

                var clientInfo = new TcpClientInfo { Client = newClient, Authenticated = false };
                lock (_tcpClients)
                {
                    _tcpClients[newClient] = clientInfo;
                }
                GD.Print($"[TCP] Client connected from {newClient.Client.RemoteEndPoint}");

                // Read from this client on its own task so the accept loop is not blocked.
                _ = Task.Run(() => ReadLoopAsync(newClient, ct));
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception e)
            {
                GD.PrintErr($"[TCP] AcceptLoop error: {e.Message}");
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Reads one client until EOF, error, cancellation or removal from _tcpClients. The decoder is
    /// kept across reads so a multi-byte UTF-8 character split between two chunks is still decoded
    /// correctly, and chars is sized for the largest decode of a full buffer. Complete messages are
    /// cut out at each end marker and processed in order, awaited one by one, so a client's
    /// commands never overlap.
    /// </summary>
    private async Task ReadLoopAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        byte[] buffer = new byte[1024];
        var decoder = Encoding.UTF8.GetDecoder();
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int bytesRead = 0;
                try
                {
                    // Passing the token makes cancellation abort a pending read; the resulting
                    // exception is caught below and ends the loop.
                    bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                    if (bytesRead == 0)
                    {
                        GD.Print($"[TCP] Client {client.Client.RemoteEndPoint} disconnected (EOF)");
                        break;
                    }
                }
                catch
                {
                    break;
                }

                string rawData = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));

                TcpClientInfo info;
                lock (_tcpClients)
                {
                    // The client may already have been removed, for example after a failed
                    // password or by a monitor sweep; the loop then stops reading.
                    if (!_tcpClients.TryGetValue(client, out info))
                        break;
                }

                info.PartialBuffer += rawData;

                // Framing example: if PartialBuffer holds "A" + marker + "B" + marker + "C", two
                // passes yield messages "A" and "B" and leave "C" waiting for its marker in a
                // later read.
                while (true)
                {
                    int markerIndex = info.PartialBuffer.IndexOf(endOfMsg);
                    if (markerIndex < 0)
                        break;

                    string message = info.PartialBuffer.Substring(0, markerIndex).Trim();
                    info.PartialBuffer = info.PartialBuffer.Substring(markerIndex + endOfMsg.Length);

                    await ProcessClientLineAsync(client, message);
                }
            }
            DisconnectTcpClient(client);
        }
        catch (Exception e)
        {

            GD.PrintErr($"[TCP] ReadLoop error: {e}");

        }
        finally
        {
            // Runs on every exit path, including exceptions; DisconnectTcpClient only touches
            // dictionary state when the client is still registered.
            DisconnectTcpClient(client);
        }
    }

    /// <summary>
    /// Removes the client's entry and, if it owned a cube, queues that cube's removal on the main
    /// thread, where _cubes and the scene tree are changed. Unlike CleanupCube, this path does not
    /// remove joints or bones attached to the cube. The stream is closed only while the socket
    /// still reports connected; close and dispose failures are logged rather than thrown.
    /// </summary>
    private async Task HandleClientDisconnectionAsync(TcpClient client)
    {
        string cubeName = null;

        // 1. Clean up client info first
        lock (_tcpClients)
        {
            if (_tcpClients.TryGetValue(client, out var info))
            {
                cubeName = info.OwnedCubeName;
                _tcpClients.Remove(client);
                GD.Print($"[TCP] Removed client {client.Client.RemoteEndPoint} from _tcpClients dictionary");
            }
        }

        // 2. Queue cube cleanup on main thread
        if (!string.IsNullOrEmpty(cubeName))
        {
            EnqueueAction(() =>
            {
                if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
                {
                    _cubes.Remove(cubeName);
                    _lastSyncData.Remove(cubeName);

                    if (GodotObject.IsInstanceValid(cube))
                    {
                        if (cube.GetParent() != null)
                            cube.GetParent().RemoveChild(cube);
                        cube.QueueFree();

                        Rpc(nameof(RemoveCubeFromClient), cubeName);
                    }

                    GD.Print($"[TCP] Cleaned up cube {cubeName} for disconnected client");
                }
            });
        }

        // 3. Dispose client resources
        try
        {
            if (client.Connected)
            {
                client.GetStream()?.Close();
            }
            client.Close();
            client.Dispose();
            GD.Print("[TCP] Successfully closed and disposed client connection");
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[TCP] Error during client cleanup: {ex.Message}");
        }
    }

    /// <summary>
    /// Synchronous disconnect: the client info is read under the lock, the owned cube is removed
    /// from _cubes, _lastSyncData and the scene on the main thread and peers are told to drop it,
    /// then the entry is removed and the socket closed. A client not in the dictionary is only
    /// logged.
    /// </summary>
    private void HandleClientDisconnection(TcpClient client)
    {
        TcpClientInfo clientInfo;
        lock (_tcpClients)
        {
            if (!_tcpClients.TryGetValue(client, out clientInfo))
            {
                GD.PrintErr("[TCP] Client not found when disconnecting.");
                return;
            }
        }
        if (!string.IsNullOrEmpty(clientInfo.OwnedCubeName))
        {
            string cubeName = clientInfo.OwnedCubeName;
            EnqueueAction(() =>
            {
                if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
                {
                    _cubes.Remove(cubeName);
                    _lastSyncData.Remove(cubeName);
                    if (cube.GetParent() != null)
                    {
                        cube.GetParent().RemoveChild(cube);
                    }
                    cube.QueueFree();

                    Rpc(nameof(RemoveCubeFromClient), cubeName);
                }
            });
        }

        lock (_tcpClients)
        {
            _tcpClients.Remove(client);
        }
        try
        {
            client.Close();
        }
        catch (Exception e)
        {
            GD.PrintErr($"[TCP] Error closing client connection: {e.Message}");
        }
        client.Dispose();
    }

    /// <summary>
    /// Handles one framed message on the client's read task. The first non-empty message must equal
    /// the shared password; success replies auth_success, anything else replies auth_fail and
    /// closes the connection. After that, each message is a JSON object whose type field picks the
    /// command. Values come back as JsonElement because the target is a dictionary of object, which
    /// is why fields are cast to JsonElement. Exceptions from parsing are caught at the end;
    /// exceptions inside queued actions surface later on the main thread instead.
    /// </summary>
    private async Task ProcessClientLineAsync(TcpClient client, string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        if (line.EndsWith(endOfMsg))
        {
            line = line.Substring(0, line.Length - endOfMsg.Length).Trim();
        }


        TcpClientInfo clientInfo;
        lock (_tcpClients)
        {
            if (!_tcpClients.TryGetValue(client, out clientInfo))
                return;
        }

        if (!clientInfo.Authenticated)
        {
            if (line == SHARED_PASSWORD)
            {
                clientInfo.Authenticated = true;
                await SendStringAsync(client, "auth_success");
            }
            else
            {
                await SendStringAsync(client, "auth_fail");
                DisconnectTcpClient(client);
            }
            return;
        }

        try
        {
            // JsonElement.ToString returns the plain text of a JSON string, so
            // command["type"].ToString() gives the command name without quotes.
            var command = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(line);
            if (command == null || !command.ContainsKey("type"))
            {
                GD.PrintErr("[TCP] Invalid JSON or no 'type' field.");
                return;
            }

            string cmdType = command["type"].ToString();

            // spawn_cube: position must be a three-number array or the command is rejected;
            // rotation in degrees is optional, and a malformed rotation falls back to zero instead
            // of failing.
            if (cmdType == "spawn_cube")
            {
                if (command.ContainsKey("position"))
                {
                    // Position
                    var posElem = (JsonElement)command["position"];
                    Vector3 spawnPos = Vector3.Zero;
                    if (posElem.ValueKind == JsonValueKind.Array && posElem.GetArrayLength() == 3)
                    {
                        float x = posElem[0].GetSingle();
                        float y = posElem[1].GetSingle();
                        float z = posElem[2].GetSingle();
                        spawnPos = new Vector3(x, y, z);
                    }
                    else
                    {
                        GD.PrintErr("[TCP] 'position' field must be an array of 3 numbers.");
                        return;
                    }

                    // Rotation, zero by default
                    Vector3 spawnRot = Vector3.Zero;
                    if (command.ContainsKey("rotation"))
                    {
                        var rotElem = (JsonElement)command["rotation"];
                        if (rotElem.ValueKind == JsonValueKind.Array && rotElem.GetArrayLength() == 3)
                        {
                            float rx = rotElem[0].GetSingle();
                            float ry = rotElem[1].GetSingle();
                            float rz = rotElem[2].GetSingle();
                            spawnRot = new Vector3(rx, ry, rz);
                        }
                    }
                    bool isBase = false;
                    if (command.ContainsKey("is_base"))
                    {
                        // bool.TryParse on the element's text accepts a JSON true or false and
                        // also the strings "true" or "false" in any case; anything else leaves
                        // isBase false.
                        bool.TryParse(command["is_base"].ToString(), out isBase);
                    }

                    // Creation runs on the main thread. The cube takes cube_name when given, else
                    // a GUID; a base cube is frozen static and gets a _BASE suffix, so cube_name
                    // "torso" with is_base true registers as "torso_BASE". The client then owns
                    // that final name, replacing any cube it owned before. Peers receive the
                    // unowned creation RPC with the cube's actual transform.
                    EnqueueAction(() =>
                    {
                        if (!Multiplayer.IsServer())
                        {
                            GD.PrintErr("[TCP] We are not the server, can't spawn the authoritative cube!");
                            return;
                        }

                        // The server *owns* this cube instance
                        var cube = CreateCubeInstance(spawnPos, spawnRot, isServer: true);

                        string cubeName = "";
                        if (command.ContainsKey("cube_name"))
                        {
                            cubeName = command["cube_name"].ToString();
                            cube.Name = cubeName;
                        }
                        else
                        {
                            // fallback: random
                            cube.Name = Guid.NewGuid().ToString();
                        }
                        if (isBase)
                        {
                            cube.Freeze = true;
                            cube.FreezeMode = RigidBody3D.FreezeModeEnum.Static;
                            cube.Name = cube.Name + "_BASE";
                        }

                        string finalName = cube.Name;
                        _cubes[finalName] = cube;

                        clientInfo.OwnedCubeName = finalName;

                        Rpc(nameof(SyncCreateCube), finalName, cube.GlobalPosition, cube.RotationDegrees);

                        GD.Print($"[TCP] Spawned cube {finalName} at {spawnPos} with rotation {spawnRot}");
                    });
                }
                else
                {
                    GD.PrintErr("[TCP] 'spawn_cube' command missing 'position' field.");
                }
            }
            else if (cmdType == "throw_ball")
            {
                // 1) Check if this client already has a ball
                if (clientInfo.OwnedBallName != null)
                {
                    GD.Print("[TCP] Client already has a thrown ball.");
                    await SendStringAsync(client, "error: already have a ball");
                    return;
                }

                // 2) Check if client has the main cube
                if (clientInfo.OwnedCubeName == null)
                {
                    GD.Print("[TCP] Client does not have a main cube.");
                    await SendStringAsync(client, "error: no cube");
                    return;
                }

                // 3) Find the main cube
                if (!_cubes.TryGetValue(clientInfo.OwnedCubeName, out RigidBody3D mainCube))
                {
                    GD.PrintErr("[TCP] Could not find main cube for client.");
                    return;
                }

                // 4) Extract throw parameters with validation
                if (!command.ContainsKey("direction") || !(command["direction"] is JsonElement) ||
                    ((JsonElement)command["direction"]).ValueKind != JsonValueKind.Array ||
                    ((JsonElement)command["direction"]).GetArrayLength() != 3)
                {
                    GD.PrintErr("[TCP] Missing or invalid 'direction' field in throw_ball command.");
                    await SendStringAsync(client, "error: missing or invalid direction");
                    return;
                }

                var dirElem = (JsonElement)command["direction"];
                Vector3 localDirection = new Vector3(
                    dirElem[0].GetSingle(),
                    dirElem[1].GetSingle(),
                    dirElem[2].GetSingle()
                );

                if (localDirection.LengthSquared() < 0.0001f)
                {
                    GD.PrintErr("[TCP] Throw direction is zero vector.");
                    await SendStringAsync(client, "error: invalid direction");
                    return;
                }

                // Transform local direction to world space
                Vector3 worldDirection = mainCube.GlobalTransform.Basis * localDirection;
                worldDirection = worldDirection.Normalized();

                if (!command.ContainsKey("force") || !(command["force"] is JsonElement) ||
                    ((JsonElement)command["force"]).ValueKind != JsonValueKind.Number)
                {
                    GD.PrintErr("[TCP] Missing or invalid 'force' field in throw_ball command.");
                    await SendStringAsync(client, "error: missing or invalid force");
                    return;
                }

                var forceElem = (JsonElement)command["force"];
                float throwForce = forceElem.GetSingle();
                if (throwForce <= 0f)
                {
                    GD.PrintErr("[TCP] Throw force must be positive.");
                    await SendStringAsync(client, "error: invalid force");
                    return;
                }

                // 5) Spawn offset from main cube
                Vector3 spawnOffset = mainCube.GlobalTransform.Basis.Z * 2f; // Along the main cube's Z axis
                Vector3 spawnPos = mainCube.GlobalPosition + spawnOffset;

                // 6) Spawn the new cube on the main thread
                EnqueueAction(() =>
                {
                    var ball = CreateCubeInstance(spawnPos, mainCube.RotationDegrees, isServer: true);

                    // Name the ball
                    string ballName = ball.Name;
                    _cubes[ballName] = ball;

                    // Track this ball under this client
                    clientInfo.OwnedBallName = ballName;

                    // Apply immediate impulse
                    Vector3 impulse = worldDirection * throwForce;
                    ball.ApplyCentralImpulse(impulse);

                    // Add a Timer for cleanup: after 5 seconds, remove the ball
                    var timer = new Timer();
                    timer.WaitTime = 5.0; // Keep ball for 5 seconds
                    timer.OneShot = true;
                    timer.Autostart = true;
                    ball.AddChild(timer);

                    timer.Timeout += () => OnBallTimeout(ballName);

                    // Sync spawn to all clients
                    Rpc(nameof(SyncCreateCube), ballName, ball.GlobalPosition, ball.RotationDegrees);

                    GD.Print($"[TCP] Spawned and threw ball {ballName} for client {client.Client.RemoteEndPoint} with direction {worldDirection} and force {throwForce}");
                });
            }
            else if (cmdType == "despawn_node")
            {
                if (!command.ContainsKey("node_name"))
                {
                    GD.PrintErr("[TCP] 'despawn_node' missing 'node_name'");
                    return;
                }
                string nodeToRemove = command["node_name"].ToString();

                EnqueueAction(() =>
                {
                    if (_jointVisuals.ContainsKey(nodeToRemove))
                    {
                        Node vis = _jointVisuals[nodeToRemove];
                        if (GodotObject.IsInstanceValid(vis))
                        {
                            if (vis.GetParent() != null)
                                vis.GetParent().RemoveChild(vis);
                            vis.QueueFree();
                        }
                        _jointVisuals.Remove(nodeToRemove);
                    }
                    if (_activeJoints.ContainsKey(nodeToRemove))
                    {
                        // Retrieve the tuple
                        var (cubeA, cubeB, mesh) = _activeJoints[nodeToRemove];

                        // Free the mesh
                        if (GodotObject.IsInstanceValid(mesh))
                        {
                            mesh.QueueFree();
                        }

                        // Remove from dictionary
                        _activeJoints.Remove(nodeToRemove);

                        // Notify all clients to remove this joint visual
                        Rpc(nameof(SyncRemoveJointVisual), nodeToRemove);
                    }
                    else if (_activeBones.ContainsKey(nodeToRemove))
                    {
                        var (cubeA, cubeB, mesh) = _activeBones[nodeToRemove];
                        if (GodotObject.IsInstanceValid(mesh))
                        {
                            mesh.QueueFree();
                        }
                        _activeBones.Remove(nodeToRemove);

                        // Notify clients to remove the bone visual:
                        Rpc(nameof(SyncRemoveBoneVisual), nodeToRemove);
                    }

                    // CleanupCube also removes every joint and bone attached to the cube and tells
                    // peers.
                    if (_cubes.ContainsKey(nodeToRemove))
                        CleanupCube(nodeToRemove);

                    Node3D node = GetNodeOrNull<Node3D>(nodeToRemove);
                    // GetNodeOrNull resolves the name relative to this node; the ancestor check
                    // limits removal to nodes inside this node's subtree.
                    if (node != null && IsAncestorOf(node))
                    {
                        if (node.GetParent() != null)
                            node.GetParent().RemoveChild(node);
                        node.QueueFree();
                        _joints.Remove(nodeToRemove);
                        GD.Print("[TCP] Despawned node: " + nodeToRemove);
                    }
                });
            }
            else if (cmdType == "despawn_cube")
            {
                {
                    if (!command.ContainsKey("cube_name"))
                    {
                        GD.PrintErr("[TCP] 'despawn_cube' missing 'cube_name'");
                        return;
                    }
                    string cubeNameToDespawn = command["cube_name"].ToString();

                    EnqueueAction(() =>
                    {
                        CleanupCube(cubeNameToDespawn);
                        GD.Print("[TCP] Despawned cube: " + cubeNameToDespawn);
                    });
                }
            }
            else if (cmdType == "apply_force")
            {
                // Extract force and rotation
                Vector3 forceVec = Vector3.Zero;
                Vector3 rotationVec = Vector3.Zero;

                if (command.ContainsKey("force"))
                {
                    var forceArr = (JsonElement)command["force"];
                    if (forceArr.ValueKind == JsonValueKind.Array && forceArr.GetArrayLength() == 3)
                    {
                        forceVec = new Vector3(
                            forceArr[0].GetSingle(),
                            forceArr[1].GetSingle(),
                            forceArr[2].GetSingle()
                        );
                    }
                }

                if (command.ContainsKey("rotate"))
                {
                    var rotateArr = (JsonElement)command["rotate"];
                    if (rotateArr.ValueKind == JsonValueKind.Array && rotateArr.GetArrayLength() == 3)
                    {
                        rotationVec = new Vector3(
                            rotateArr[0].GetSingle(),
                            rotateArr[1].GetSingle(),
                            rotateArr[2].GetSingle()
                        );
                    }
                }

                EnqueueAction(() =>
                {
                    ApplyForceAndRotationToClientCube(client, forceVec, rotationVec);
                });
            }
            else if (cmdType == "apply_physics")
            {
                Vector3 force = Vector3.Zero;
                Vector3 impulse = Vector3.Zero;
                Vector3 centralImpulse = Vector3.Zero;
                Vector3 torqueImpulse = Vector3.Zero;
                Vector3 velocity = Vector3.Zero;
                Vector3 angularVelocity = Vector3.Zero;

                if (command.ContainsKey("force"))
                {
                    var arr = (JsonElement)command["force"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                        force = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                }
                if (command.ContainsKey("impulse"))
                {
                    var arr = (JsonElement)command["impulse"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                    {
                        impulse = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                    }
                }
                if (command.ContainsKey("central_impulse"))
                {
                    var arr = (JsonElement)command["central_impulse"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                    {
                        centralImpulse = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                    }
                }
                if (command.ContainsKey("torque_impulse"))
                {
                    var arr = (JsonElement)command["torque_impulse"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                    {
                        torqueImpulse = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                    }
                }
                if (command.ContainsKey("velocity"))
                {
                    var arr = (JsonElement)command["velocity"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                    {
                        velocity = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                    }
                }
                if (command.ContainsKey("angular_velocity"))
                {
                    var arr = (JsonElement)command["angular_velocity"];
                    if (arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 3)
                    {
                        angularVelocity = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                    }
                }

                EnqueueAction(() =>
                {
                    if (clientInfo.OwnedCubeName == null)
                    {
                        GD.PrintErr("[TCP] apply_physics: Client does not own a cube.");
                        return;
                    }

                    if (!_cubes.TryGetValue(clientInfo.OwnedCubeName, out RigidBody3D cube))
                    {
                        GD.PrintErr("[TCP] apply_physics: Could not find cube for client.");
                        return;
                    }

                    if (impulse != Vector3.Zero)
                    {
                        // A Vector3.Zero position applies the impulse at the body's origin.
                        cube.ApplyImpulse(impulse, Vector3.Zero);
                    }
                    if (centralImpulse != Vector3.Zero)
                        cube.ApplyCentralImpulse(centralImpulse);

                    if (torqueImpulse != Vector3.Zero)
                        cube.ApplyTorqueImpulse(torqueImpulse);

                    if (velocity != Vector3.Zero)
                        cube.LinearVelocity = velocity;

                    if (angularVelocity != Vector3.Zero)
                        cube.AngularVelocity = angularVelocity;
                });
            }
            else if (cmdType == "get_cube_state")
            {
                // Check if client owns a cube
                if (clientInfo.OwnedCubeName == null)
                {
                    GD.PrintErr("[TCP] get_cube_state: Client does not own a cube.");
                    return;
                }

                // Find the cube
                if (!_cubes.TryGetValue(clientInfo.OwnedCubeName, out RigidBody3D cube))
                {
                    GD.PrintErr("[TCP] get_cube_state: Could not find cube for client.");
                    return;
                }

                // Get cube state (rotation converted to Euler angles in RADIANS)
                Transform3D transform = cube.GlobalTransform;
                Vector3 eulerRadians = transform.Basis.GetEuler(EulerOrder.Yxz); // RADIANS

                // Manually convert to degrees
                Vector3 eulerDegrees = new Vector3(
                    Mathf.RadToDeg(eulerRadians.X),
                    Mathf.RadToDeg(eulerRadians.Y),
                    Mathf.RadToDeg(eulerRadians.Z)
                );

                var cubeState = new Dictionary<string, object>()
                {
                    { "type", "cube_state" },
                    { "position", new float[]
                        {
                            cube.GlobalTransform.Origin.X,
                            cube.GlobalTransform.Origin.Y,
                            cube.GlobalTransform.Origin.Z
                        }
                    },
                    { "rotation", new float[]
                        {
                            eulerDegrees.X, // In DEGREES
                            eulerDegrees.Y,
                            eulerDegrees.Z
                        }
                    },
                    { "linear_velocity", new float[]
                        {
                            cube.LinearVelocity.X,
                            cube.LinearVelocity.Y,
                            cube.LinearVelocity.Z
                        }
                    },
                    { "angular_velocity", new float[]
                        {
                            cube.AngularVelocity.X,
                            cube.AngularVelocity.Y,
                            cube.AngularVelocity.Z
                        }
                    },
                    { "mass", cube.Mass },
                    { "gravity_scale", cube.GravityScale },
                    { "is_sleeping", cube.IsSleeping() }
                };

                string jsonResponse = System.Text.Json.JsonSerializer.Serialize(cubeState);
                await SendStringAsync(client, jsonResponse);
            }
            else if (cmdType == "get_planets")
            {
                string planetsJson = Global.GetPlanetsAsJson();
                GD.Print($"[TCP] Sending planet data:\n{planetsJson}");
                await SendStringAsync(client, planetsJson);
            }
            else if (cmdType == "reset_position")
            {
                EnqueueAction(() =>
                {
                    ResetClientCube(client);
                });
            }
            else if (cmdType == "create_joint")
            {
                EnqueueAction(() =>
                {
                    if (!command.ContainsKey("cube1") || !command.ContainsKey("cube2") || !command.ContainsKey("joint_type"))
                    {
                        GD.PrintErr("[TCP] create_joint missing required fields: cube1, cube2, joint_type");
                        return;
                    }

                    string cube1 = command["cube1"].ToString();

                    string cube2 = command["cube2"].ToString();

                    string jointType = command["joint_type"].ToString().ToLower();

                    if (!_cubes.ContainsKey(cube1) || !_cubes.ContainsKey(cube2))
                    {
                        GD.PrintErr("[TCP] create_joint: One or both cubes not found: " + cube1 + " / " + cube2);
                        return;
                    }

                    RigidBody3D rb1 = _cubes[cube1];
                    RigidBody3D rb2 = _cubes[cube2];
                    Vector3 jointPos;
                    if (command.ContainsKey("position"))
                    {
                        var posElem = (JsonElement)command["position"];
                        if (posElem.ValueKind == JsonValueKind.Array && posElem.GetArrayLength() == 3)
                        {
                            jointPos = new Vector3(
                                posElem[0].GetSingle(),
                                posElem[1].GetSingle(),
                                posElem[2].GetSingle()
                            );
                        }
                        else
                        {
                            GD.PrintErr("[TCP] 'create_joint' invalid 'position' field.");
                            return;
                        }
                    }
                    else
                    {
                        // If no position specified, default to midpoint
                        jointPos = (rb1.GlobalPosition + rb2.GlobalPosition) * 0.5f;
                    }

                    Joint3D joint;
                    switch (jointType)
                    {
                        case "pin":
                            joint = new PinJoint3D();
                            joint.GlobalPosition = jointPos;
                            break;
                        case "hinge":
                            var hinge = new HingeJoint3D();
                            hinge.GlobalPosition = jointPos;
                            hinge.SetParam(HingeJoint3D.Param.LimitUpper, 90f);
                            hinge.SetParam(HingeJoint3D.Param.LimitLower, -90f);
                            joint = hinge;
                            break;
                        case "slider":
                            joint = new SliderJoint3D();
                            joint.GlobalPosition = jointPos;
                            break;
                        case "conetwist":
                            var cone = new ConeTwistJoint3D();
                            cone.GlobalPosition = jointPos;
                            cone.SetParam(ConeTwistJoint3D.Param.SwingSpan, 45f);
                            cone.SetParam(ConeTwistJoint3D.Param.TwistSpan, 90f);
                            joint = cone;
                            break;
                        default:
                            GD.PrintErr("[TCP] Unsupported joint type: " + jointType);
                            return;
                    }

                    // Give the joint a name
                    string jointName;
                    // A generated name combines type, both cube names and a GUID, so repeated
                    // joints between the same pair never collide; a caller-given name is used as
                    // it is and replaces any _joints entry already under that key.
                    if (command.ContainsKey("joint_name"))
                    {
                        jointName = command["joint_name"].ToString();
                    }
                    else
                    {
                        jointName = $"joint_{jointType}_{cube1}_{cube2}_{Guid.NewGuid()}";
                    }
                    joint.Name = jointName;

                    // Assign the joint to rb1 and rb2
                    joint.NodeA = rb1.GetPath();
                    joint.NodeB = rb2.GetPath();

                    // Add joint to the scene
                    AddChild(joint);
                    _joints[jointName] = joint;

                    // The visual starts at the anchor with the centre-to-centre length;
                    // UpdateJointVisuals re-poses and re-sizes it from the next physics frame.
                    var jointMesh = new MeshInstance3D();
                    jointMesh.Name = jointName + "_visual";

                    var cylMesh = new CylinderMesh();
                    cylMesh.TopRadius = 0.1f;
                    cylMesh.BottomRadius = 0.1f;
                    cylMesh.Height = rb1.GlobalPosition.DistanceTo(rb2.GlobalPosition);

                    jointMesh.Mesh = cylMesh;

                    // Position the joint visual immediately at creation.
                    jointMesh.GlobalPosition = jointPos;

                    AddChild(jointMesh);

                    _activeJoints[jointName] = (rb1, rb2, jointMesh);

                    // Both linked cubes turn mid grey, and SetCubeColor sends the colour to peers.
                    var greyColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
                    SetCubeColor(rb1, greyColor);
                    SetCubeColor(rb2, greyColor);

                    // Each parameter is read as a float, so a non-number value throws inside this
                    // main-thread action and stops the remaining parameters and the reply. Hinge
                    // parameters go through HandleHingeParam, which queues them again; they still
                    // run in this same pass of ProcessQueuedActions.
                    if (command.ContainsKey("joint_params"))
                    {
                        var paramsElem = (JsonElement)command["joint_params"];
                        if (paramsElem.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in paramsElem.EnumerateObject())
                            {
                                string paramName = prop.Name.ToLower();
                                float paramValue = prop.Value.GetSingle();
                                if (joint is HingeJoint3D hinge2)
                                {
                                    HandleHingeParam(hinge2, paramName, paramValue);
                                }
                                else if (joint is SliderJoint3D slider)
                                {
                                    HandleSliderParam(slider, paramName, paramValue);
                                }
                                else if (joint is ConeTwistJoint3D coneTwist)
                                {
                                    HandleConeTwistParam(coneTwist, paramName, paramValue);
                                }
                                else if (joint is PinJoint3D pin)
                                {
                                    HandlePinJointParam(pin, paramName, paramValue);
                                }
                            }
                        }
                    }

                    Rpc(nameof(SyncCreateJointVisual), jointName, cube1, cube2);

                    GD.Print($"[TCP] Created {jointType} joint '{jointName}' between {cube1} and {cube2} at {jointPos}");
                    var response = new Dictionary<string, object>
                    {
                        { "type", "joint_created" },
                        { "cube1", cube1 },
                        { "cube2", cube2 },
                        { "joint_name", jointName },
                        { "joint_type", jointType }
                    };
                    string jsonResponse = System.Text.Json.JsonSerializer.Serialize(response);
                    // Sent without awaiting because this runs inside a synchronous main-thread
                    // action; send errors are logged by SendStringAsync itself.
                    SendStringAsync(client, jsonResponse);
                });
            }
            else if (cmdType == "link_body_cubes")
            {
                if (!command.ContainsKey("prefix") || !command.ContainsKey("joint_type"))
                {
                    GD.PrintErr("[TCP] 'link_body_cubes' command missing required fields: prefix or joint_type.");
                    return;
                }

                string prefix = command["prefix"].ToString();
                string jointType = command["joint_type"].ToString();
                var jointParams = new Dictionary<string, float>();

                if (command.ContainsKey("joint_params"))
                {
                    var jointParamsElem = (JsonElement)command["joint_params"];
                    if (jointParamsElem.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in jointParamsElem.EnumerateObject())
                        {
                            try
                            {
                                jointParams[prop.Name.ToLower()] = prop.Value.GetSingle();
                            }
                            catch (Exception ex)
                            {
                                GD.PrintErr($"[TCP] Error parsing joint parameter '{prop.Name}': {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        GD.PrintErr("[TCP] 'joint_params' is not a valid JSON object.");
                    }
                }

                // Enqueue the task to run on the main thread
                EnqueueAction(() =>
                {
                    LinkBodyCubes(prefix, jointType, jointParams);
                    GD.Print("[TCP] LinkBodyCubes executed with prefix: " + prefix + ", joint type: " + jointType);
                });
            }
            else if (cmdType == "link_cube_chains")
            {
                // 1) Validate command
                if (!command.ContainsKey("chains") || !command.ContainsKey("joint_type"))
                {
                    GD.PrintErr("[TCP] 'link_cube_chains' missing 'chains' or 'joint_type'");
                    return;
                }

                // 2) Parse "chains" array
                var chainsElem = (JsonElement)command["chains"];
                if (chainsElem.ValueKind != JsonValueKind.Array)
                {
                    GD.PrintErr("[TCP] 'chains' must be an array");
                    return;
                }

                // Store parsed chains in a local list
                List<List<string>> chains = new List<List<string>>();

                foreach (var chainElem in chainsElem.EnumerateArray())
                {
                    if (chainElem.ValueKind != JsonValueKind.Array)
                    {
                        GD.PrintErr("[TCP] Each chain must be an array of cube names");
                        continue;
                    }

                    var chain = new List<string>();
                    foreach (var cubeElem in chainElem.EnumerateArray())
                    {
                        if (cubeElem.ValueKind == JsonValueKind.String)
                        {
                            chain.Add(cubeElem.GetString());
                        }
                        else
                        {
                            GD.PrintErr("[TCP] Cube names must be strings");
                        }
                    }

                    // Only add chains with at least 2 cubes
                    if (chain.Count > 1)
                    {
                        chains.Add(chain);
                    }
                }

                // 3) Parse "joint_type" + optional "joint_params"
                string jointType = command["joint_type"].ToString().ToLower();
                var jointParams = new Dictionary<string, float>();

                if (command.ContainsKey("joint_params"))
                {
                    var paramsElem = (JsonElement)command["joint_params"];
                    if (paramsElem.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in paramsElem.EnumerateObject())
                        {
                            string key = prop.Name.ToLower();
                            if (prop.Value.ValueKind == JsonValueKind.Number)
                            {
                                jointParams[key] = prop.Value.GetSingle();
                            }
                        }
                    }
                }

                // 4) Defer actual Godot creation to main thread
                EnqueueAction(() =>
                {
                    foreach (List<string> chain in chains)
                    {
                        for (int i = 0; i < chain.Count - 1; i++)
                        {
                            string cubeAName = chain[i];
                            string cubeBName = chain[i + 1];

                            if (!_cubes.TryGetValue(cubeAName, out RigidBody3D rb1) ||
                                !_cubes.TryGetValue(cubeBName, out RigidBody3D rb2))
                            {
                                GD.PrintErr($"[TCP] link_cube_chains: Cube not found: {cubeAName} or {cubeBName}");
                                continue;
                            }

                            Vector3 jointPos = (rb1.GlobalPosition + rb2.GlobalPosition) * 0.5f;
                            Joint3D joint = null;

                            switch (jointType)
                            {
                                case "pin":
                                    joint = new PinJoint3D();
                                    break;
                                case "hinge":
                                    joint = new HingeJoint3D();
                                    break;
                                case "slider":
                                    joint = new SliderJoint3D();
                                    break;
                                case "conetwist":
                                    joint = new ConeTwistJoint3D();
                                    break;
                                default:
                                    GD.PrintErr($"[TCP] Unsupported joint type: {jointType}");
                                    continue;
                            }
                            string jointName = $"joint_{jointType}_{cubeAName}_{cubeBName}_{Guid.NewGuid()}";
                            joint.Name = jointName;
                            joint.GlobalPosition = jointPos;
                            joint.NodeA = rb1.GetPath();
                            joint.NodeB = rb2.GetPath();
                            AddChild(joint);
                            _joints[jointName] = joint;


                            var greyColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
                            SetCubeColor(rb1, greyColor);
                            SetCubeColor(rb2, greyColor);

                            if (joint is HingeJoint3D hingeJoint && jointParams.Count > 0)
                            {
                                foreach (var param in jointParams)
                                {
                                    switch (param.Key)
                                    {
                                        case "limit_upper":
                                            hingeJoint.SetParam(HingeJoint3D.Param.LimitUpper, param.Value);
                                            break;
                                        case "limit_lower":
                                            hingeJoint.SetParam(HingeJoint3D.Param.LimitLower, param.Value);
                                            break;
                                        case "motor_enable":
                                            bool enableMotor = param.Value > 0.5f;
                                            hingeJoint.SetFlag(HingeJoint3D.Flag.EnableMotor, enableMotor);
                                            break;
                                        case "motor_target_velocity":
                                            hingeJoint.SetParam(HingeJoint3D.Param.MotorTargetVelocity, param.Value);
                                            break;
                                        case "motor_max_impulse":
                                            hingeJoint.SetParam(HingeJoint3D.Param.MotorMaxImpulse, param.Value);
                                            break;
                                    }
                                }
                            }
                            else if (joint is PinJoint3D pinJoint && jointParams.Count > 0)
                            {
                                foreach (var param in jointParams)
                                {
                                    switch (param.Key)
                                    {
                                        case "bias":
                                            pinJoint.SetParam(PinJoint3D.Param.Bias, param.Value);
                                            break;
                                        case "damping":
                                            pinJoint.SetParam(PinJoint3D.Param.Damping, param.Value);
                                            break;
                                        case "impulse_clamp":
                                            pinJoint.SetParam(PinJoint3D.Param.ImpulseClamp, param.Value);
                                            break;
                                    }
                                }
                            }
                            var jointMesh = new MeshInstance3D();
                            jointMesh.Name = jointName + "_visual";

                            var cylMesh = new CylinderMesh();
                            cylMesh.TopRadius = 0.1f;
                            cylMesh.BottomRadius = 0.1f;
                            cylMesh.Height = rb1.GlobalPosition.DistanceTo(rb2.GlobalPosition);

                            jointMesh.Mesh = cylMesh;

                            jointMesh.GlobalPosition = jointPos;

                            AddChild(jointMesh);

                            _activeJoints[jointName] = (rb1, rb2, jointMesh);

                            Rpc(nameof(SyncCreateJointVisual), jointName, cubeAName, cubeBName);

                            GD.Print($"[TCP] Created joint {jointName} between {cubeAName} and {cubeBName}");
                        }
                    }
                });
            }
            else if (cmdType == "get_joints_for_cube")
            {
                if (!command.ContainsKey("cube_name"))
                {
                    await SendStringAsync(client, "{\"type\":\"error\",\"message\":\"Missing 'cube_name' in request\"}");
                    return;
                }

                string cubeName = command["cube_name"].ToString();
                var matchingJoints = new List<string>();

                foreach (var kvp in _joints)
                {
                    Joint3D joint = kvp.Value;

                    // Get paths as strings and extract just the name part
                    string nodeAPath = joint.NodeA.ToString();
                    string nodeBPath = joint.NodeB.ToString();

                    // Extract just the last path segment as the node name
                    string nodeACubeName = nodeAPath.Split('/').Last();
                    string nodeBCubeName = nodeBPath.Split('/').Last();

                    // Check if either connected node has our cube name
                    if (nodeACubeName == cubeName || nodeBCubeName == cubeName)
                    {
                        matchingJoints.Add(kvp.Key);
                    }
                }

                var response = new Dictionary<string, object>
                {
                    { "type", "joint_list" },
                    { "cube_name", cubeName },
                    { "joints", matchingJoints }
                };

                string jsonResponse = System.Text.Json.JsonSerializer.Serialize(response);
                await SendStringAsync(client, jsonResponse);
            }
            else if (cmdType == "create_bone")
            {
                if (!command.ContainsKey("cube1") || !command.ContainsKey("cube2"))
                {
                    GD.PrintErr("[TCP] create_bone missing 'cube1' or 'cube2'.");
                    return;
                }
                string cube1Name = command["cube1"].ToString();
                string cube2Name = command["cube2"].ToString();
                if (!_cubes.ContainsKey(cube1Name) || !_cubes.ContainsKey(cube2Name))
                {
                    GD.PrintErr("[TCP] create_bone: One or both cubes not found: " + cube1Name + ", " + cube2Name);
                    return;
                }

                Vector3 anchorPos;
                if (command.ContainsKey("position"))
                {
                    var posElem = (JsonElement)command["position"];
                    if (posElem.ValueKind == JsonValueKind.Array && posElem.GetArrayLength() == 3)
                    {
                        anchorPos = new Vector3(
                            posElem[0].GetSingle(),
                            posElem[1].GetSingle(),
                            posElem[2].GetSingle()
                        );
                    }
                    else
                    {
                        GD.PrintErr("[TCP] create_bone invalid 'position' field.");
                        return;
                    }
                }
                else
                {
                    RigidBody3D rb1 = _cubes[cube1Name];
                    RigidBody3D rb2 = _cubes[cube2Name];
                    anchorPos = (rb1.GlobalPosition + rb2.GlobalPosition) * 0.5f;
                }

                EnqueueAction(() =>
                {
                    if (!_cubes.TryGetValue(cube1Name, out RigidBody3D rb1) || !_cubes.TryGetValue(cube2Name, out RigidBody3D rb2))
                        return;
                    var pinJoint = new PinJoint3D();
                    pinJoint.GlobalPosition = anchorPos;
                    string boneName = $"bone_pin_{cube1Name}_{cube2Name}_{Guid.NewGuid()}";
                    pinJoint.Name = boneName;
                    pinJoint.NodeA = rb1.GetPath();
                    pinJoint.NodeB = rb2.GetPath();
                    pinJoint.SetParam(PinJoint3D.Param.Bias, 1.0f);
                    pinJoint.SetParam(PinJoint3D.Param.Damping, 1.0f);
                    pinJoint.SetParam(PinJoint3D.Param.ImpulseClamp, 0.0f);
                    AddChild(pinJoint);
                    var mesh = new MeshInstance3D();
                    mesh.Name = boneName + "_visual";
                    var cyl = new CylinderMesh();
                    cyl.TopRadius = 0.1f;
                    cyl.BottomRadius = 0.1f;
                    cyl.Height = rb1.GlobalPosition.DistanceTo(rb2.GlobalPosition);
                    mesh.Mesh = cyl;
                    mesh.GlobalPosition = anchorPos;
                    AddChild(mesh);
                    _activeBones[boneName] = (rb1, rb2, mesh);
                    Rpc(nameof(SyncCreateBoneVisual), boneName, cube1Name, cube2Name);
                    GD.Print($"[TCP] Created 'bone' (pin) '{boneName}' between {cube1Name} and {cube2Name} at {anchorPos}");
                    var response = new Dictionary<string, object>
                    {
                        { "type", "bone_created" },
                        { "cube1", cube1Name },
                        { "cube2", cube2Name },
                        { "bone_name", boneName }
                    };
                    string jsonResponse = System.Text.Json.JsonSerializer.Serialize(response);
                    SendStringAsync(client, jsonResponse);
                });
            }
            else if (cmdType == "set_joint_param")
            {
                if (!(command.ContainsKey("joint_name") && command.ContainsKey("param_name")) || !command.ContainsKey("value"))
                {
                    GD.PrintErr("[TCP] set_joint_param missing required fields (joint_name, param_name, value).");
                    return;
                }

                string jointName = command["joint_name"].ToString();

                string paramName = command["param_name"].ToString().ToLower();

                float value = 0f;
                if (command["value"] is JsonElement jsonElem && jsonElem.ValueKind == JsonValueKind.Number)
                {
                    value = jsonElem.GetSingle();
                }
                else
                {
                    try
                    {
                        value = Convert.ToSingle(command["value"]);
                    }
                    catch (Exception ex)
                    {
                        GD.PrintErr($"[TCP] set_joint_param conversion error: {ex.Message}");
                        return;
                    }
                }
                if (!_joints.TryGetValue(jointName, out Joint3D jointNode) || !GodotObject.IsInstanceValid(jointNode))
                {
                    GD.PrintErr($"[TCP] set_joint_param: Joint {jointName} not found in _joints dictionary or is invalid.");
                    return;
                }

                // Hinges call HandleHingeParam directly because it queues its own main-thread
                // action; other joint types are wrapped here. The acknowledgement below is sent
                // once the change is queued, before it runs, and also when the joint type is not
                // handled.
                if (jointNode is HingeJoint3D hinge)
                {
                    HandleHingeParam(hinge, paramName, value);
                }
                else if (jointNode is SliderJoint3D slider)
                {
                    EnqueueAction(() => HandleSliderParam(slider, paramName, value));
                }
                else if (jointNode is ConeTwistJoint3D coneTwist)
                {
                    EnqueueAction(() => HandleConeTwistParam(coneTwist, paramName, value));
                }
                else if (jointNode is PinJoint3D pin)
                {
                    EnqueueAction(() => HandlePinJointParam(pin, paramName, value));
                }
                else
                {
                    GD.PrintErr($"[TCP] set_joint_param: Joint type '{jointNode.GetType()}' not handled yet.");
                }
                await SendStringAsync(client, $"{{\"type\":\"set_joint_param_done\",\"joint_name\":\"{jointName}\",\"param_name\":\"{paramName}\"}}");
                return;
            }
            else if (cmdType == "set_joint_params")
            {
                if (!command.ContainsKey("joint_name"))
                {
                    GD.PrintErr("[TCP] 'set_joint_params' missing 'joint_name' field.");
                    return;
                }
                string jointName = command["joint_name"].ToString();
                if (!_joints.TryGetValue(jointName, out Joint3D joint3D) || !GodotObject.IsInstanceValid(joint3D))
                {
                    GD.PrintErr($"[TCP] set_joint_params: Joint '{jointName}' not found or is invalid.");
                    return;
                }
                if (!command.ContainsKey("params"))
                {
                    GD.PrintErr("[TCP] 'set_joint_params' missing 'params' object.");
                    return;
                }
                var paramElement = (JsonElement)command["params"];
                if (paramElement.ValueKind != JsonValueKind.Object)
                {
                    GD.PrintErr("[TCP] 'params' must be a JSON object with parameter names/values.");
                    return;
                }
                EnqueueAction(() =>
                {
                    foreach (var prop in paramElement.EnumerateObject())
                    {
                        string paramName = prop.Name.ToLower();
                        float paramValue = prop.Value.GetSingle();
                        if (joint3D is HingeJoint3D hinge2)
                        {
                            HandleHingeParam(hinge2, paramName, paramValue);
                        }
                        else if (joint3D is SliderJoint3D slider)
                        {
                            HandleSliderParam(slider, paramName, paramValue);
                        }
                        else if (joint3D is ConeTwistJoint3D coneTwist)
                        {
                            HandleConeTwistParam(coneTwist, paramName, paramValue);
                        }
                        else if (joint3D is PinJoint3D pin)
                        {
                            HandlePinJointParam(pin, paramName, paramValue);
                        }
                        else
                        {
                            GD.PrintErr($"[TCP] set_joint_params: Joint '{jointName}' type '{joint3D.GetType()}' not handled.");
                        }
                    }
                    GD.Print($"[TCP] Updated multiple params on joint '{jointName}'");
                });
            }
            else if (cmdType == "set_color")
            {
                if (!command.ContainsKey("cube_name") || !command.ContainsKey("hex"))
                {
                    GD.PrintErr("[TCP] Missing 'cube_name' or 'hex' in set_color command.");
                    return;
                }

                string cubeName = command["cube_name"].ToString();
                string hexColor = command["hex"].ToString().Trim();

                // Accepts RRGGBB or RRGGBBAA, with an optional leading '#'
                if (hexColor.StartsWith("#")) hexColor = hexColor.Substring(1);

                if (hexColor.Length != 6 && hexColor.Length != 8)
                {
                    GD.PrintErr($"[TCP] Invalid hex color: {hexColor}");
                    return;
                }

                try
                {
                    byte r = Convert.ToByte(hexColor.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hexColor.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hexColor.Substring(4, 2), 16);
                    byte a = 255;
                    if (hexColor.Length == 8)
                        a = Convert.ToByte(hexColor.Substring(6, 2), 16);

                    Color color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);

                    EnqueueAction(() =>
                    {
                        if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
                        {
                            SetCubeColor(cube, color);
                            GD.Print($"[TCP] Set color of cube {cubeName} to #{hexColor.ToUpper()}");
                        }
                        else
                        {
                            GD.PrintErr($"[TCP] Cube {cubeName} not found.");
                        }
                    });
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[TCP] Failed to parse hex color {hexColor}: {ex.Message}");
                }
            }
            else if (cmdType == "freeze_cube")
            {
                if (!command.ContainsKey("cube_name") || !command.ContainsKey("freeze"))
                {
                    await SendStringAsync(client, "error: missing cube_name or freeze value");
                    return;
                }

                string cubeName = command["cube_name"].ToString();
                bool freeze = false;

                if (command["freeze"] is JsonElement freezeElem)
                {
                    freeze = freezeElem.GetBoolean();
                }
                else
                {
                    // fallback parse
                    freeze = Convert.ToBoolean(command["freeze"]);
                }

                EnqueueAction(() =>
                {
                    if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
                    {
                        if (freeze)
                        {
                            cube.Freeze = true;
                            cube.Set("freeze_mode", 0); // STATIC
                            cube.GravityScale = 0;
                        }
                        else
                        {
                            cube.Freeze = false;
                            cube.GravityScale = 1;
                            cube.Set("freeze_mode", 1); // KINEMATIC
                            cube.CallDeferred("set_sleeping", false);
                        }

                        GD.Print($"[TCP] Freeze toggled on {cubeName} -> {freeze}");
                    }
                    else
                    {
                        GD.PrintErr($"[TCP] freeze_cube: Cube {cubeName} not found.");
                    }
                });
            }
            else if (cmdType == "get_cube_list")
            {
                // Clients have no direct access to the cube list, so send a copy back, taken on the
                // main thread, which adds and removes cubes
                var listed = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                EnqueueAction(() => listed.SetResult(new List<string>(_cubes.Keys)));
                var cubeList = await listed.Task;

                var response = new Dictionary<string, object>
                {
                    { "type", "cube_list" },
                    { "cubes", cubeList }
                };

                string jsonResponse = System.Text.Json.JsonSerializer.Serialize(response);
                await SendStringAsync(client, jsonResponse);
            }
            else if (cmdType == "get_cube_info")
            {
                if (!command.ContainsKey("cube_name"))
                {
                    await SendStringAsync(client, "error: missing cube_name");
                    return;
                }
                string cubeName = command["cube_name"].ToString();

                if (!_cubes.TryGetValue(cubeName, out RigidBody3D cube))
                {
                    await SendStringAsync(client, "error: cube not found");
                    return;
                }

                Transform3D transform = cube.GlobalTransform;
                Vector3 eulerRadians = transform.Basis.GetEuler(EulerOrder.Yxz); // Radians

                Vector3 eulerDegrees = new Vector3(
                    Mathf.RadToDeg(eulerRadians.X),
                    Mathf.RadToDeg(eulerRadians.Y),
                    Mathf.RadToDeg(eulerRadians.Z)
                );

                var cubeInfo = new Dictionary<string, object>()
                {
                    { "type", "cube_info" },
                    { "cube_name", cubeName },
                    { "position", new float[]
                        {
                            cube.GlobalTransform.Origin.X,
                            cube.GlobalTransform.Origin.Y,
                            cube.GlobalTransform.Origin.Z
                        }
                    },
                    { "rotation", new float[]
                        {
                            eulerDegrees.X,
                            eulerDegrees.Y,
                            eulerDegrees.Z
                        }
                    },
                    { "linear_velocity", new float[]
                        {
                            cube.LinearVelocity.X,
                            cube.LinearVelocity.Y,
                            cube.LinearVelocity.Z
                        }
                    },
                    { "angular_velocity", new float[]
                        {
                            cube.AngularVelocity.X,
                            cube.AngularVelocity.Y,
                            cube.AngularVelocity.Z
                        }
                    },
                    { "mass", cube.Mass },
                    { "gravity_scale", cube.GravityScale },
                    { "is_sleeping", cube.IsSleeping() }
                };
                string jsonResponse = System.Text.Json.JsonSerializer.Serialize(cubeInfo);
                await SendStringAsync(client, jsonResponse);
            }
            else
            {
                GD.Print("[TCP] Unknown command type: " + cmdType);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[TCP] JSON parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the given vector as a central impulse to the client's owned cube, with the same
    /// lookups and logging as the apply_force path.
    /// </summary>
    private void ApplyForceToClientCube(TcpClient client, Vector3 force)
    {
        TcpClientInfo clientInfo;
        lock (_tcpClients)
        {
            if (!_tcpClients.TryGetValue(client, out clientInfo))
            {
                GD.PrintErr("[TCP] apply_force but client not in dictionary?");
                return;
            }
        }

        if (clientInfo.OwnedCubeName == null)
        {
            GD.PrintErr("[TCP] apply_force but this client has no owned cube yet!");
            return;
        }

        if (!_cubes.TryGetValue(clientInfo.OwnedCubeName, out RigidBody3D cube))
        {
            GD.PrintErr("[TCP] apply_force but cannot find the RigidBody for this client?!");
            return;
        }

        cube.ApplyCentralImpulse(force);
        GD.Print($"[TCP] Applying force {force} to cube {clientInfo.OwnedCubeName}.");
    }

    /// <summary>
    /// Main-thread handler for apply_force. The lock covers only the client lookup; a client with
    /// no cube or an unknown cube ends it silently. The rotation is added to the current Euler
    /// angles in degrees, so rotate [0,90,0] turns the cube a further 90 degrees about its Y Euler
    /// axis at once rather than through torque.
    /// </summary>
    private void ApplyForceAndRotationToClientCube(TcpClient client, Vector3 force, Vector3 rotation)
    {
        TcpClientInfo clientInfo;
        lock (_tcpClients)
            if (!_tcpClients.TryGetValue(client, out clientInfo) || string.IsNullOrEmpty(clientInfo.OwnedCubeName)) return;
        if (!_cubes.TryGetValue(clientInfo.OwnedCubeName, out var cube)) return;

        if (force.Length() > 0f)
        {
            cube.ApplyCentralImpulse(force);
            GD.Print($"[TCP] Applied force {force} to cube {clientInfo.OwnedCubeName}");
        }

        if (rotation.Length() > 0f)
        {
            cube.RotationDegrees = cube.RotationDegrees + rotation;
            GD.Print($"[TCP] Applied rotation {rotation} to cube {clientInfo.OwnedCubeName}");
        }
    }

    /// <summary>
    /// Common disconnect path for read loops, auth failure, monitors and shutdown. Removing the
    /// entry is safe to repeat: a client already gone skips straight to closing the socket. The
    /// owned cube is not removed here but queued for CleanupCube on the main thread, which also
    /// drops its joints and bones and notifies peers. A full blocking garbage collection runs at
    /// the end.
    /// </summary>
    private void DisconnectTcpClient(TcpClient client)
    {
        string cubeName = null;

        lock (_tcpClients)
        {
            if (_tcpClients.TryGetValue(client, out TcpClientInfo info))
            {
                cubeName = info.OwnedCubeName;
                _tcpClients.Remove(client);
                GD.Print("[TCP] Removed client from _tcpClients dictionary");
            }
        }

        if (!string.IsNullOrEmpty(cubeName))
        {
            EnqueueAction(() =>
            {
                CleanupCube(cubeName);
            });
        }

        try
        {
            if (client.Connected)
            {
                var stream = client.GetStream();
                stream.Close();
            }
            client.Close();
            client.Dispose();
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[TCP] Error during client cleanup: {ex}");
        }

        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Removes a cube and everything attached to it. Joints and bones whose cubes carry this name
    /// lose their mesh, their joint node and their dictionary entries, and peers are told to drop
    /// the visuals. Matches are listed first so the dictionaries are not changed while enumerated,
    /// and names are compared as StringName because Node.Name is a StringName. Only the server
    /// frees the cube node and tells peers to remove it; the node is detached from its parent in
    /// either case.
    /// </summary>
    private void CleanupCube(string cubeName)
    {
        // Remove related joints
        var jointsToRemove = _activeJoints.Where(kvp => kvp.Value.cubeA.Name == (StringName)cubeName || kvp.Value.cubeB.Name == (StringName)cubeName).ToList();
        foreach (var joint in jointsToRemove)
        {
            string jointName = joint.Key;
            var (cubeA, cubeB, mesh) = joint.Value;

            // Remove the mesh from the scene
            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.QueueFree();
            }

            _activeJoints.Remove(jointName);

            var node = GetNodeOrNull<Joint3D>(jointName);
            if (node != null)
            {
                node.QueueFree();
            }

            // Remove from _joints dictionary
            _joints.Remove(jointName);

            // Notify clients to remove the joint visual
            Rpc(nameof(SyncRemoveJointVisual), jointName);
        }

        // Remove related bones
        var bonesToRemove = _activeBones.Where(kvp => kvp.Value.cubeA.Name == (StringName)cubeName || kvp.Value.cubeB.Name == (StringName)cubeName).ToList();
        foreach (var bone in bonesToRemove)
        {
            string boneName = bone.Key;
            var (cubeA, cubeB, mesh) = bone.Value;

            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.QueueFree();
            }

            _activeBones.Remove(boneName);

            var node = GetNodeOrNull<PinJoint3D>(boneName);
            if (node != null)
            {
                node.QueueFree();
            }

            Rpc(nameof(SyncRemoveBoneVisual), boneName);
        }


        // Remove the cube itself
        if (_cubes.TryGetValue(cubeName, out RigidBody3D cubeNode))
        {
            _cubes.Remove(cubeName);
            _lastSyncData.Remove(cubeName);

            if (GodotObject.IsInstanceValid(cubeNode))
            {
                if (cubeNode.GetParent() != null)
                {
                    cubeNode.GetParent().RemoveChild(cubeNode);
                }

                if (Multiplayer.IsServer())
                {
                    Rpc(nameof(RemoveCubeFromClient), cubeName);
                    cubeNode.QueueFree();
                }
            }
            GD.Print($"[Cleanup] Removed cube {cubeName} from all systems");
        }

        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Every outgoing message gets the end marker appended and is written as UTF-8, matching what
    /// ReadLoopAsync expects. Send failures, such as a closed stream, are logged and not rethrown,
    /// so callers need not guard their replies.
    /// </summary>
    private async Task SendStringAsync(TcpClient client, string message)
    {
        try
        {
            string fullMessage = message + endOfMsg;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(fullMessage);
            await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
        }
        catch (Exception e)
        {
            GD.PrintErr($"[TCP] Error sending to client: {e.Message}");
        }
    }

    /// <summary>
    /// The only entry point for TCP-side work that must touch Godot objects; actions run in order
    /// of queueing during the next ProcessQueuedActions.
    /// </summary>
    private void EnqueueAction(Action action)
    {
        _mainThreadActions.Enqueue(action);
    }

    /// <summary>
    /// Stops TCP first so no new queued actions appear while cubes are being freed, then frees
    /// every cube still valid and clears the tracking maps.
    /// </summary>
    public override void _ExitTree()
    {
        StopTcpServer();

        foreach (var cube in _cubes.Values)
        {
            if (GodotObject.IsInstanceValid(cube))
            {
                cube.QueueFree();
            }
        }
        _cubes.Clear();
        _lastSyncData.Clear();
        base._ExitTree();
    }

    public void EnableResourceMonitoring()
    {
        GD.Print("Enabling resource monitor timer (via EnableResourceMonitoring)");
        StartResourceMonitorTimer();
    }
    /// <summary>
    /// Diagnostic sweep: logs sizes, disconnects dead TCP clients, removes cubes whose nodes were
    /// freed elsewhere, drops sync entries for names no longer in _cubes, then forces a garbage
    /// collection.
    /// </summary>
    private void ManualCleanupCheck()
    {
        GD.Print("[Monitor] Running Manual Cleanup Check...");

        // 1. Print current state before cleanup
        GD.Print($"[DEBUG] Active Cubes: {_cubes.Count}");
        GD.Print($"[DEBUG] Active TCP Clients: {_tcpClients.Count}");
        GD.Print($"[DEBUG] Last Sync Data Entries: {_lastSyncData.Count}");

        // 2. Clean up disconnected clients
        CleanupAllDisconnectedClients();

        // 3. Clean up orphaned nodes
        CleanupOrphanedCubes();
        CleanupOrphanedSyncData();

        // 4. Force memory cleanup
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();

        GD.Print("[Monitor] Manual Cleanup Completed.");
    }

    /// <summary>
    /// Same dead-client test as OnConnectionMonitorTimeout: a client is dead when Connected is
    /// false or reading it throws. Dead clients are gathered under the lock and disconnected after
    /// it is released.
    /// </summary>
    private void CleanupAllDisconnectedClients()
    {
        var clientsToRemove = new List<TcpClient>();

        lock (_tcpClients)
        {
            foreach (var kvp in _tcpClients)
            {
                TcpClient client = kvp.Key;

                try
                {
                    if (!client.Connected)
                    {
                        clientsToRemove.Add(client);
                    }
                }
                catch
                {
                    clientsToRemove.Add(client);
                }
            }
        }

        foreach (var client in clientsToRemove)
        {
            GD.Print($"[Cleanup] Removing dead TCP client: {client.Client.RemoteEndPoint}");
            DisconnectTcpClient(client);
        }
    }

    /// <summary>
    /// Freed cubes are collected first and cleaned afterwards, since CleanupCube removes entries
    /// from _cubes.
    /// </summary>
    private void CleanupOrphanedCubes()
    {
        var cubeNamesToRemove = new List<string>();
        foreach (var kvp in _cubes)
        {
            var cubeName = kvp.Key;
            var cubeNode = kvp.Value;
            if (!GodotObject.IsInstanceValid(cubeNode))
            {
                cubeNamesToRemove.Add(cubeName);
            }
        }
        foreach (var cubeName in cubeNamesToRemove)
        {
            CleanupCube(cubeName);
        }
    }

    private void CleanupOrphanedSyncData()
    {
        var staleKeys = _lastSyncData.Keys
                              .Where(k => !_cubes.ContainsKey(k))
                              .ToList();

        foreach (var key in staleKeys)
        {
            _lastSyncData.Remove(key);
            GD.Print($"[Cleanup] Removing stale sync data for cube: {key}");
        }
    }

    /// <summary>
    /// Called by the ball's own timer on the main thread. The owner is found by scanning for a
    /// matching OwnedBallName under the lock; if that client has disconnected, no owner is found
    /// and only the ball is removed.
    /// </summary>
    private void OnBallTimeout(string ballName)
    {
        // Remove the cube
        // Also reset the clientInfo's OwnedBallName so they can throw again
        TcpClientInfo info = null;
        lock (_tcpClients)
        {
            foreach (var kvp in _tcpClients)
            {
                if (kvp.Value.OwnedBallName == ballName)
                {
                    info = kvp.Value;
                    break;
                }
            }
        }
        if (info != null)
        {
            info.OwnedBallName = null;
        }

        // Now cleanup the ball
        CleanupCube(ballName);
    }

    /// <summary>
    /// Queues the change instead of applying it, so it is safe to call from the read task. Called
    /// from a running queued action, it still runs in the same drain because ProcessQueuedActions
    /// keeps dequeuing until empty. motor_enable treats any absolute value above 0.0001 as on, so 1
    /// and -1 enable the motor and 0 disables it.
    /// </summary>
    private void HandleHingeParam(HingeJoint3D hinge, string paramName, float value)
    {
        _mainThreadActions.Enqueue(() =>
        {
            switch (paramName)
            {
                case "limit_upper":
                    hinge.SetParam(HingeJoint3D.Param.LimitUpper, value);
                    break;
                case "limit_lower":
                    hinge.SetParam(HingeJoint3D.Param.LimitLower, value);
                    break;
                case "motor_enable":
                    bool enableMotor = Mathf.Abs(value) > 0.0001f;
                    hinge.SetFlag(HingeJoint3D.Flag.EnableMotor, enableMotor);
                    break;
                case "motor_target_velocity":
                    hinge.SetParam(HingeJoint3D.Param.MotorTargetVelocity, value);
                    break;
                case "motor_max_impulse":
                    hinge.SetParam(HingeJoint3D.Param.MotorMaxImpulse, value);
                    break;
                case "limit_softness":
                    hinge.SetParam(HingeJoint3D.Param.LimitSoftness, value);
                    break;
                case "limit_bias":
                    hinge.SetParam(HingeJoint3D.Param.LimitBias, value);
                    break;
                case "limit_relaxation":
                    hinge.SetParam(HingeJoint3D.Param.LimitRelaxation, value);
                    break;
                default:
                    GD.PrintErr("[TCP] Unknown hinge param: " + paramName);
                    break;
            }
        });
    }

    /// <summary>
    /// Applies a slider parameter at once; callers run it on the main thread. Only the two linear
    /// limits are recognized.
    /// </summary>
    private void HandleSliderParam(SliderJoint3D slider, string paramName, float value)
    {
        switch (paramName)
        {
            case "linear_limit_upper":
                slider.SetParam(SliderJoint3D.Param.LinearLimitUpper, value);
                break;
            case "linear_limit_lower":
                slider.SetParam(SliderJoint3D.Param.LinearLimitLower, value);
                break;
            default:
                GD.PrintErr("[TCP] Unknown slider param: " + paramName);
                break;
        }
    }

    /// <summary>
    /// Applies a cone-twist parameter at once on the caller's thread; unknown names are logged and
    /// ignored.
    /// </summary>
    private void HandleConeTwistParam(ConeTwistJoint3D cone, string paramName, float value)
    {
        switch (paramName)
        {
            case "swing_span":
                cone.SetParam(ConeTwistJoint3D.Param.SwingSpan, value);
                break;
            case "twist_span":
                cone.SetParam(ConeTwistJoint3D.Param.TwistSpan, value);
                break;
            case "bias":
                cone.SetParam(ConeTwistJoint3D.Param.Bias, value);
                break;
            case "softness":
                cone.SetParam(ConeTwistJoint3D.Param.Softness, value);
                break;
            case "relaxation":
                cone.SetParam(ConeTwistJoint3D.Param.Relaxation, value);
                break;
            default:
                GD.PrintErr("[TCP] Unknown conetwist param: " + paramName);
                break;
        }
    }

    /// <summary>
    /// Applies a pin parameter at once on the caller's thread; the names match those used by
    /// link_cube_chains.
    /// </summary>
    private void HandlePinJointParam(PinJoint3D pin, string paramName, float value)
    {
        switch (paramName)
        {
            case "bias":
                pin.SetParam(PinJoint3D.Param.Bias, value);
                break;
            case "damping":
                pin.SetParam(PinJoint3D.Param.Damping, value);
                break;
            case "impulse_clamp":
                pin.SetParam(PinJoint3D.Param.ImpulseClamp, value);
                break;
            default:
                GD.PrintErr("[TCP] Unknown pin param: " + paramName);
                break;
        }
    }
    /// <summary>
    /// Joint nodes by name, filled by create_joint, link_cube_chains and LinkBodyCubes and used for
    /// parameter changes and get_joints_for_cube. Bones are not recorded here.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Joint3D> _joints = new System.Collections.Generic.Dictionary<string, Joint3D>();
    // On client: key = jointName (or boneName), value = tuple(cubeA, cubeB, meshInstance)
    private Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)> _clientActiveJoints;
    private Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)> _clientActiveBones;
    /// <summary>
    /// Server-side joint and bone visuals: the two linked cubes and the cylinder mesh drawn between
    /// them. These drive UpdateJointVisuals and UpdateBoneVisuals, are replayed to late joiners and
    /// are searched by CleanupCube.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, (RigidBody3D cubeA, RigidBody3D cubeB, MeshInstance3D mesh)> _activeJoints = new System.Collections.Generic.Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)>();
    private System.Collections.Generic.Dictionary<string, (RigidBody3D cubeA, RigidBody3D cubeB, MeshInstance3D mesh)> _activeBones = new System.Collections.Generic.Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)>();

    /// <summary>
    /// Peer-side creation of a joint cylinder. It needs both cubes to exist locally already, which
    /// OnPeerConnected ensures by sending cubes first. The mesh starts at the midpoint with the
    /// centre-to-centre length, and UpdateClientVisuals keeps it there each frame; unlike the
    /// server's joint visual, the peer copy spans centre to centre rather than surface to surface.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncCreateJointVisual(string jointName, string cubeAName, string cubeBName)
    {
        // Make sure we're a client
        if (Multiplayer.IsServer())
            return;

        // Find the cube nodes
        if (!_cubes.TryGetValue(cubeAName, out RigidBody3D rbA)
        || !_cubes.TryGetValue(cubeBName, out RigidBody3D rbB))
        {
            GD.PrintErr($"[Client] SyncCreateJointVisual: Could not find cubes {cubeAName} or {cubeBName}");
            return;
        }

        // Create a mesh
        var meshInstance = new MeshInstance3D();
        meshInstance.Name = jointName + "_visual";

        var cylMesh = new CylinderMesh();
        cylMesh.TopRadius = 0.1f;
        cylMesh.BottomRadius = 0.1f;
        cylMesh.Height = rbA.GlobalPosition.DistanceTo(rbB.GlobalPosition);

        meshInstance.Mesh = cylMesh;

        // Put it midway
        Vector3 mid = (rbA.GlobalPosition + rbB.GlobalPosition) * 0.5f;
        meshInstance.GlobalPosition = mid;

        AddChild(meshInstance);

        // Store in the client's activeJoints
        _clientActiveJoints[jointName] = (rbA, rbB, meshInstance);
    }

    /// <summary>
    /// Peer-side removal; an unknown name, for example a visual that failed to create, is ignored.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncRemoveJointVisual(string jointName)
    {
        // Only the client needs to do the actual removal
        if (Multiplayer.IsServer())
            return;

        if (_clientActiveJoints.TryGetValue(jointName, out var tuple))
        {
            // Free the mesh
            var mesh = tuple.Item3;
            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.QueueFree();
            }

            // Remove from dictionary
            _clientActiveJoints.Remove(jointName);
        }
    }

    /// <summary>
    /// Peer-side bone cylinder, built like the joint visual and tracked in the separate bone map.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncCreateBoneVisual(string boneName, string cubeAName, string cubeBName)
    {
        if (Multiplayer.IsServer())
            return;

        if (!_cubes.TryGetValue(cubeAName, out RigidBody3D cubeA) ||
            !_cubes.TryGetValue(cubeBName, out RigidBody3D cubeB))
        {
            GD.PrintErr($"[Client] SyncCreateBoneVisual: Could not find cubes {cubeAName} or {cubeBName}");
            return;
        }

        var meshInstance = new MeshInstance3D();
        meshInstance.Name = boneName + "_visual";
        var cylMesh = new CylinderMesh();
        cylMesh.TopRadius = 0.1f;
        cylMesh.BottomRadius = 0.1f;
        cylMesh.Height = cubeA.GlobalPosition.DistanceTo(cubeB.GlobalPosition);
        meshInstance.Mesh = cylMesh;
        Vector3 mid = (cubeA.GlobalPosition + cubeB.GlobalPosition) * 0.5f;
        meshInstance.GlobalPosition = mid;
        AddChild(meshInstance);

        _clientActiveBones[boneName] = (cubeA, cubeB, meshInstance);
    }

    /// <summary>
    /// Peer-side removal of a bone cylinder; unknown names are ignored.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncRemoveBoneVisual(string boneName)
    {
        if (Multiplayer.IsServer())
            return;

        if (_clientActiveBones.TryGetValue(boneName, out var tuple))
        {
            var mesh = tuple.Item3;
            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.QueueFree();
            }
            _clientActiveBones.Remove(boneName);
        }
    }

    /// <summary>
    /// Peer-side pose update shared by joint and bone maps, using the same centre-to-centre
    /// geometry as UpdateBoneVisuals. Entries whose cubes or mesh were freed are dropped after the
    /// loop, and pairs closer than 0.001 keep their previous pose.
    /// </summary>
    private void UpdateClientVisuals(System.Collections.Generic.Dictionary<string, (RigidBody3D cubeA, RigidBody3D cubeB, MeshInstance3D mesh)> visuals, string type)
    {
        var toRemove = new System.Collections.Generic.List<string>();

        foreach (var kvp in visuals)
        {
            string key = kvp.Key;
            var (cubeA, cubeB, meshInstance) = kvp.Value;

            if (!GodotObject.IsInstanceValid(cubeA) || !GodotObject.IsInstanceValid(cubeB) || !GodotObject.IsInstanceValid(meshInstance))
            {
                if (GodotObject.IsInstanceValid(meshInstance))
                {
                    meshInstance.QueueFree();
                }
                toRemove.Add(key);
                continue;
            }

            Vector3 posA = cubeA.GlobalPosition;
            Vector3 posB = cubeB.GlobalPosition;
            float length = posA.DistanceTo(posB);

            if (length < 0.001f)
                continue;

            Vector3 mid = (posA + posB) * 0.5f;
            Vector3 direction = (posB - posA).Normalized();

            Vector3 yAxis = direction;
            Vector3 arbitrary = Vector3.Right;
            if (Mathf.Abs(yAxis.Dot(arbitrary)) > 0.99f)
                arbitrary = Vector3.Forward;

            Vector3 zAxis = arbitrary.Cross(yAxis).Normalized();
            Vector3 xAxis = yAxis.Cross(zAxis).Normalized();

            Basis basis = new Basis(xAxis, yAxis, zAxis);
            meshInstance.GlobalTransform = new Transform3D(basis, mid);

            if (meshInstance.Mesh is CylinderMesh cyl)
                cyl.Height = length;
        }

        foreach (string key in toRemove)
            visuals.Remove(key);
    }

    /// <summary>
    /// Converts a Godot array of at least three numeric entries into a Vector3; any other input
    /// makes the cast or index throw.
    /// </summary>
    private Vector3 ParseVector3(object raw)
    {
        var arr = (Godot.Collections.Array)raw;
        return new Vector3(
            Convert.ToSingle(arr[0]),
            Convert.ToSingle(arr[1]),
            Convert.ToSingle(arr[2])
        );
    }

    /// <summary>
    /// Gives each mesh child its own new material, so colouring one cube never changes another that
    /// shares the same mesh resource. Only the server broadcasts, and peers call back with
    /// broadcast false so the colour does not bounce back. The colour is also stored as metadata on
    /// the cube.
    /// </summary>
    private void SetCubeColor(RigidBody3D cube, Color color, bool broadcast = true)
    {
        foreach (Node child in cube.GetChildren())
        {
            if (child is MeshInstance3D mesh)
            {
                var material = new StandardMaterial3D();
                material.AlbedoColor = color;
                mesh.MaterialOverride = material;
            }
        }

        // Sync to clients
        if (broadcast && Multiplayer.IsServer())
        {
            Rpc(nameof(SyncCubeColor), cube.Name, color);
        }
        cube.SetMeta("color", color);
    }

    /// <summary>
    /// Peer-side colour update; the server ignores it and unknown cubes are skipped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void SyncCubeColor(string cubeName, Color color)
    {
        if (!Multiplayer.IsServer())
        {
            if (_cubes.TryGetValue(cubeName, out RigidBody3D cube))
            {
                SetCubeColor(cube, color, broadcast: false); // Prevent infinite loop
            }
        }
    }

    /// <summary>
    /// Links every pair of cubes whose names start with prefix and whose centres are no more than 3
    /// units apart; four matching cubes mean six pairs are checked. Only hinge joints are built,
    /// and any other type logs once per pair. Parameters are applied before the joint enters the
    /// tree. The name has no GUID, so relinking the same pair replaces its _joints entry. These
    /// joints get no cylinder visual and are not in _activeJoints, so peers and the visual updates
    /// do not see them.
    /// </summary>
    public void LinkBodyCubes(string prefix, string jointType, System.Collections.Generic.Dictionary<string, float> jointParams)
    {
        float threshold = 3.0f;  // Distance threshold for joint creation
        var cubeNodes = _cubes
            .Where(kvp => kvp.Key.StartsWith(prefix))
            .Select(kvp => kvp.Value)
            .ToList();
        for (int i = 0; i < cubeNodes.Count; i++)
        {
            for (int j = i + 1; j < cubeNodes.Count; j++)
            {
                RigidBody3D cube1 = cubeNodes[i];
                RigidBody3D cube2 = cubeNodes[j];
                float distance = cube1.GlobalPosition.DistanceTo(cube2.GlobalPosition);
                if (distance <= threshold)
                {
                    Vector3 jointPosition = (cube1.GlobalPosition + cube2.GlobalPosition) * 0.5f;
                    Joint3D joint = null;

                    switch (jointType.ToLower())
                    {
                        case "hinge":
                            var hingeJoint = new HingeJoint3D();
                            hingeJoint.GlobalPosition = jointPosition;
                            joint = hingeJoint;
                            break;
                        default:
                            GD.PrintErr("Unsupported joint type: " + jointType);
                            continue;
                    }

                    // Adjust joint parameters.
                    foreach (var kvp in jointParams)
                    {
                        string param = kvp.Key.ToLower();
                        float paramValue = kvp.Value;
                        if (joint is HingeJoint3D hinge)
                        {
                            switch (param)
                            {
                                case "limit_upper":
                                    hinge.SetParam(HingeJoint3D.Param.LimitUpper, paramValue);
                                    break;
                                case "limit_lower":
                                    hinge.SetParam(HingeJoint3D.Param.LimitLower, paramValue);
                                    break;
                                case "motor_enable":
                                    // Here any absolute value above 0.001 enables the motor, so 0
                                    // turns it off.
                                    bool enableMotor = Math.Abs(paramValue) > 0.001f;
                                    hinge.SetFlag(HingeJoint3D.Flag.EnableMotor, enableMotor);
                                    break;
                                case "motor_target_velocity":
                                    hinge.SetParam(HingeJoint3D.Param.MotorTargetVelocity, paramValue);
                                    break;
                                case "motor_max_impulse":
                                    hinge.SetParam(HingeJoint3D.Param.MotorMaxImpulse, paramValue);
                                    break;
                                default:
                                    GD.PrintErr("Unsupported joint parameter: " + param);
                                    break;
                            }
                        }
                    }

                    joint.NodeA = cube1.GetPath();
                    joint.NodeB = cube2.GetPath();
                    joint.Name = $"joint_{jointType}_{cube1.Name}_{cube2.Name}";

                    AddChild(joint);
                    _joints[joint.Name] = joint;
                    var greyColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
                    SetCubeColor(cube1, greyColor);
                    SetCubeColor(cube2, greyColor);

                    GD.Print($"Created joint {joint.Name} between {cube1.Name} and {cube2.Name}");
                }
            }
        }
    }
}
