/*
 * Runs a host and a client as two scene trees in one process and checks what crosses between them:
 * players and cameras, cubes, joints, colours and bones reaching a late joiner, movement and scale
 * sync, client cube requests over RPC and a raw socket, and join failures. Each test builds a
 * Pair, which launches both trees, gives them one base port, hosts and optionally joins, and
 * restores the static Global ports when disposed. Pair.Until steps both trees frame by frame while
 * polling, so network traffic is delivered between checks. Agent opens a TCP connection to the
 * host and sends a fixed first message before any JSON command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>A host and a client as two trees in this process, over loopback UDP and TCP.</summary>
public class HostAndJoinTests
{
	/// <summary>
	/// Owns both trees for one test; create it with using so both quit and the ports are restored
	/// even when an assertion fails.
	/// </summary>
	private sealed class Pair : IDisposable
	{
		public readonly SceneTree Host = Launch(), Client = Launch();
		/// <summary>
		/// Field initializers run before the constructor body, so these hold the Global ports as
		/// they were before SetPorts, hosting and joining changed them.
		/// </summary>
		private readonly int _udp = Global.UDPServerPort, _tcp = Global.TCPActionServerPort, _workers = Global.TCPServerPort;

		public Pair(int udp, bool join = true)
		{
			// Both trees get the same base port, so the client joins the host started next;
			// hosting must happen before Join.
			foreach (var tree in new[] { Host, Client }) TestSupport.SetPorts(tree.Root.GetNode<Node>("Main"), udp);
			Host.Root.GetNode<Node>("Main").Call("OnHostPressed");
			if (join) Join();
		}

		public int ClientId => Client.Multiplayer.GetUniqueId();
		public void Join() => Client.Root.GetNode<Node>("Main").Call("OnJoinPressed");
		public T OnHost<T>(string path) where T : class => Host.Root.GetNodeOrNull<T>("Main/" + path);
		public T OnClient<T>(string path) where T : class => Client.Root.GetNodeOrNull<T>("Main/" + path);
		/// <summary>
		/// Reads the private _cubes dictionary of that tree's CubeSyncServer, keyed by cube name.
		/// </summary>
		public Dictionary<string, RigidBody3D> Cubes(SceneTree tree) =>
			TestSupport.Field<Dictionary<string, RigidBody3D>>(tree.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer"), "_cubes");

		/// <summary>Steps both trees alternately until the condition holds (at most about 5 s).</summary>
		public bool Until(Func<bool> condition)
		{
			// Up to 1000 rounds of one host frame, one client frame and a 5 ms sleep that lets the
			// sockets deliver; the condition is checked once more after the loop, so false means
			// it never held.
			for (int i = 0; i < 1000 && !condition(); i++) { Host.Frames(1); Client.Frames(1); Thread.Sleep(5); }
			return condition();
		}

		/// <summary>
		/// Peer 1 is the host in Godot's multiplayer; players are nodes under Main named by peer
		/// id, and both must exist on both trees.
		/// </summary>
		public bool BothPlayersOnBoth() => new[] { "1", ClientId.ToString() }.All(p => OnHost<PlayerCharacter>(p) != null && OnClient<PlayerCharacter>(p) != null);

		/// <summary>
		/// Joining writes the static ports (JoinErrors shows Global.UDPServerPort changing), so the
		/// values captured at construction are put back after both trees quit.
		/// </summary>
		public void Dispose()
		{
			Host.Quit();
			Client.Quit();
			(Global.UDPServerPort, Global.TCPActionServerPort, Global.TCPServerPort) = (_udp, _tcp, _workers);
		}
	}

	private static SceneTree Launch() => TestSupport.Launch();

	/// <summary>
	/// The end marker lets the receiver tell where a message ends; pass an empty end to send raw
	/// bytes, as the newline-framed check does.
	/// </summary>
	private static void Send(NetworkStream stream, string text, string end = "<???DONE???---") => stream.Write(Encoding.UTF8.GetBytes(text + end));

	private static NetworkStream Agent(int port)
	{
		var stream = new TcpClient("127.0.0.1", port).GetStream();
		Send(stream, "my_secure_password");
		return stream;
	}

	[Fact]
	public void JoinSpawnsBothPlayersOnBothPeersWithOnlyTheLocalCameraCurrent()
	{
		using var p = new Pair(21001);
		var pool = TestSupport.Field<TcpPoolServer>(p.OnHost<Example>(""), "_tcpPoolServer");
		// Also waits until the host's TcpPoolServer holds exactly one accepted TCP client after
		// this single join.
		Assert.True(p.Until(() => p.BothPlayersOnBoth() && TestSupport.Field<List<TcpClient>>(pool, "_clients").Count == 1));
		string client = p.ClientId.ToString();
		// Once hosting or joining is done, the menu is hidden on both sides and each peer's
		// current camera is the one on its own player.
		Assert.False(p.OnHost<CanvasLayer>("CanvasLayer/CanvasLayer").Visible);
		Assert.False(p.OnClient<CanvasLayer>("CanvasLayer/CanvasLayer").Visible);
		Assert.True(p.OnHost<Camera3D>("1/Camera3D").Current);
		Assert.False(p.OnHost<Camera3D>(client + "/Camera3D").Current);
		Assert.False(p.OnClient<Camera3D>("1/Camera3D").Current);
		Assert.True(p.OnClient<Camera3D>(client + "/Camera3D").Current);
	}

	[Fact]
	public void ClientGetsExistingAndNewCubesTransformsColoursRemovalsJointsAndBones()
	{
		// The client joins only later, so the cubes and joint made first must reach it as existing
		// state.
		using var p = new Pair(21011, join: false);
		var agent = Agent(21013);
		Send(agent, """{"type":"spawn_cube","position":[0,5,0],"cube_name":"a"}""");
		Send(agent, """{"type":"spawn_cube","position":[2,5,0],"cube_name":"b"}""");
		Assert.True(p.Until(() => p.OnHost<Node>("CubeSyncServer/b") != null));
		Send(agent, """{"type":"create_joint","cube1":"a","cube2":"b","joint_type":"pin","joint_name":"j"}""");
		Assert.True(p.Until(() => p.OnHost<Node>("CubeSyncServer/j_visual") != null));
		// Space on the host spawns one more cube; its key is the only one longer than one
		// character, since the agent's cubes are a and b.
		p.Host.PushInput(new InputEventKey { Keycode = Key.Space, Pressed = true });
		string owned = p.Cubes(p.Host).Keys.Single(k => k.Length > 1);

		p.Join();
		Assert.True(p.Until(() => p.OnClient<Node>("CubeSyncServer/j_visual") != null));
		Assert.Equal(1L, (long)p.Cubes(p.Client)[owned].GetMeta("owner_id"));
		var a = p.OnClient<RigidBody3D>("CubeSyncServer/a");
		// Client copies are frozen static with zero gravity, so they move only through synced
		// transforms; a stays at its spawn point (0,5,0).
		Assert.True(a.Freeze);
		Assert.Equal(RigidBody3D.FreezeModeEnum.Static, a.FreezeMode);
		Assert.Equal(0f, a.GravityScale);
		Assert.Equal(new Vector3(0, 5, 0), a.GlobalPosition);

		Send(agent, """{"type":"spawn_cube","position":[0,9,0],"cube_name":"c"}""");
		Assert.True(p.Until(() => p.OnClient<Node>("CubeSyncServer/c") != null));
		Send(agent, """{"type":"set_color","cube_name":"c","hex":"#ff0000"}""");
		Send(agent, """{"type":"create_bone","cube1":"a","cube2":"c"}""");
		var clientCube = p.OnClient<RigidBody3D>("CubeSyncServer/c");
		// Waits for c to turn red (#ff0000 is Color(1,0,0)) and for the client's
		// _clientActiveBones to hold the one bone from a to c.
		Assert.True(p.Until(() => (clientCube.GetChildren().OfType<MeshInstance3D>().Single().MaterialOverride as StandardMaterial3D)?.AlbedoColor == new Color(1, 0, 0)
			&& TestSupport.Field<Dictionary<string, (RigidBody3D, RigidBody3D, MeshInstance3D)>>(p.Client.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer"), "_clientActiveBones").Count == 1));
		// Only the bone name's prefix is fixed, so the node is found by it.
		var bone = p.OnClient<Node>("CubeSyncServer").GetChildren().Single(n => n.Name.ToString().StartsWith("bone_pin_a_c_"));

		// Under POSITION_THRESHOLD a move is not sent; a larger one in the same physics step is.
		p.OnHost<RigidBody3D>("CubeSyncServer/a").GlobalPosition = new Vector3(0, 5, 0.005f);
		p.OnHost<RigidBody3D>("CubeSyncServer/b").GlobalPosition = new Vector3(4, 5, 0);
		var b = p.OnClient<RigidBody3D>("CubeSyncServer/b");
		Assert.True(p.Until(() => b.GlobalPosition == new Vector3(4, 5, 0)));
		Assert.Equal(new Vector3(0, 5, 0), a.GlobalPosition);
		// One more client frame moves the joint visual to (2,5,0), the midpoint of a at (0,5,0)
		// and b at (4,5,0).
		p.Client.Frames(1);
		Assert.Equal(new Vector3(2, 5, 0), p.OnClient<Node3D>("CubeSyncServer/j_visual").GlobalPosition);

		Send(agent, """{"type":"despawn_cube","cube_name":"c"}""");
		Send(agent, """{"type":"despawn_node","node_name":"j"}""");
		// Removing c must also free the bone attached to it, not only detach it.
		Assert.True(p.Until(() => p.OnClient<Node>("CubeSyncServer/c") == null && p.OnClient<Node>("CubeSyncServer/j_visual") == null && !GodotObject.IsInstanceValid(bone)));
		Assert.Equal(new[] { "a", "b", owned }.Order(), p.Cubes(p.Client).Keys.Order());
	}

	[Fact]
	public void PlayerPositionFromTheAuthorityAndScaleThroughTheServerReachTheOtherPeer()
	{
		using var p = new Pair(21021);
		Assert.True(p.Until(p.BothPlayersOnBoth));
		string client = p.ClientId.ToString();
		Input.Hold(Key.W, true);
		// The host walks its player with W until the client sees it more than 5 from the origin;
		// this wait is not asserted, and the finally releases the key even if it times out.
		try { p.Until(() => p.OnClient<Node3D>("1").GlobalPosition.Length() > 5); }
		finally { Input.Hold(Key.W, false); }
		Assert.True(p.Until(() => p.OnClient<Node3D>("1").GlobalPosition == p.OnHost<Node3D>("1").GlobalPosition
			&& p.OnHost<Node3D>(client).GlobalPosition == p.OnClient<Node3D>(client).GlobalPosition));
		Assert.NotEqual(Vector3.Zero, p.OnHost<Node3D>(client).GlobalPosition);

		// Up on the client scales its own player to 1.1 on every axis, as seen on the host; R
		// later resets it to one.
		p.Client.PushInput(new InputEventKey { Keycode = Key.Up, Pressed = true });
		Assert.True(p.Until(() => p.OnHost<Node3D>(client).Scale == new Vector3(1.1f, 1.1f, 1.1f)));
		// The client asks the server to scale the host's player: the host, its authority, applies it and passes it back.
		p.OnClient<CustomMultiplayerSynchronizer>("1/MultiplayerSynchronizer").Scale = new Vector3(3, 3, 3);
		Assert.True(p.Until(() => p.OnHost<Node3D>("1").Scale == new Vector3(3, 3, 3) && p.OnClient<Node3D>("1").Scale == new Vector3(3, 3, 3)));
		p.Client.PushInput(new InputEventKey { Keycode = Key.R, Pressed = true });
		Assert.True(p.Until(() => p.OnHost<Node3D>(client).Scale == Vector3.One));
	}

	[Fact]
	public void SpaceOnTheClientAndHandleClientCubeRequestCreateTheCubeOnHostAndClient()
	{
		using var p = new Pair(21031);
		Assert.True(p.Until(p.BothPlayersOnBoth));
		p.Client.PushInput(new InputEventKey { Keycode = Key.Space, Pressed = true });
		Assert.True(p.Until(() => p.Cubes(p.Host).Count == 1 && p.Cubes(p.Client).Count == 1));
		var cube = p.Cubes(p.Host).Values.Single();
		Assert.Equal(1L, (long)cube.GetMeta("owner_id"));
		Assert.Equal(p.OnClient<Node3D>(p.ClientId.ToString()).GlobalPosition, p.Cubes(p.Client)[cube.Name].GlobalPosition);

		var output = Console.Out;
		var log = new StringWriter();
		// The socket reader may print from another thread, so writes to the captured log go
		// through a synchronized writer.
		Console.SetOut(TextWriter.Synchronized(log));
		var culture = CultureInfo.CurrentCulture;
		// With ',' as decimal and '.' as group separator, culture-dependent parsing would not give
		// 4.5 from "4.5".
		var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
		(comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
		CultureInfo.CurrentCulture = comma;
		try
		{
			// Messages end at a newline, whether several come in one read or one comes in two, and '.' is the decimal point.
			using var raw = new TcpClient("127.0.0.1", 21032);
			// Three newline-ended messages: (1, 2, 3) alone, (4.5, 0, 0);(0, 0, 0), and (6, 0,
			// 0);(0, 0, 0) split across this write and the next.
			Send(raw.GetStream(), "(1, 2, 3)\n(4.5, 0, 0);(0, 0, 0)\n(6, 0", "");
			// The pause makes the second half likely to arrive in a separate read.
			Thread.Sleep(100);
			Send(raw.GetStream(), ", 0);(0, 0, 0)\n", "");
			// The lone vector should log the format message and add nothing, so the host holds 1 +
			// 2 = 3 cubes.
			Assert.True(p.Until(() => log.ToString().Contains("Message format unexpected.") && p.Cubes(p.Host).Count == 3));
		}
		finally { Console.SetOut(output); CultureInfo.CurrentCulture = culture; }
		Assert.Equal(new[] { 4.5f, 6f }, p.Cubes(p.Host).Values.Where(c => c != cube).Select(c => c.GlobalPosition.X).Order());

		// Calls the server's request handler as a client would, with a position, a rotation and
		// the client's id, which becomes the cube's owner_id.
		p.OnClient<Node>("CubeSyncServer").RpcId(1, "HandleClientCubeRequest", new Vector3(1, 2, 3), new Vector3(0, 90, 0), (long)p.ClientId);
		Assert.True(p.Until(() => p.Cubes(p.Client).Count == 4));
		var requested = p.Cubes(p.Host).Values.Single(c => c.GlobalPosition == new Vector3(1, 2, 3));
		Assert.Equal((long)p.ClientId, (long)p.Cubes(p.Client)[requested.Name].GetMeta("owner_id"));

		// A client may neither move nor remove the server's cubes; the request after them shows they were handled.
		p.OnClient<Node>("CubeSyncServer").RpcId(1, "SyncCubeTransform", requested.Name.ToString(), new Vector3(9, 9, 9), Vector3.Zero);
		p.OnClient<Node>("CubeSyncServer").RpcId(1, "RemoveCubeFromClient", cube.Name.ToString());
		p.OnClient<Node>("CubeSyncServer").RpcId(1, "HandleClientCubeRequest", new Vector3(1, 2, 3), Vector3.Zero, (long)p.ClientId);
		// Five is the four before plus the one from the last request.
		Assert.True(p.Until(() => p.Cubes(p.Host).Count == 5));
		Assert.True(GodotObject.IsInstanceValid(cube) && p.Cubes(p.Host).ContainsKey(cube.Name));
		Assert.Equal(new Vector3(1, 2, 3), requested.GlobalPosition);
	}

	[Fact]
	public void JoinErrors()
	{
		// Joining writes the static ports, so they are saved here and restored in finally.
		int udp = Global.UDPServerPort, tcp = Global.TCPActionServerPort;
		var tree = Launch();
		var main = tree.Root.GetNode<Node>("Main");
		var menu = tree.Root.GetNode<CanvasLayer>("Main/CanvasLayer/CanvasLayer");
		try
		{
			tree.Root.GetNode<Node>("Main/CanvasLayer/CanvasLayer/Menu/Panel/UDPPort").Set("Text", "");
			// An empty UDP port text fails to parse before any peer is made, and the menu stays
			// shown.
			Assert.Throws<FormatException>(() => main.Call("OnJoinPressed"));
			Assert.Null(tree.Multiplayer.MultiplayerPeer);
			Assert.True(menu.Visible);

			tree.Root.GetNode<Node>("Main/CanvasLayer/CanvasLayer/Menu/Panel/UDPPort").Set("Text", "21051");
			tree.Root.GetNode<Node>("Main/CanvasLayer/CanvasLayer/Menu/Panel/TCPPort").Set("Text", "21052");
			// Nothing listens on 21052, so the TCP connect fails; by then the ENet peer is set,
			// the menu hidden and the UDP port stored, while the TCP action port keeps its value.
			Assert.ThrowsAny<SocketException>(() => main.Call("OnJoinPressed"));
			Assert.IsType<ENetMultiplayerPeer>(tree.Multiplayer.MultiplayerPeer);
			Assert.False(menu.Visible);
			Assert.Equal(21051, Global.UDPServerPort);
			Assert.Equal(tcp, Global.TCPActionServerPort);
		}
		finally
		{
			tree.Quit();
			(Global.UDPServerPort, Global.TCPActionServerPort) = (udp, tcp);
		}
	}
}
