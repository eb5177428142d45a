using Godot;
using System;
using System.Globalization;
using System.Net.Sockets;

public partial class Example : Node3D {

	private ENetMultiplayerPeer _multiplayerPeer;
	private Control _menu;
	private string versionNumber = "1.7.1";

	private CubeSyncServer _cubeSyncServer;
	private TcpPoolServer _tcpPoolServer;
	private TcpClient _tcpClient;
	private NetworkStream _tcpClientStream;
	private PlanetManager _planetManager;

	public override void _Ready() {

		// Initialize CubeSyncServer
		_cubeSyncServer = new CubeSyncServer();
		_cubeSyncServer.Name = "CubeSyncServer";
		
		AddChild(_cubeSyncServer);

		// Get references to UI elements
		_menu = GetNode<Control>("CanvasLayer/CanvasLayer/Menu");
		_planetManager = new PlanetManager();
		_planetManager.Name = "PlanetManager";
		AddChild(_planetManager);
		// The grid is generated before the headless check, so it exists in every mode.
		_planetManager.GeneratePlanetGrid(30, 30, 30, 800, 800, Vector3.Zero);

		string[] args = OS.GetCmdlineArgs();
		GD.Print("Command-line arguments: ", string.Join(" ", args));

		// **Check for "-headless" argument**
		if (Array.Exists(args, arg => arg == "-headless")) {
			InitializeHeadless(); // Trigger headless setup
		}

	}

/**
	Create the dedicated client
**/
	private void OnJoinPressed() {
		// Convert.ToInt32 throws FormatException when the field is empty or not a number, so
		// nothing is set up.
		var udpPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/UDPPort").Text);
		_multiplayerPeer = new ENetMultiplayerPeer();
		
		// A bandwidth of 0 means unlimited and a local port of 0 lets the system choose one.
		_multiplayerPeer.CreateClient(_menu.GetNode<LineEdit>("Ip").Text, udpPort, 0, 0, 0, 0);
		Multiplayer.MultiplayerPeer = _multiplayerPeer;
		
		Global.UDPServerPort = udpPort;
		GD.Print($"Client connected to server on port {udpPort}");
		SetCanvasLayerVisibility(false);
		
		//add client for the TCP action server
		var tcpPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPPort").Text);

		// initiate TCP client connection, closing the one of an earlier Join
		_tcpClient?.Close();
		_tcpClient = new TcpClient();
		// Connect blocks until the connection succeeds and throws if it fails. By that point the
		// ENet peer is already assigned and the menu hidden.
		_tcpClient.Connect(_menu.GetNode<LineEdit>("Ip").Text, tcpPort);
		_tcpClientStream = _tcpClient.GetStream();
		
		Global.TCPActionServerPort = tcpPort;
		GD.Print($"Connected to TCP server on port {tcpPort}");
	}

	/**
		Create the listen server
	**/
	private void OnHostPressed() {
		// Convert the port number from the text input
		var udpPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/UDPPort").Text);

		_multiplayerPeer = new ENetMultiplayerPeer();
		// At most 32 clients can connect.
		_multiplayerPeer.CreateServer(udpPort, 32, 0, 0, 0);
		Multiplayer.MultiplayerPeer = _multiplayerPeer;
		Global.UDPServerPort = udpPort;
		GD.Print($"Server started on port {udpPort}");

		// Subscribed only after the server exists. The handler spawns a character for each joining
		// client, but it never fires for the host's own peer, so the host spawns itself separately
		// below.
		Multiplayer.PeerConnected += (id) => AddPlayerCharacter((int)id);

		SetCanvasLayerVisibility(false);

		// **Server should also create its own player**
		AddPlayerCharacter(Multiplayer.GetUniqueId());

		//add TCP server listen for TCP connections
		//retrieve the TCP port number from the text input
		var tcpPort = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPPort").Text);

		// start the action server first
		_tcpPoolServer = new TcpPoolServer(tcpPort, this);
		_tcpPoolServer.Start();
		Global.TCPActionServerPort = tcpPort;

		// then start the worker server
		var tcpWorkers = Convert.ToInt32(_menu.GetNode<LineEdit>("Panel/TCPWorkers").Text);
		// The value from the TCPWorkers field is stored as TCPServerPort and passed on to the
		// worker server. It starts after the action server, as the comment above says.
		Global.TCPServerPort = tcpWorkers;
		_cubeSyncServer.StartTcpServer(Global.TCPServerPort);
	}

	/**
	Spawn player character
	**/
	private void AddPlayerCharacter(int id) {
		// Load the player character scene
		var playerScene = GD.Load<PackedScene>("res://player_character/player_character.tscn");
		var playerInstance = (PlayerCharacter)playerScene.Instantiate();
		
		// Set the node name to the client ID (must be unique)
		playerInstance.Name = id.ToString();
		
		// Add to the scene (but remains hidden until `Initialize()` is called)
		AddChild(playerInstance);
		
		// **Assign multiplayer authority to this player**
		playerInstance.SetMultiplayerAuthority(id);
		GD.Print($"Assigned multiplayer authority {id} to PlayerCharacter {playerInstance.Name}");

		// Ensure the server assigns authority to itself if it's the server
		if (Multiplayer.IsServer() && id == Multiplayer.GetUniqueId()) {
			GD.Print($"[Server] Setting authority for itself: {id}");
			playerInstance.SetMultiplayerAuthority(id);
		}

		// **Call Initialize() to enable player logic**
		playerInstance.Initialize(_cubeSyncServer);
	}

	// Send a position and rotation to the TCP action server
	public void SendTcpMessage(Vector3 position, Vector3 rotation)
	{
		if (_tcpClientStream != null && _tcpClientStream.CanWrite){
			// The wire format is two Vector3 strings joined by ';', for example "(1, 2, 3);(0, 90,
			// 0)", ended by a newline. OnTcpMessage and ParseVector3 rely on exactly this shape.
			string msg = $"{position};{rotation}";
			byte[] data = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
			_tcpClientStream.Write(data, 0, data.Length);
			GD.Print("Sent TCP message: " + msg);
		}
	}

	public void OnTcpMessage(string msg) {
		GD.Print("OnTcpMessage called with: " + msg);

		// split the message on the separator ';' to re-obtain both vectors
		string[] parts = msg.Split(';');
		// Any message that does not split into exactly two parts is logged and dropped, with no
		// cube created.
		if (parts.Length == 2) {
			// convert each part back to its respective Vector3
			Vector3 position = ParseVector3(parts[0]);
			Vector3 rotation = ParseVector3(parts[1]);
			// The cube is attributed to the local peer id, not to whichever peer sent the message.
			long peerId = Multiplayer.GetUniqueId();
			
			GD.Print($"Parsed position: {position}, rotation: {rotation}");

			// create cube using parsed values and the local peer identifier
			_cubeSyncServer.CreateCube(position, rotation, peerId);
		}
		else {
			GD.Print("Message format unexpected.");
		}
	}

	// helper function to convert a string like "(x, y, z)" back to a Vector3
	private Vector3 ParseVector3(string s) {
		// remove any parenthesis and whitespace
		s = s.Replace("(", "").Replace(")", "").Trim();
		string[] comps = s.Split(',');
		// A part that does not hold three components gives Vector3.Zero rather than an error. A
		// component that is not a number makes float.Parse throw. Numbers are read with '.' as
		// the decimal point, as Vector3 writes them, whatever the machine's culture.
		if (comps.Length != 3)
			return Vector3.Zero;
		float x = float.Parse(comps[0], CultureInfo.InvariantCulture);
		float y = float.Parse(comps[1], CultureInfo.InvariantCulture);
		float z = float.Parse(comps[2], CultureInfo.InvariantCulture);
		return new Vector3(x, y, z);
	}

	

	public override void _Process(double delta)
	{
		base._Process(delta);
		
		// Guards frames where the planet manager is absent, so nothing is dereferenced.
		if (_planetManager == null) return;

		// Get the local player's ID.
		int localPeerId = Multiplayer.GetUniqueId();
		
		// Convert the ID to a string and get the player node.
		var player = GetNodeOrNull<PlayerCharacter>(localPeerId.ToString());
		
		if (player != null)
		{
			_planetManager.UpdatePlanetsNearPlayer(player.GlobalPosition);
		}
	}

	private void ToggleCanvasLayer() {
		var canvasLayer = _menu.GetParent() as CanvasLayer;

		if (canvasLayer != null) {
			// Toggle visibility of the CanvasLayer
			canvasLayer.Visible = !canvasLayer.Visible;
			GD.Print($"CanvasLayer visibility toggled: {canvasLayer.Visible}");
		} else {
			GD.PrintErr("CanvasLayer not found! Check scene structure.");
		}
	}

	private void SetCanvasLayerVisibility(bool isVisible) {
		var canvasLayer = _menu.GetParent() as CanvasLayer;

		if (canvasLayer != null) {
			// Set visibility of the CanvasLayer
			canvasLayer.Visible = isVisible;
			GD.Print($"CanvasLayer visibility set to: {isVisible}");
		} else {
			GD.PrintErr("CanvasLayer not found! Check scene structure.");
		}
	}

	// **Headless Mode Setup**
	private void InitializeHeadless() {
		GD.Print("Starting in headless mode...");

		// **Run with a minimal window (Godot still requires one)**
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Minimized);
		// The window is kept at 1x1 so the headless instance needs no visible display.
		DisplayServer.WindowSetSize(new Vector2I(1, 1));

		string[] args = OS.GetCmdlineArgs();
        foreach (string arg in args)
        {
			if (arg.StartsWith("-spawnRadius="))
            {
                // A value that cannot be parsed leaves the existing Global setting unchanged. The
                // same holds for every numeric option below.
                if (float.TryParse(arg.Substring("-spawnRadius=".Length), out float parsed))
                    Global.SpawnRadius = parsed;
            }
            else if (arg.StartsWith("-despawnRadius="))
            {
                if (float.TryParse(arg.Substring("-despawnRadius=".Length), out float parsed))
                    Global.DespawnRadius = parsed;
            }
            else if (arg.StartsWith("-initRadius="))
            {
                if (float.TryParse(arg.Substring("-initRadius=".Length), out float parsed))
                    Global.InitRadius = parsed;
            }
            else if (arg.StartsWith("-deinitRadius="))
            {
                if (float.TryParse(arg.Substring("-deinitRadius=".Length), out float parsed))
                    Global.DeinitRadius = parsed;
            }
            else if (arg.StartsWith("-maxInitPlanets="))
            {
                if (int.TryParse(arg.Substring("-maxInitPlanets=".Length), out int parsed))
                    Global.MaxInitPlanets = parsed;
            }
            else if (arg.StartsWith("-limitPlanetsToCell="))
            {
                // Expected format: "x,y,z"
                var cellStr = arg.Substring("-limitPlanetsToCell=".Length);
                var parts = cellStr.Split(',');
                // All three cell coordinates must parse as integers, otherwise no cell limit is
                // applied. For example, -limitPlanetsToCell=2,0,5 sets the cell to (2, 0, 5).
                if (parts.Length == 3 &&
                    int.TryParse(parts[0], out int cellX) &&
                    int.TryParse(parts[1], out int cellY) &&
                    int.TryParse(parts[2], out int cellZ))
                {
                    Global.LimitPlanetsToCell = true;
                    Global.DesiredGridCell = new Vector3I(cellX, cellY, cellZ);
                }
            }
			else if (arg.StartsWith("-MonitorMode"))
            {
                Global.MonitorMode = true;
                _cubeSyncServer.EnableResourceMonitoring();
            }
			else if (arg.StartsWith("-UDPPort="))
            {
                if (int.TryParse(arg.Substring("-UDPPort=".Length), out int parsed))
                {
                    // The field text is what OnHostPressed later reads. That call also reassigns
                    // the Global value from the field.
                    _menu.GetNode<LineEdit>("Panel/UDPPort").Text = parsed.ToString();
                    Global.UDPServerPort = parsed;
                }
            }
			else if (arg.StartsWith("-TCPPort="))
            {
                if (int.TryParse(arg.Substring("-TCPPort=".Length), out int parsed))
                {
                    _menu.GetNode<LineEdit>("Panel/TCPPort").Text = parsed.ToString();
                    Global.TCPActionServerPort = parsed;
                }
            }
            else if (arg.StartsWith("-TCPWorkers="))
            {
                if (int.TryParse(arg.Substring("-TCPWorkers=".Length), out int parsed))
                {
                    _menu.GetNode<LineEdit>("Panel/TCPWorkers").Text = parsed.ToString();
                    Global.TCPServerPort = parsed;
                }
            }

        }

		// Headless mode ends by hosting, and OnHostPressed reads its ports from the menu fields,
		// so the arguments above must be written into those fields before this call.
		OnHostPressed();
	}

	private void SpawnSquishyBall()
	{
		// **Create a RigidBody3D instead of StaticBody3D**
		RigidBody3D squishyBall = new RigidBody3D();
		squishyBall.Name = "SquishyBall";
		squishyBall.Position = new Vector3(0, 200, 0);

		// **Set collision layer & mask so it interacts with the ground**
		squishyBall.CollisionLayer = 1;
		squishyBall.CollisionMask = 1;

		AddChild(squishyBall);

		// **Add Collision Shape (must match mesh)**
		CollisionShape3D collisionShape = new CollisionShape3D();
		SphereShape3D sphereShape = new SphereShape3D();
		// This radius matches the mesh radius of 5, and the mesh height of 10 is its diameter.
		sphereShape.Radius = 5f; // Ball size
		collisionShape.Shape = sphereShape;
		squishyBall.AddChild(collisionShape);

		// **Add Mesh (Visual representation)**
		MeshInstance3D mesh = new MeshInstance3D();
		SphereMesh sphereMesh = new SphereMesh();
		sphereMesh.Radius = 5f;
		sphereMesh.Height = 10f;
		mesh.Name = "MeshInstance3D";
		mesh.Mesh = sphereMesh;
		squishyBall.AddChild(mesh);

		// **Assign Physics Material for Natural Motion**
		PhysicsMaterial physicsMaterial = new PhysicsMaterial();
		physicsMaterial.Bounce = 0.8f; // High bounce
		physicsMaterial.Friction = 0.2f;
		squishyBall.PhysicsMaterialOverride = physicsMaterial;

		// **Enable Gravity & Make it React**
		squishyBall.GravityScale = 0.5f; // Floaty effect
		squishyBall.LinearDamp = 0.3f;
		squishyBall.AngularDamp = 0.3f;

		// **Create Deformation Shader**
		var shader = new Shader();
		// With squish_amount at 0.2, vertex y is scaled by 0.6 and x and z by 1.3. At 0.5 the
		// height collapses to 0.
		shader.Code = @"
		shader_type spatial;
		render_mode cull_disabled;

		uniform float squish_amount = 0.0;

		void vertex() {
			VERTEX.y *= 1.0 - (squish_amount * 2.0);
			VERTEX.x *= 1.0 + (squish_amount * 1.5);
			VERTEX.z *= 1.0 + (squish_amount * 1.5);
		}
	";

		var material = new ShaderMaterial();
		material.Shader = shader;
		mesh.MaterialOverride = material;

		// **Attach the Squishy Ball Script**
		var squishyScript = GD.Load<Script>("res://code/SquishyBall.cs");
		if (squishyScript == null)
		{
			GD.PrintErr("Failed to load script at res://code/SquishyBall.cs!");
		}
		else
		{
			// The ground is only added when the script loads. If loading fails, the ball falls
			// with nothing beneath it.
			squishyBall.SetScript(squishyScript);

			// **Add Ground Plane**
			var ground = new StaticBody3D();
			ground.Position = new Vector3(0, 0, 0);

			var groundCollision = new CollisionShape3D();
			var groundShape = new BoxShape3D();
			groundShape.Size = new Vector3(100, 1, 100); // Large flat surface
			groundCollision.Shape = groundShape;
			ground.AddChild(groundCollision);

			// **Ensure Ground Uses the Same Collision Layer**
			ground.CollisionLayer = 1;
			ground.CollisionMask = 1;

			AddChild(ground);
		}
	}
}
