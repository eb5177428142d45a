/*
 * Runs the game's main scene in headless trees started the way the start program starts them. It
 * checks keyboard, mouse and touch movement, the scale keys, cube creation and how planets spawn,
 * initialise, deinitialise and despawn around the player. A nested Session saves the shared Global
 * planet settings, the ports and the window state, then overrides the planet radii. Its Host, Join
 * and Start methods create trees, and its Frames and Until methods advance every tree together.
 * Dispose puts all of that state back. The tests share static Global state and process-wide Input,
 * so they depend on the assembly-wide setting that turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>Player controls and planet streaming (issue 5), through hosted trees as the start program runs them.</summary>
public class PlayerAndPlanetStreamingTests
{
	/// <summary>Sets the planet settings (planets off by default), hosts, joins or starts headless trees,
	/// and on Dispose releases keys, quits the trees and restores Global.</summary>
	private sealed class Session : IDisposable
	{
		/// <summary>
		/// Field initialisers run before the constructor body, so this holds the values from before
		/// this session changed them. Dispose assigns them back in the same tuple order. It also
		/// covers the cell limit and ports, which the session never sets, so options given to
		/// Start, such as -limitPlanetsToCell, do not carry into later tests.
		/// </summary>
		private readonly (float, float, float, float, int, bool, Vector3I, int, int, int) _saved = (Global.SpawnRadius, Global.DespawnRadius,
			Global.InitRadius, Global.DeinitRadius, Global.MaxInitPlanets, Global.LimitPlanetsToCell, Global.DesiredGridCell,
			Global.UDPServerPort, Global.TCPActionServerPort, Global.TCPServerPort);
		/// <summary>
		/// Saved here and given back in Dispose, so a test leaves the display's size and mode as it
		/// found them.
		/// </summary>
		private readonly (Vector2I, DisplayServer.WindowMode) _window = (DisplayServer.Size, DisplayServer.Mode);
		private readonly List<SceneTree> _trees = new();

		/// <summary>
		/// The values are written before any tree is launched, so every tree in the session starts
		/// with them. ClearPlanets empties the shared grid, so planets from an earlier test are not
		/// counted.
		/// </summary>
		public Session(float spawn = -1, float despawn = 15000, float init = -1, float deinit = 2500, int maxInit = 50)
		{
			(Global.SpawnRadius, Global.DespawnRadius, Global.InitRadius, Global.DeinitRadius, Global.MaxInitPlanets) = (spawn, despawn, init, deinit, maxInit);
			Global.ClearPlanets();
		}

		/// <summary>
		/// Every tree is recorded, so Frames steps it and Dispose quits it. Tests that pass
		/// command-line options call this directly instead of Host or Join.
		/// </summary>
		public Example Start(params string[] args)
		{
			var tree = TestSupport.Launch(args);
			_trees.Add(tree);
			return tree.Root.GetNode<Example>("Main");
		}

		/// <summary>Hosts on udp, with the action server on udp + 1 and the worker server on udp + 2.</summary>
		public Example Host(int udp, Vector3 playerAt = default)
		{
			var main = Start();
			TestSupport.SetPorts(main, udp);
			// Ports must be in the menu fields before the press, because hosting reads them from
			// those fields.
			main.Call("OnHostPressed");
			// Peer id 1 is the server in Godot's multiplayer, so the host's own player is the node
			// named "1". It exists only after hosting, which is why the position is set
			// afterwards.
			main.GetNode<PlayerCharacter>("1").Position = playerAt;
			return main;
		}

		public Example Join(int udp)
		{
			var main = Start();
			TestSupport.SetPorts(main, udp);
			main.Call("OnJoinPressed");
			// Joining is asynchronous. Waiting until both the client's own player, named after its
			// unique id, and the host's player have been replicated lets tests reach either node
			// without a race.
			Until(() => main.GetNodeOrNull<PlayerCharacter>(main.Multiplayer.GetUniqueId().ToString()) != null && main.GetNodeOrNull<Node>("1") != null);
			return main;
		}

		public void Frames(int count)
		{
			// The trees take turns one frame at a time, so host and client stay in step and
			// neither runs count frames ahead of the other.
			for (int i = 0; i < count; i++) foreach (var tree in _trees) tree.Frames(1);
		}

		public void Until(Func<bool> condition)
		{
			// At most 400 rounds, each sleeping 5 ms so network packets can arrive. The final
			// assert turns a timeout into a test failure instead of a hang.
			for (int i = 0; i < 400 && !condition(); i++) { Frames(1); Thread.Sleep(5); }
			Assert.True(condition());
		}

		public void Dispose()
		{
			// Every key is released, not only the ones the test held, so a test that failed while
			// holding keys still leaves none pressed for the next one.
			foreach (var key in Enum.GetValues<Key>()) Input.Hold(key, false);
			foreach (var tree in _trees) tree.Quit();
			(Global.SpawnRadius, Global.DespawnRadius, Global.InitRadius, Global.DeinitRadius, Global.MaxInitPlanets, Global.LimitPlanetsToCell,
				Global.DesiredGridCell, Global.UDPServerPort, Global.TCPActionServerPort, Global.TCPServerPort) = _saved;
			Global.ClearPlanets();
			// Player scripts capture the mouse, so it is made visible again.
			Input.MouseMode = Input.MouseModeEnum.Visible;
			DisplayServer.WindowSetSize(_window.Item1);
			DisplayServer.WindowSetMode(_window.Item2);
		}
	}

	private static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected.DistanceTo(actual) < 0.01f, $"expected {expected}, got {actual}");

	/// <summary>
	/// Only a press is pushed, with no release, which is enough for keys that act once on press.
	/// </summary>
	private static void Tap(Example main, Key key) => main.GetTree().PushInput(new InputEventKey { Keycode = key, Pressed = true });

	private static List<Planet> Planets(Example main) => main.GetNode<PlanetManager>("PlanetManager").GetChildren().OfType<Planet>().ToList();

	private static IEnumerable<Vector3> Initialized(Example main) => Planets(main).Where(p => p.IsInitialized).Select(p => p.Position);

	[Fact]
	public void HeldKeysMoveTheLocalPlayersAtSpeedAndTheOtherPeerSeesIt()
	{
		using var session = new Session();
		var host = session.Host(22000);
		var client = session.Join(22000);
		var hostPlayer = host.GetNode<PlayerCharacter>("1");
		var clientId = client.Multiplayer.GetUniqueId().ToString();
		// 30 frames of 1/60 s at Speed 100 move 50 units; S + D together go diagonally at the same speed.
		var steps = new (Key[] keys, Vector3 at)[] { (new[] { Key.W }, new Vector3(0, 0, -50)),
			(new[] { Key.S, Key.D }, new Vector3(35.355f, 0, -14.645f)), (new[] { Key.A }, new Vector3(-14.645f, 0, -14.645f)) };
		// Positions add up across the steps. W moves 50 along -Z. S with D moves 50 at 45 degrees,
		// adding (35.355, 0, 35.355). A then moves 50 along -X.
		foreach (var (keys, at) in steps)
		{
			foreach (var key in keys) Input.Hold(key, true);
			session.Frames(30);
			foreach (var key in keys) Input.Hold(key, false);
			Near(at, hostPlayer.GlobalPosition);
			// Input is shared by the whole process, so the held keys also move the client's own
			// player in its tree, by the same amounts.
			Near(at, client.GetNode<PlayerCharacter>(clientId).GlobalPosition);
		}
		// Each peer's copy of the other's player only catches up through replication, so these
		// checks poll instead of reading once.
		session.Until(() => client.GetNode<PlayerCharacter>("1").GlobalPosition.DistanceTo(hostPlayer.GlobalPosition) < 0.01f);
		session.Until(() => host.GetNode<PlayerCharacter>(clientId).GlobalPosition.DistanceTo(hostPlayer.GlobalPosition) < 0.01f);
	}

	[Fact]
	public void MouseMotionTurnsYawAndClampedPitchAndMovementFollowsTheCamera()
	{
		using var session = new Session();
		var host = session.Host(22010);
		var player = host.GetNode<PlayerCharacter>("1");
		var camera = player.GetNode<Camera3D>("Camera3D");
		// Sensitivity 0.2: -450 px right turns the yaw by +90 degrees, 1000 px down pitches past -89.
		host.GetTree().PushInput(new InputEventMouseMotion { Relative = new Vector2(-450, 1000) });
		// 450 px times 0.2 gives 90 degrees.
		Assert.Equal(90, player.RotationDegrees.Y, 3);
		// 1000 px would give 200 degrees of pitch, but the pitch is clamped at -89.
		Assert.Equal(-89, camera.RotationDegrees.X, 3);
		host.GetTree().PushInput(new InputEventMouseMotion { Relative = new Vector2(0, -445) });
		// 445 px up gives +89 degrees, which brings the pitch back from -89 to 0.
		Assert.Equal(0, camera.RotationDegrees.X, 3);
		Input.Hold(Key.W, true);
		session.Frames(30);
		Input.Hold(Key.W, false);
		// With the yaw at +90 degrees, forward (0, 0, -1) turns to (-1, 0, 0), so W moves 50 along
		// -X.
		Near(new Vector3(-50, 0, 0), player.GlobalPosition);
	}

	[Fact]
	public void TwoFingerDragMovesThePlayerAndOneFingerDoesNot()
	{
		using var session = new Session();
		var host = session.Host(22020);
		var tree = host.GetTree();
		var player = host.GetNode<PlayerCharacter>("1");
		tree.PushInput(new InputEventScreenTouch { Index = 0, Position = new Vector2(0, 0), Pressed = true });
		tree.PushInput(new InputEventScreenTouch { Index = 1, Position = new Vector2(10, 0), Pressed = true });
		session.Frames(2);
		// Touching with two fingers and no drag does not move the player.
		Near(Vector3.Zero, player.GlobalPosition);
		// Both fingers 10 px down: the midpoint's motion moves the player forward, one frame at Speed.
		tree.PushInput(new InputEventScreenDrag { Index = 0, Position = new Vector2(0, 10) });
		tree.PushInput(new InputEventScreenDrag { Index = 1, Position = new Vector2(10, 10) });
		session.Frames(3);
		// -100/60 is one frame of 1/60 s at Speed 100. Even though three frames are stepped, the
		// drag moves the player for only one of them.
		Near(new Vector3(0, 0, -100f / 60), player.GlobalPosition);
		tree.PushInput(new InputEventScreenTouch { Index = 1, Pressed = false });
		tree.PushInput(new InputEventScreenDrag { Index = 0, Position = new Vector2(0, 50) });
		session.Frames(3);
		// With one finger lifted, a drag of 40 px adds no movement.
		Near(new Vector3(0, 0, -100f / 60), player.GlobalPosition);
	}

	[Fact]
	public void UpDownAndRScaleThroughTheSynchronizerToTheOtherPeer()
	{
		using var session = new Session();
		var host = session.Host(22030);
		var client = session.Join(22030);
		var player = host.GetNode<PlayerCharacter>("1");
		// Up multiplies the scale by 1.1 (1 to 1.1 to 1.21). Down multiplies it by 0.9 (1.21 to
		// 1.089). R resets it to 1, and a further Down gives 0.9.
		foreach (var (key, scale) in new[] { (Key.Up, 1.1f), (Key.Up, 1.21f), (Key.Down, 1.089f), (Key.R, 1f), (Key.Down, 0.9f) })
		{
			Tap(host, key);
			Near(Vector3.One * scale, player.Scale);
			session.Until(() => client.GetNode<PlayerCharacter>("1").Scale.DistanceTo(player.Scale) < 0.001f);
		}
	}

	[Fact]
	public void SpaceOnTheHostCreatesACubeAtThePlayerOwnedByTheHost()
	{
		using var session = new Session();
		var host = session.Host(22040, new Vector3(5, 6, 7));
		// 150 px at 0.2 degrees per pixel turns the player by 30 degrees of yaw, which the cube
		// takes as its rotation.
		host.GetTree().PushInput(new InputEventMouseMotion { Relative = new Vector2(-150, 0) });
		Tap(host, Key.Space);
		var cube = Assert.Single(host.GetNode<CubeSyncServer>("CubeSyncServer").GetChildren().OfType<RigidBody3D>());
		Near(new Vector3(5, 6, 7), cube.GlobalPosition);
		Near(new Vector3(0, 30, 0), cube.RotationDegrees);
		// The owner_id of 1 is the host's peer id.
		Assert.Equal(1L, (long)cube.GetMeta("owner_id"));
	}

	[Fact]
	public void PlanetsSpawnInitialiseAndDespawnAroundThePlayer()
	{
		using var session = new Session(spawn: 900, despawn: 1700, init: 10);
		var host = session.Host(22050, new Vector3(800, 0, 800));
		session.Frames(1);
		// The player's own planet and its five grid neighbours 800 away are spawned; only its own is initialised.
		var planets = Planets(host);
		Assert.Equal(6, planets.Count);
		var planet = Assert.Single(planets, p => p.IsInitialized);
		Assert.Equal(new Vector3(800, 0, 800), planet.Position);
		// An initialised planet carries 10 TreeLowPoly children and 20 other meshes besides its
		// own MeshInstance3D.
		Assert.Equal(10, planet.GetChildren().OfType<TreeLowPoly>().Count());
		Assert.Equal(20, planet.GetChildren().OfType<MeshInstance3D>().Count(m => m.Name != "MeshInstance3D"));
		var colour = ((StandardMaterial3D)planet.GetNode<MeshInstance3D>("MeshInstance3D").MaterialOverride).AlbedoColor;
		Assert.Contains(colour, new[] { new Color("#3399ff"), new Color("#ff8033"), new Color("#4dcc4d") });
		// The grid holds only the data of the initialised planet, keyed by its cell. 800 divided
		// by a cell size of 800 gives (1, 0, 1).
		var cell = Assert.Single(Global.PlanetsGrid);
		Assert.Equal(new Vector3I(1, 0, 1), cell.Key);
		Assert.Same(planet.planetData, Assert.Single(cell.Value));
		// Planets that are spawned but not initialised have a single child each.
		Assert.All(planets.Where(p => p != planet), p => Assert.Single(p.GetChildren()));
		// From (800, 0, -1000) only the planet at (800, 0, 0) is within the despawn radius; it stays.
		host.GetNode<PlayerCharacter>("1").Position = new Vector3(800, 0, -1000);
		session.Frames(1);
		Assert.Equal(new Vector3(800, 0, 0), Assert.Single(Planets(host)).Position);
		// The list was built before the move, so the five despawned planets show up as freed
		// instances.
		Assert.Equal(5, planets.Count(p => !GodotObject.IsInstanceValid(p)));
	}

	[Fact]
	public void APlanetThreeCellsAwayInsideTheSpawnRadiusIsSpawned()
	{
		using var session = new Session(spawn: 2500);
		var host = session.Host(22100);
		session.Frames(1);
		// (2400, 0, 0) is three 800-unit cells from the origin but 2400 < 2500, so spawning is not
		// limited to neighbouring cells.
		Assert.Contains(new Vector3(2400, 0, 0), Planets(host).Select(p => p.Position));
	}

	[Fact]
	public void APlanetBeyondTheDeinitRadiusKeepsItsMeshAndIsInitialisedAgainOnReturn()
	{
		using var session = new Session(spawn: 900, despawn: 5000, init: 10, deinit: 500);
		var host = session.Host(22060);
		var player = host.GetNode<PlayerCharacter>("1");
		session.Frames(1);
		var planet = Planets(host).Single(p => p.IsInitialized);
		var mesh = planet.GetNode<MeshInstance3D>("MeshInstance3D");
		player.Position = new Vector3(0, 0, -600);
		session.Frames(1);
		// At 600 units the planet is beyond the deinit radius of 500 but well inside the despawn
		// radius of 5000. It therefore stays, with only its mesh left.
		Assert.False(planet.IsInitialized);
		Assert.Same(mesh, Assert.Single(planet.GetChildren()));
		player.Position = Vector3.Zero;
		session.Frames(1);
		Assert.True(planet.IsInitialized);
		Assert.Same(mesh, planet.GetNode<MeshInstance3D>("MeshInstance3D"));
		Assert.Equal(10, planet.GetChildren().OfType<TreeLowPoly>().Count());
		// 31 is the kept mesh, 10 trees and 20 other meshes, the same as on a first
		// initialisation.
		Assert.Equal(31, planet.GetChildren().Count);
	}

	[Fact]
	public void NoMoreThanMaxInitPlanetsAreInitialisedAtOnce()
	{
		using var session = new Session(spawn: 900, despawn: 5000, init: 900, deinit: 1000, maxInit: 3);
		var host = session.Host(22070);
		session.Frames(1);
		// Four planets lie within the init radius of the origin.
		Assert.Equal(4, Planets(host).Count);
		// The cap of 3 holds, and the grid's entry count matches it, so the grid follows
		// initialised planets only.
		Assert.Equal(3, Initialized(host).Count());
		Assert.Equal(3, Global.PlanetsGrid.Values.Sum(cell => cell.Count));
		// At (1600, 0, 0) five planets are within the init radius; the three left behind are deinitialised first.
		host.GetNode<PlayerCharacter>("1").Position = new Vector3(1600, 0, 0);
		// The cap is checked on each frame of the move as well as at the end.
		for (int i = 0; i < 3; i++)
		{
			session.Frames(1);
			Assert.True(Initialized(host).Count() <= 3);
		}
		Assert.All(Initialized(host), p => Assert.True(p.DistanceTo(new Vector3(1600, 0, 0)) <= 900));
		Assert.Equal(3, Initialized(host).Count());
	}

	[Fact]
	public void LimitPlanetsToCellKeepsOnlyThatCell()
	{
		using var session = new Session();
		var main = session.Start("-headless", "-UDPPort=22080", "-TCPPort=22081", "-TCPWorkers=22082", "-spawnRadius=1200", "-limitPlanetsToCell=1,0,1");
		session.Frames(1);
		// From the origin the planet at (800, 0, 800) is 1131 units away, inside the spawn radius
		// of 1200. It is also the only planet in cell (1, 0, 1).
		Assert.Equal(new Vector3(800, 0, 800), Assert.Single(Planets(main)).Position);
	}

	[Fact]
	public void HeadlessPlanetOptionsTakeEffectAndGetPlanetsShowsOnlyTheInitialisedOnes()
	{
		using var session = new Session();
		var main = session.Start("-headless", "-UDPPort=22090", "-TCPPort=22091", "-TCPWorkers=22092", "-spawnRadius=900",
			"-despawnRadius=2000", "-initRadius=900", "-deinitRadius=1000", "-maxInitPlanets=3");
		session.Frames(1);
		Assert.Equal(4, Planets(main).Count);
		var initialized = Initialized(main).ToList();
		Assert.Equal(3, initialized.Count);
		// The agent talks to the worker port, which is udp + 2 here.
		using var agent = new Agent(main.GetTree(), 22092);
		var cells = System.Text.Json.JsonDocument.Parse(agent.Ask("{'type':'get_planets'}", step: false)).RootElement.EnumerateObject().Select(p => p.Name);
		// Reply keys are cell strings in Vector3I's ToString form, so each initialised position
		// divided by 800 must appear there exactly once.
		Assert.Equal(initialized.Select(p => new Vector3I((int)p.X / 800, (int)p.Y / 800, (int)p.Z / 800).ToString()).OrderBy(c => c), cells.OrderBy(c => c));
		// 1500 from the origin: the origin's planet is deinitialised but kept, the one at (0, 0, 800) despawned.
		main.GetNode<PlayerCharacter>("1").Position = new Vector3(0, 0, -1500);
		session.Frames(1);
		// The origin's planet is 1500 away, inside the despawn radius of 2000 but beyond the
		// deinit radius of 1000, so it stays uninitialised.
		Assert.Equal(3, Planets(main).Count);
		Assert.Empty(Initialized(main));
	}
}
