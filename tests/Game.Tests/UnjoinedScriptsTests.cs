/*
 * Serves as the caller for scripts that nothing else runs. It spawns and resets cubes between two
 * launched trees joined by ENet, adds eyes to a cube and drives a gravity player on a bare
 * SceneTree. It also builds procedural trees and clouds, sends through TCP and WebSocket clients,
 * converts Vector3 to and from JSON and fills Global's planet grid. Script-private state is read
 * by reflection through TestSupport.Field. Each test quits the trees it launched and resets shared
 * state, such as the error writer, mouse mode and planet grid, in finally blocks or at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>Scripts that no scene of this source loads or nothing calls: each test is their caller.</summary>
public class UnjoinedScriptsTests
{
	/// <summary>
	/// Used by the converter tests so that JsonSerializer reads and writes Vector3 through the
	/// game's converter.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { Converters = { new Vector3JsonConverter() } };

	private static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
		Assert.True(expected.DistanceTo(actual) < tolerance, $"expected {expected}, got {actual}");

	/// <summary>
	/// Unlike Session.Until this does not assert, so the assertion that follows reports any
	/// timeout. Only the trees passed in are stepped.
	/// </summary>
	private static void Until(Func<bool> done, params SceneTree[] trees)
	{
		for (int i = 0; i < 400 && !done(); i++) { foreach (var tree in trees) tree.Frames(1); Thread.Sleep(5); }
	}

	[Fact]
	public void SpawnInitialCubesBuildsTheGridAndResetAICubesSyncsSpawnPositionsToAClient()
	{
		var server = TestSupport.Launch();
		var client = TestSupport.Launch();
		try
		{
			// The peers are set on the trees directly, which bypasses the menu. The server listens
			// on 24001 and the client connects over loopback.
			var host = new ENetMultiplayerPeer();
			Assert.Equal(Error.Ok, host.CreateServer(24001));
			server.Multiplayer.MultiplayerPeer = host;
			var peer = new ENetMultiplayerPeer();
			peer.CreateClient("127.0.0.1", 24001);
			client.Multiplayer.MultiplayerPeer = peer;
			var sync = server.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer");
			// Both dictionaries are keyed by the cube's name, which is how a server cube's copy on
			// the client is found.
			var cubes = TestSupport.Field<Dictionary<string, RigidBody3D>>(sync, "_cubes");
			var copies = TestSupport.Field<Dictionary<string, RigidBody3D>>(client.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer"), "_cubes");
			// Both sides must see each other before spawning, or the client would miss the spawn
			// RPCs.
			Until(() => server.Multiplayer.GetPeers().Length > 0 && client.Multiplayer.GetPeers().Length > 0, server, client);

			sync.Call("SpawnInitialCubes");
			// A 5 by 5 by 5 grid spaced 5 apart gives 125 cubes, with coordinates from 0 to 20.
			var grid = from x in Enumerable.Range(0, 5) from y in Enumerable.Range(0, 5) from z in Enumerable.Range(0, 5) select new Vector3(x * 5, y * 5, z * 5);
			Assert.Equal(125, cubes.Count);
			Assert.True(grid.ToHashSet().SetEquals(cubes.Values.Select(c => c.GlobalPosition)));
			Until(() => copies.Count == 125, server, client);
			Assert.Equal(125, copies.Count);

			var cube = cubes.Values.First();
			var copy = copies[cube.Name];
			var spawn = (Vector3)cube.GetMeta("spawn_position");
			cube.GlobalPosition = spawn + new Vector3(3, -40, 2);
			cube.LinearVelocity = new Vector3(1, 2, 3);
			cube.AngularVelocity = Vector3.One;
			// Moving the server cube 40 down shows that its position reaches the client's copy
			// through syncing, not only at spawn.
			Until(() => copy.GlobalPosition.DistanceTo(spawn) > 1, server, client);
			Near(spawn + new Vector3(3, -40, 2), copy.GlobalPosition);

			sync.Call("ResetAICubes");
			// The reset works on the server at once, with no frame stepped: each cube is back at
			// its spawn_position meta with zero velocities.
			Assert.All(cubes.Values, c =>
			{
				Near((Vector3)c.GetMeta("spawn_position"), c.GlobalPosition);
				Assert.Equal((Vector3.Zero, Vector3.Zero), (c.LinearVelocity, c.AngularVelocity));
			});
			// Only the client steps: what moves the copy back is the reset's own RPC.
			Until(() => copy.GlobalPosition.DistanceTo(spawn) < 1e-4f, client);
			Near(spawn, copy.GlobalPosition);
		}
		finally { server.Quit(); client.Quit(); }
	}

	[Fact]
	public void SpawnInitialCubesOnAClientPrintsAnErrorAndSpawnsNothing()
	{
		var tree = TestSupport.Launch();
		var errors = Console.Error;
		var captured = new StringWriter();
		try
		{
			var peer = new ENetMultiplayerPeer();
			peer.CreateClient("127.0.0.1", 24002);
			// A client peer makes the tree not the server, whether or not anything answers on that
			// port.
			tree.Multiplayer.MultiplayerPeer = peer;
			var sync = tree.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer");
			// The error is caught through Console.Error. The finally block restores the writer
			// even if the call throws.
			Console.SetError(captured);
			sync.Call("SpawnInitialCubes");
			Console.SetError(errors);
			Assert.Contains("SpawnInitialCubes called, but we're not the server!", captured.ToString());
			Assert.Empty(TestSupport.Field<Dictionary<string, RigidBody3D>>(sync, "_cubes"));
			Assert.Empty(sync.GetChildren().OfType<RigidBody3D>());
		}
		finally { Console.SetError(errors); tree.Quit(); }
	}

	[Fact]
	public void AddEyesPutsTheFourNamedEyePartsOnTheCube()
	{
		var tree = TestSupport.Launch();
		var cube = new RigidBody3D();
		tree.Root.AddChild(cube);
		CharacterEditor.AddEyes(cube);
		var parts = cube.GetChildren().Cast<MeshInstance3D>().ToDictionary(m => (string)m.Name);
		Assert.Equal(new[] { "LeftEyeWhite", "LeftEyePupil", "RightEyeWhite", "RightEyePupil" }, parts.Keys);
		foreach (var (name, x, z, scale, color) in new[] {
			("LeftEyeWhite", -0.3f, 0.5f, 0.2f, new Color(1, 1, 1)), ("LeftEyePupil", -0.3f, 0.6f, 0.1f, new Color(0, 0, 0)),
			("RightEyeWhite", 0.3f, 0.5f, 0.2f, new Color(1, 1, 1)), ("RightEyePupil", 0.3f, 0.6f, 0.1f, new Color(0, 0, 0)) })
		{
			Near(new Vector3(x, 0.3f, z), parts[name].Position);
			Assert.Equal(new Vector3(scale, scale, scale), parts[name].Scale);
			Assert.IsType<SphereMesh>(parts[name].Mesh);
			Assert.Equal(color, ((StandardMaterial3D)parts[name].MaterialOverride).AlbedoColor);
		}
		// The two whites share one material instance.
		Assert.Same(parts["LeftEyeWhite"].MaterialOverride, parts["RightEyeWhite"].MaterialOverride);
		tree.Quit();
	}

	[Fact]
	public void LocalPlayerWithGravityMovesTurnsAndTogglesTheMouseWhileARemoteOneDoesNothing()
	{
		PlayerCharWithGraity Player(SceneTree tree, string id)
		{
			// Camera and synchronizer are added before the body enters the tree, so they already
			// exist when its ready code runs.
			var body = new PlayerCharWithGraity { Name = id };
			body.AddChild(new Camera3D { Name = "Camera3D" });
			body.AddChild(new CustomMultiplayerSynchronizer { Name = "MultiplayerSynchronizer" });
			tree.Root.AddChild(body);
			return body;
		}
		// A tree of its own: the main scene's ToggleCanvas also toggles the mouse mode on Escape.
		var tree = new SceneTree();
		var mouseMode = Input.MouseMode;
		try
		{
			Input.MouseMode = Input.MouseModeEnum.Visible;
			var local = Player(tree, "1");
			var remote = Player(tree, "5");
			Camera3D Camera(PlayerCharWithGraity body) => body.GetNode<Camera3D>("Camera3D");
			// The body named "1" acts as local, taking the current camera and capturing the mouse.
			// The body named "5" does neither.
			Assert.Equal((true, false, Input.MouseModeEnum.Captured), (Camera(local).Current, Camera(remote).Current, Input.MouseMode));
			local.LinearVelocity = new Vector3(0, -3, 0);
			remote.LinearVelocity = new Vector3(1, 2, 3);

			void Move(Vector3 expected, params Key[] held)
			{
				foreach (var key in held) Input.Hold(key, true);
				tree.Frames(1);
				foreach (var key in held) Input.Hold(key, false);
				// The held keys set only the horizontal velocity at 10 per axis, and the Y of -3
				// is kept. W with D gives 10/√2 ≈ 7.071 on each axis.
				Near(expected, local.LinearVelocity);
			}
			float diagonal = 10 / MathF.Sqrt(2);
			Move(new Vector3(0, -3, -10), Key.W);
			Move(new Vector3(0, -3, 10), Key.S);
			Move(new Vector3(-10, -3, 0), Key.A);
			Move(new Vector3(10, -3, 0), Key.D);
			Move(new Vector3(diagonal, -3, -diagonal), Key.W, Key.D);

			tree.PushInput(new InputEventMouseMotion { Relative = new Vector2(-450, 0) });
			// 450 px at 0.2 degrees per pixel gives a yaw of π/2. After that, W moves along -X.
			Near(new Vector3(0, Mathf.Pi / 2, 0), local.Rotation);
			Move(new Vector3(-10, -3, 0), Key.W);
			tree.PushInput(new InputEventMouseMotion { Relative = new Vector2(0, -1000) });
			// 1000 px up would be 200 degrees, so the pitch is clamped at +89.
			Near(new Vector3(Mathf.DegToRad(89), 0, 0), Camera(local).Rotation);

			tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
			// The press toggles the mouse to visible, and the release does not toggle it back. A
			// second press captures it again.
			tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = false });
			Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
			tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
			Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);

			// The remote body keeps its set velocity, and neither it nor its camera turned.
			Assert.Equal((new Vector3(1, 2, 3), Vector3.Zero, Vector3.Zero), (remote.LinearVelocity, remote.Rotation, Camera(remote).Rotation));
		}
		finally
		{
			foreach (var key in new[] { Key.W, Key.A, Key.S, Key.D }) Input.Hold(key, false);
			Input.MouseMode = mouseMode;
			tree.Quit();
		}
	}

	[Fact]
	public void TreeGeneratorBuildsTrunkEightBranchesOfSixLeavesAndTheBoxTheSameForTheSameSeed()
	{
		var tree = TestSupport.Launch();
		List<Node> Build(string seed) { var generator = new TreeGenerator(); tree.Root.AddChild(generator); generator.Initialize(seed); return generator.GetChildren(); }
		IEnumerable<(Vector3, Vector3)> Shape(List<Node> parts) => parts.Cast<Node3D>().Select(n => (n.Position, n.Rotation));
		var parts = Build("oak");
		// The parts are a trunk, then each of 8 branches followed by its 6 leaves, then a static
		// body, 58 in all.
		Assert.Equal(1 + 8 * (1 + 6) + 1, parts.Count);
		var trunk = (MeshInstance3D)parts[0];
		var trunkMesh = (CylinderMesh)trunk.Mesh;
		Assert.Equal((5f, 0.5f, 0.2f, 12), (trunkMesh.Height, trunkMesh.BottomRadius, trunkMesh.TopRadius, trunkMesh.RadialSegments));
		// Trunk height 5 centred at y 2.5 puts its base at 0.
		Near(new Vector3(0, 2.5f, 0), trunk.Position);
		for (int b = 0; b < 8; b++)
		{
			var branch = (MeshInstance3D)parts[1 + b * 7];
			Assert.Equal(2f, ((CylinderMesh)branch.Mesh).Height);
			// A branch is 2 high with its origin at the middle, so stepping back one local Y gives
			// its foot. The foot must be on the trunk's axis between heights 2 and 4.5.
			var foot = branch.Position - branch.Transform.Basis.Y;
			Assert.True(Math.Abs(foot.X) < 1e-3 && Math.Abs(foot.Z) < 1e-3 && foot.Y >= 2 - 1e-3 && foot.Y <= 4.5 + 1e-3, $"branch foot {foot}");
			Assert.All(parts.Skip(2 + b * 7).Take(6), leaf => Assert.Equal(0.3f, ((SphereMesh)((MeshInstance3D)leaf).Mesh).Radius));
			// Leaves sit 1.6 to 2.0 m from the branch's base, that is 0.6 to 1.0 m from its midpoint origin.
			Assert.All(parts.Skip(2 + b * 7).Take(6), leaf => Assert.InRange((branch.Transform.AffineInverse() * ((Node3D)leaf).Position).Y, 0.6f - 1e-3f, 1f + 1e-3f));
		}
		var box = Assert.IsType<CollisionShape3D>(Assert.Single(Assert.IsType<StaticBody3D>(parts[^1]).GetChildren()));
		// A 7-high box centred at 3.5 spans heights 0 to 7.
		Assert.Equal((new Vector3(1.25f, 7f, 1.25f), new Vector3(0, 3.5f, 0)), (((BoxShape3D)box.Shape).Size, box.Position));
		// Equal seeds give equal shapes and a different seed a different one. Empty or null seeds
		// build nothing.
		Assert.Equal(Shape(parts), Shape(Build("oak")));
		Assert.NotEqual(Shape(parts), Shape(Build("elm")));
		Assert.Empty(Build(""));
		Assert.Empty(Build(null));
		tree.Quit();
	}

	[Fact]
	public void TreeLowPolyAndCloudBuildTheirParts()
	{
		var tree = TestSupport.Launch();
		var lowPoly = (TreeLowPoly)GD.Load<PackedScene>("res://objs/TreeGenerator.tscn").Instantiate();
		tree.Root.AddChild(lowPoly);
		lowPoly.Initialize("pine");
		var parts = lowPoly.GetChildren().Cast<MeshInstance3D>().ToList();
		// From the scene: a trunk, then 4 branches each followed by 3 leaves, 17 meshes.
		Assert.Equal(1 + 4 * (1 + 3), parts.Count);
		Assert.Equal(6, ((CylinderMesh)parts[0].Mesh).RadialSegments);
		Near(new Vector3(0, 2.5f, 0), parts[0].Position);
		for (int b = 0; b < 4; b++)
		{
			var branch = parts[1 + b * 4];
			Assert.Equal((4, 2f), (((CylinderMesh)branch.Mesh).RadialSegments, ((CylinderMesh)branch.Mesh).Height));
			foreach (var leaf in parts.Skip(2 + b * 4).Take(3))
			{
				var sphere = (SphereMesh)leaf.Mesh;
				Assert.Equal((1f, 4, 4), (sphere.Radius, sphere.RadialSegments, sphere.Rings));
				// Each leaf sits two units along its branch's local Y from the branch origin,
				// within 0.016.
				Near(branch.Position + branch.Transform.Basis.Y * 2, leaf.Position, 0.016f);
			}
		}
		// A TreeLowPoly made with new, not from the scene, given an empty seed builds no children.
		var empty = new TreeLowPoly();
		tree.Root.AddChild(empty);
		empty.Initialize("");
		Assert.Empty(empty.GetChildren());

		for (int seed = 0; seed < 5; seed++)
		{
			var cloud = new Cloud();
			tree.Root.AddChild(cloud);
			cloud.Initialize(new Random(seed));
			var puffs = cloud.GetChildren().Cast<MeshInstance3D>().ToList();
			Assert.InRange(puffs.Count, 15, 30);
			foreach (var puff in puffs)
			{
				Assert.InRange(((SphereMesh)puff.Mesh).Radius, 0.04f, 0.1f);
				var material = (StandardMaterial3D)puff.MaterialOverride;
				Assert.Equal(BaseMaterial3D.TransparencyEnum.Alpha, material.Transparency);
				Assert.InRange(material.AlbedoColor.A, 0.4f, 0.8f);
				Assert.All(new[] { puff.Scale.X, puff.Scale.Y, puff.Scale.Z }, s => Assert.InRange(s, 0.8f - 1e-5f, 1.2f + 1e-5f));
				// Inside the ellipsoid once the shift of up to 0.02 along (1, 1, 1) is taken back.
				var p = puff.Position;
				var axes = new Vector3(0.3f, 0.15f, 0.25f);
				var weights = new Vector3(1 / (axes.X * axes.X), 1 / (axes.Y * axes.Y), 1 / (axes.Z * axes.Z));
				// The weighted squared distance Σ w(p - s)² is smallest at s = Σwp / Σw. That
				// value is clamped to the allowed shift of 0 to 0.02 before the check.
				float shift = Math.Clamp(p.Dot(weights) / (weights.X + weights.Y + weights.Z), 0, 0.02f);
				var q = p - new Vector3(shift, shift, shift);
				Assert.True((q * q).Dot(weights) <= 1 + 1e-4f, $"puff at {p} is outside the ellipsoid");
			}
		}
		tree.Quit();
	}

	[Fact]
	public async Task TcpNetworkClientWritesTheMessageAndDelimiterAndDisconnectClosesTheSocket()
	{
		var listener = new TcpListener(IPAddress.Loopback, 24003);
		listener.Start();
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		try
		{
			var socket = new TcpClient();
			await socket.ConnectAsync(IPAddress.Loopback, 24003, timeout.Token);
			using var accepted = await listener.AcceptTcpClientAsync(timeout.Token);
			// The client wraps an already-connected socket and appends the delimiter string after
			// every message.
			var client = new TcpNetworkClient(socket, "<???DONE???---");
			await client.SendMessageAsync("{\"type\":\"get_planets\"}").WaitAsync(timeout.Token);
			const string expected = "{\"type\":\"get_planets\"}<???DONE???---";
			var stream = accepted.GetStream();
			var received = new MemoryStream();
			var buffer = new byte[256];
			// TCP may split the bytes, so reading goes on until the expected length has arrived.
			// The text is ASCII, so the counts of bytes and characters match.
			for (int n; received.Length < expected.Length && (n = await stream.ReadAsync(buffer, timeout.Token)) > 0;) received.Write(buffer, 0, n);
			Assert.Equal(expected, Encoding.UTF8.GetString(received.ToArray()));

			client.Disconnect();
			Assert.False(socket.Connected);
			// A read returning 0 means the listener's side saw the connection close.
			Assert.Equal(0, await stream.ReadAsync(buffer, timeout.Token));
		}
		finally { listener.Stop(); }
	}

	[Fact]
	public async Task WebSocketNetworkClientSendsThroughItsPeerUntilDisconnected()
	{
		var peer = new WebSocketPeer();
		var client = new WebSocketNetworkClient(peer);
		await client.SendMessageAsync("{\"type\":\"héllo\"}");
		// The é must arrive as UTF-8 bytes in a single packet.
		Assert.Equal("{\"type\":\"héllo\"}", Encoding.UTF8.GetString(Assert.Single(peer.Outbox)));
		client.Disconnect();
		Assert.Equal(WebSocketPeer.State.Closed, peer.ReadyState);
		// Once disconnected, a send adds nothing to the outbox.
		await client.SendMessageAsync("late");
		Assert.Single(peer.Outbox);
	}

	/// <summary>
	/// Lower- and upper-case names are both read. Unknown properties such as w are ignored, and
	/// missing ones stay 0.
	/// </summary>
	[Theory]
	[InlineData("{\"x\":1.5,\"y\":-2,\"z\":0.25}", 1.5f, -2f, 0.25f)]
	[InlineData("{\"X\":1,\"Y\":2,\"Z\":3,\"w\":9}", 1f, 2f, 3f)]
	[InlineData("{\"y\":2}", 0f, 2f, 0f)]
	[InlineData("{}", 0f, 0f, 0f)]
	public void Vector3JsonConverterReadsObjects(string json, float x, float y, float z) =>
		Assert.Equal(new Vector3(x, y, z), JsonSerializer.Deserialize<Vector3>(json, Json));

	[Fact]
	public void Vector3JsonConverterWritesAnObjectAndRefusesOtherTokens()
	{
		// Output uses lower-case names, and whole numbers are written without a decimal, as -2.
		Assert.Equal("{\"x\":1.5,\"y\":-2,\"z\":0.25}", JsonSerializer.Serialize(new Vector3(1.5f, -2, 0.25f), Json));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector3>("[1,2,3]", Json));
		Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector3>("5", Json));
	}

	[Fact]
	public void GlobalPlanetsAreAddedFoundClearedAndWrittenAsGetPlanetsSendsThem()
	{
		// The grid is static and shared, so it is cleared before the test and again in finally.
		Global.ClearPlanets();
		try
		{
			var cell = new Vector3I(0, 0, 0);
			var first = new PlanetData(new Vector3(1, 2, 3), 7, "First");
			var second = new PlanetData(new Vector3(4, 5, 6), 8, "Second");
			first.AddTree(new Vector3(0.5f, 1, 0));
			Global.AddPlanet(cell, first);
			Global.AddPlanet(cell, second);
			Global.AddPlanet(new Vector3I(1, 0, -1), new PlanetData(new Vector3(800, 0, -800), 9, "Third"));
			// Lookup needs both the right cell and an exact position, and returns null if either
			// misses.
			Assert.Same(second, Global.GetPlanet(cell, new Vector3(4, 5, 6)));
			Assert.Null(Global.GetPlanet(cell, new Vector3(9, 9, 9)));
			Assert.Null(Global.GetPlanet(new Vector3I(5, 5, 5), new Vector3(1, 2, 3)));

			using (var doc = JsonDocument.Parse(Global.GetPlanetsAsJson()))
			{
				// Keys are cells in Vector3I's ToString form. Each holds an array in the order the
				// planets were added, with Position and TreeLocations written as lower-case x, y,
				// z objects.
				var inCell = doc.RootElement.GetProperty("(0, 0, 0)");
				Assert.Equal(2, inCell.GetArrayLength());
				Assert.Equal(("First", 7), (inCell[0].GetProperty("Name").GetString(), inCell[0].GetProperty("Seed").GetInt32()));
				Assert.Equal("{\"x\":1,\"y\":2,\"z\":3}", inCell[0].GetProperty("Position").GetRawText());
				Assert.Equal("{\"x\":0.5,\"y\":1,\"z\":0}", inCell[0].GetProperty("TreeLocations")[0].GetRawText());
				Assert.Equal("Third", doc.RootElement.GetProperty("(1, 0, -1)")[0].GetProperty("Name").GetString());
			}

			Global.ClearPlanets();
			// With no planets the JSON is an empty object.
			Assert.Equal("{}", Global.GetPlanetsAsJson());
			Assert.Null(Global.GetPlanet(cell, new Vector3(1, 2, 3)));
		}
		finally { Global.ClearPlanets(); }
	}
}
