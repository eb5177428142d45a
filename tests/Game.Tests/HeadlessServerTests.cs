/*
 * Runs the game's headless dedicated server end to end. Each test starts a server tree on ports
 * derived from one base number and connects an Agent over TCP to the workers port. It then checks
 * the JSON answers and the nodes under Main/CubeSyncServer. Global's public static settings are
 * read into _saved when a test instance is built and written back in Dispose, so options applied
 * by one test do not carry into the next. Requests whose handlers send no answer go through
 * Agent.Do, which waits for the cube-list answer to a request sent after them. Every test has its
 * own base port, ten apart from the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>The headless dedicated server as the program starts it, and the agents' protocol on its TCPWorkers port.
/// Requests are written with ' for " (the agent swaps them).</summary>
public class HeadlessServerTests : IDisposable
{
	/// <summary>
	/// Global's settings are static and outlive a test's tree; these are the values Dispose
	/// restores.
	/// </summary>
	private static readonly PropertyInfo[] Settings = typeof(Global).GetProperties(BindingFlags.Public | BindingFlags.Static);
	private readonly object[] _saved = Settings.Select(p => p.GetValue(null)).ToArray();
	/// <summary>
	/// _clientTree is set only by the disconnect test, which runs a second tree as a game client.
	/// </summary>
	private SceneTree _tree, _clientTree;
	private CubeSyncServer _server;

	public void Dispose()
	{
		// The client quits first, then the host; each Quit takes the root's children out of the
		// tree and closes that tree's peer.
		_clientTree?.Quit();
		_tree?.Quit();
		for (int i = 0; i < Settings.Length; i++) Settings[i].SetValue(null, _saved[i]);
	}

	/// <summary>The headless server on UDP port, TCP port + 1 and TCPWorkers port + 2, and an authenticated agent.</summary>
	private Agent Start(int port, params string[] options)
	{
		// Options come after the three ports, so a test can add settings or repeat one. The cubes
		// and joints the agent creates are children of the CubeSyncServer node, which is where
		// Cube and Child look for them.
		_tree = TestSupport.Launch(new[] { "-headless", $"-UDPPort={port}", $"-TCPPort={port + 1}", $"-TCPWorkers={port + 2}" }.Concat(options).ToArray());
		_server = _tree.Root.GetNode<CubeSyncServer>("Main/CubeSyncServer");
		// port + 2 is the TCPWorkers port; the Agent logs in with the default password and asserts
		// auth_success.
		return new Agent(_tree, port + 2);
	}

	private static void Spawn(Agent agent, params (string name, int x)[] cubes)
	{
		// A cube is placed at (x, 5, 0), so ("a", 0) lands at (0,5,0), the spawn point that later
		// tests compare against.
		foreach (var (name, x) in cubes) agent.Do($"{{'type':'spawn_cube','position':[{x},5,0],'cube_name':'{name}'}}");
	}

	private RigidBody3D Cube(string name) => _server.GetNodeOrNull<RigidBody3D>(name);
	private Node Child(string name) => _server.GetNodeOrNull<Node>(name);
	/// <summary>
	/// Single throws when the cube has no MeshInstance3D child or more than one, which fails the
	/// test.
	/// </summary>
	private static Color Colour(RigidBody3D cube) => ((StandardMaterial3D)cube.GetChildren().OfType<MeshInstance3D>().Single().MaterialOverride).AlbedoColor;
	private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
	private static string Text(JsonElement e, string key) => e.GetProperty(key).GetString();
	private static float[] Floats(JsonElement e, string key) => e.GetProperty(key).EnumerateArray().Select(x => x.GetSingle()).ToArray();
	private static string[] Strings(JsonElement e, string key) => e.GetProperty(key).EnumerateArray().Select(x => x.GetString()).ToArray();
	private static string[] List(Agent agent) => Strings(Json(agent.Ask("{'type':'get_cube_list'}")), "cubes");

	[Fact]
	public void HeadlessStartAppliesItsOptionsAndHostsEveryServer()
	{
		// These are set before launch so the test can see that the invalid -spawnRadius and
		// -maxInitPlanets values leave them unchanged.
		Global.SpawnRadius = 10000f; Global.MaxInitPlanets = 50;
		// Each setting gets one valid and one invalid value. "big" after 123.5 must not overwrite
		// it, 7.5 is not accepted as a planet count, and "1,2,x" does not replace the cell 2,0,5.
		using var agent = Start(20110, "-initRadius=123.5", "-initRadius=big", "-deinitRadius=321", "-despawnRadius=999", "-spawnRadius=far",
			"-maxInitPlanets=7.5", "-limitPlanetsToCell=2,0,5", "-limitPlanetsToCell=1,2,x");
		var main = _tree.Root.GetNode<Example>("Main");
		Assert.Equal((123.5f, 321f, 999f, 10000f, 50, true, new Vector3I(2, 0, 5)), (Global.InitRadius, Global.DeinitRadius, Global.DespawnRadius,
			Global.SpawnRadius, Global.MaxInitPlanets, Global.LimitPlanetsToCell, Global.DesiredGridCell));
		Assert.Equal((20110, 20111, 20112), (Global.UDPServerPort, Global.TCPActionServerPort, Global.TCPServerPort));
		Assert.Equal(new[] { "20110", "20111", "20112" }, new[] { "UDPPort", "TCPPort", "TCPWorkers" }.Select(f => main.GetNode<LineEdit>("CanvasLayer/CanvasLayer/Menu/Panel/" + f).Text));
		// A headless start hosts the ENet game itself: the tree is the server, and the host's own
		// player node is named 1, the server's peer id.
		Assert.IsType<ENetMultiplayerPeer>(_tree.Multiplayer.MultiplayerPeer);
		Assert.True(_tree.Multiplayer.IsServer());
		Assert.NotNull(main.GetNodeOrNull<PlayerCharacter>("1"));
		Assert.Equal(20111, TestSupport.Field<TcpPoolServer>(main, "_tcpPoolServer").Port);
		// The TcpClient constructor connects at once, so this line throws if nothing listens on
		// TCPPort.
		using var actionClient = new TcpClient("127.0.0.1", 20111);
	}

	[Fact]
	public void MonitorModePrintsEverySecondAndTheDebugTimerCountsCubesEveryFiveSeconds()
	{
		var output = new StringWriter();
		var console = Console.Out;
		// Output is captured through a synchronized writer, so writes to it are serialized.
		Console.SetOut(TextWriter.Synchronized(output));
		try
		{
			_tree = TestSupport.Launch("-headless", "-UDPPort=20120", "-TCPPort=20121", "-TCPWorkers=20122", "-MonitorMode");
			// The test expects 301 frames to cover five seconds. That gives five once-a-second
			// monitor lines and exactly one count from the five-second debug timer.
			_tree.Frames(301);
		}
		finally { Console.SetOut(console); }
		var lines = output.ToString().Split('\n');
		Assert.True(Global.MonitorMode);
		Assert.Equal(5, lines.Count(l => l.StartsWith("[Monitor] TCPClients: ")));
		Assert.Single(lines, l => l.Contains("Total Cubes: 0"));
	}

	[Fact]
	public void TheSharedPasswordIsAcceptedAndAWrongOneRefusedAndClosed()
	{
		using var agent = Start(20130);
		// The password is changed after start. The server refuses the default a new login sends,
		// so it reads the current setting when a login arrives.
		Global.SharedPassword = "from the setting";
		// A null password skips the constructor's login, so the test can send one by hand.
		using var stranger = new Agent(_tree, 20132, null);
		Assert.Equal("auth_fail", stranger.Ask("my_secure_password"));
		// Closed holds only when no reply came and the last read returned zero bytes.
		Assert.True(stranger.Closed());
		using var configured = new Agent(_tree, 20132, "from the setting");
		// The first agent, which logged in before the change, is still served.
		Assert.StartsWith("{\"type\":\"cube_list\"", agent.Ask("{'type':'get_cube_list'}"));
	}

	[Fact]
	public void SpawnedCubesAreListedDescribedAndTheLastIsOwned()
	{
		using var agent = Start(20140);
		// is_base renames the cube to b_BASE and freezes it static. get_cube_state answers for the
		// cube this connection spawned last, here b_BASE at (1,5,2).
		agent.Do("{'type':'spawn_cube','position':[1,5,2],'rotation':[0,90,0],'is_base':true,'cube_name':'b'}");
		Assert.Equal(new[] { 1f, 5f, 2f }, Floats(Json(agent.Ask("{'type':'get_cube_state'}")), "position"));
		Spawn(agent, ("a", 0));
		Assert.Equal(new[] { "b_BASE", "a" }, List(agent));
		Assert.Equal((true, RigidBody3D.FreezeModeEnum.Static), (Cube("b_BASE").Freeze, Cube("b_BASE").FreezeMode));
		// After a is spawned, the state is a's: mass 1, awake, at (0,5,0).
		var state = Json(agent.Ask("{'type':'get_cube_state'}"));
		Assert.Equal(("cube_state", 1f, false), (Text(state, "type"), state.GetProperty("mass").GetSingle(), state.GetProperty("is_sleeping").GetBoolean()));
		Assert.Equal(new[] { 0f, 5f, 0f }, Floats(state, "position"));
		var info = Json(agent.Ask("{'type':'get_cube_info','cube_name':'b_BASE'}"));
		Assert.Equal(("cube_info", "b_BASE"), (Text(info, "type"), Text(info, "cube_name")));
		// Rotation is reported in degrees and is compared to three decimal places.
		Assert.Equal(90, Floats(info, "rotation")[1], 3);
		Assert.Equal(new[] { 1f, 5f, 2f }, Floats(info, "position"));
	}

	[Fact]
	public void ForcePhysicsAndResetMoveTheOwnCube()
	{
		using var agent = Start(20150);
		Spawn(agent, ("a", 0));
		var a = Cube("a");
		// With mass 1, the force [1,0,0] shows up as velocity (1,0,0); rotate turns the cube 10
		// degrees about Y.
		agent.Do("{'type':'apply_force','force':[1,0,0],'rotate':[0,10,0]}");
		Assert.Equal(new Vector3(1, 0, 0), a.LinearVelocity);
		Assert.Equal(10, a.RotationDegrees.Y, 3);
		// The velocities add up: the earlier (1,0,0) plus impulse (1,0,0) plus central_impulse
		// (0,2,0) gives (2,2,0). The impulse adds no spin, so the angular velocity is only the
		// torque impulse (0,0,3).
		agent.Do("{'type':'apply_physics','impulse':[1,0,0],'central_impulse':[0,2,0],'torque_impulse':[0,0,3]}");
		Assert.Equal((new Vector3(2, 2, 0), new Vector3(0, 0, 3)), (a.LinearVelocity, a.AngularVelocity));
		// velocity and angular_velocity replace the current values instead of adding to them.
		agent.Do("{'type':'apply_physics','velocity':[5,0,0],'angular_velocity':[0,2,0]}");
		var state = Json(agent.Ask("{'type':'get_cube_state'}"));
		Assert.Equal(new[] { 5f, 0f, 0f, 0f, 2f, 0f }, Floats(state, "linear_velocity").Concat(Floats(state, "angular_velocity")));
		// The cube is moved by hand, so reset_position has to bring it back to the spawn point and
		// zero both velocities.
		a.Position = new Vector3(9, 9, 9);
		agent.Do("{'type':'reset_position'}");
		Assert.Equal((new Vector3(0, 5, 0), Vector3.Zero, Vector3.Zero), (a.GlobalPosition, a.LinearVelocity, a.AngularVelocity));
	}

	[Fact]
	public void AThrownBallFliesFromTheCubeAndGoesAfterFiveSecondsSoAnotherCanBeThrown()
	{
		using var agent = Start(20160);
		Spawn(agent, ("a", 0));
		const string Throw = "{'type':'throw_ball','direction':[0,0,1],'force':4}";
		agent.Do(Throw);
		var ball = _server.GetChildren().OfType<RigidBody3D>().Single(c => c.Name != "a");
		// The ball starts 2 units along the direction from the cube at (0,5,0), giving (0,5,2).
		// Its velocity is direction × force, (0,0,1) × 4 = (0,0,4).
		Assert.Equal((new Vector3(0, 5, 2), new Vector3(0, 0, 4)), (ball.GlobalPosition, ball.LinearVelocity));
		Assert.Equal("error: already have a ball", agent.Ask(Throw));
		// 305 frames run past the ball's five-second lifetime, after which it is freed.
		_tree.Frames(305);
		Assert.False(GodotObject.IsInstanceValid(ball));
		agent.Do(Throw);
		// The list now counts the cube and the new ball.
		Assert.Equal(2, List(agent).Length);
	}

	[Fact]
	public void FreezeAndColourChangeTheNamedCube()
	{
		using var agent = Start(20170);
		Spawn(agent, ("a", 0));
		var a = Cube("a");
		agent.Do("{'type':'freeze_cube','cube_name':'a','freeze':true}");
		// Freezing selects Static mode and sets gravity to 0.
		Assert.Equal((true, RigidBody3D.FreezeModeEnum.Static, 0f), (a.Freeze, a.FreezeMode, a.GravityScale));
		// Sleeping is set by hand so the test can see that unfreezing wakes the cube.
		a.Sleeping = true;
		agent.Do("{'type':'freeze_cube','cube_name':'a','freeze':false}");
		// Unfreezing leaves FreezeMode at Kinematic rather than Static and restores gravity 1.
		Assert.Equal((false, RigidBody3D.FreezeModeEnum.Kinematic, 1f, false), (a.Freeze, a.FreezeMode, a.GravityScale, a.Sleeping));
		// Hex is accepted with or without #, as six RGB digits or eight RGBA digits. 80 hex is
		// 128, hence 128/255 in green for the first case and in alpha for the second.
		foreach (var (hex, colour) in new[] { ("ff8000", new Color(1, 128 / 255f, 0)), ("#00FF0080", new Color(0, 1, 0, 128 / 255f)) })
		{
			agent.Do($"{{'type':'set_color','cube_name':'a','hex':'{hex}'}}");
			Assert.Equal(colour, Colour(a));
		}
	}

	[Fact]
	public void JointsOfEveryTypeAreCreatedListedAndTuned()
	{
		using var agent = Start(20180);
		// The cubes sit at c1 (0,5,0), c2 (2,5,0) and c3 (4,5,0).
		Spawn(agent, ("c1", 0), ("c2", 2), ("c3", 4));
		// The cubes string closes cube1's quote and opens cube2's, so it carries both names. rest
		// gives the hinge an explicit position and each type one or two parameters.
		foreach (var (type, name, cubes, rest) in new[] { ("hinge", "h", "c1','cube2':'c2", ",'position':[1,6,0],'joint_params':{'limit_upper':45,'motor_enable':1}"),
			("pin", "p", "c1','cube2':'c2", ",'joint_params':{'bias':0.5}"), ("slider", "s", "c2','cube2':'c3", ",'joint_params':{'linear_limit_upper':2}"),
			("conetwist", "ct", "c2','cube2':'c3", ",'joint_params':{'swing_span':30}") })
		{
			var created = Json(agent.Ask($"{{'type':'create_joint','cube1':'{cubes}','joint_type':'{type}','joint_name':'{name}'{rest}}}"));
			Assert.Equal(("joint_created", name, type), (Text(created, "type"), Text(created, "joint_name"), Text(created, "joint_type")));
			// Each joint gets a sibling node named after it with a _visual suffix.
			Assert.NotNull(Child(name + "_visual"));
		}
		_tree.Frames(1);
		var (hinge, pin, slider, cone) = (_server.GetNode<HingeJoint3D>("h"), _server.GetNode<PinJoint3D>("p"), _server.GetNode<SliderJoint3D>("s"), _server.GetNode<ConeTwistJoint3D>("ct"));
		// A joint without a position sits midway between its cubes: the cone joint is at ((2+4)/2,
		// 5, 0) = (3,5,0), while the hinge keeps the [1,6,0] it was given.
		Assert.Equal(("/root/Main/CubeSyncServer/c1", "/root/Main/CubeSyncServer/c2", new Vector3(1, 6, 0), new Vector3(3, 5, 0)),
			(hinge.NodeA.ToString(), hinge.NodeB.ToString(), hinge.GlobalPosition, cone.GlobalPosition));
		// Parameters that were not sent keep the server's values, a hinge lower limit of -90 and a
		// cone twist span of 90. motor_enable 1 sets the EnableMotor flag.
		Assert.Equal((45f, -90f, true, 0.5f, 2f, 30f, 90f), (hinge.GetParam(HingeJoint3D.Param.LimitUpper), hinge.GetParam(HingeJoint3D.Param.LimitLower),
			hinge.GetFlag(HingeJoint3D.Flag.EnableMotor), pin.GetParam(PinJoint3D.Param.Bias), slider.GetParam(SliderJoint3D.Param.LinearLimitUpper),
			cone.GetParam(ConeTwistJoint3D.Param.SwingSpan), cone.GetParam(ConeTwistJoint3D.Param.TwistSpan)));
		// c3, which these joints join only as a second cube, is coloured mid grey.
		Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Colour(Cube("c3")));
		Assert.Equal(new[] { "h", "p" }, Strings(Json(agent.Ask("{'type':'get_joints_for_cube','cube_name':'c1'}")), "joints"));
		// param_name is matched without regard to case and echoed back in lower case.
		Assert.Equal("{\"type\":\"set_joint_param_done\",\"joint_name\":\"h\",\"param_name\":\"limit_lower\"}",
			agent.Ask("{'type':'set_joint_param','joint_name':'h','param_name':'Limit_Lower','value':-10}"));
		// set_joint_params sets several parameters at once and sends no answer.
		agent.Do("{'type':'set_joint_params','joint_name':'ct','params':{'twist_span':12,'bias':0.25}}");
		Assert.Equal((-10f, 12f, 0.25f), (hinge.GetParam(HingeJoint3D.Param.LimitLower), cone.GetParam(ConeTwistJoint3D.Param.TwistSpan), cone.GetParam(ConeTwistJoint3D.Param.Bias)));
	}

	[Fact]
	public void ChainsBodyLinksAndBonesJoinCubesAndDespawnRemovesThem()
	{
		using var agent = Start(20190);
		// c4 stands apart at x 10.
		Spawn(agent, ("c1", 0), ("c2", 2), ("c3", 4), ("c4", 10));
		agent.Do("{'type':'link_cube_chains','chains':[['c1','c2','c3']],'joint_type':'pin','joint_params':{'damping':2}}");
		var pins = _server.GetChildren().OfType<PinJoint3D>().ToArray();
		// Chain joints are named joint_pin_<a>_<b>_ followed by more text, so only the first 16
		// characters are compared.
		Assert.Equal(new[] { "joint_pin_c1_c2_", "joint_pin_c2_c3_" }, pins.Select(p => p.Name.ToString()[..16]));
		Assert.All(pins, p => Assert.Equal(2f, p.GetParam(PinJoint3D.Param.Damping)));
		agent.Do("{'type':'link_body_cubes','prefix':'c','joint_type':'hinge','joint_params':{'limit_upper':33}}");
		var hinges = _server.GetChildren().OfType<HingeJoint3D>().ToArray();
		// Only c1-c2 and c2-c3 are linked; c4 gets no hinge.
		Assert.Equal(new[] { "joint_hinge_c1_c2", "joint_hinge_c2_c3" }, hinges.Select(h => h.Name.ToString()));
		Assert.All(hinges, h => Assert.Equal(33f, h.GetParam(HingeJoint3D.Param.LimitUpper)));
		var bone = Json(agent.Ask("{'type':'create_bone','cube1':'c3','cube2':'c4'}"));
		var boneName = Text(bone, "bone_name");
		Assert.Equal("bone_created", Text(bone, "type"));
		var bonePin = _server.GetNode<PinJoint3D>(boneName);
		// The bone is a pin joint midway between c3 (4,5,0) and c4 (10,5,0), that is (7,5,0), with
		// bias 1.
		Assert.Equal((new Vector3(7, 5, 0), 1f), (bonePin.GlobalPosition, bonePin.GetParam(PinJoint3D.Param.Bias)));
		agent.Do($"{{'type':'despawn_node','node_name':'{boneName}'}}");
		agent.Do($"{{'type':'despawn_node','node_name':'{pins[0].Name}'}}");
		// Despawning a joint by name also removes its _visual node.
		Assert.Null(Child(boneName) ?? Child(boneName + "_visual") ?? Child(pins[0].Name) ?? Child(pins[0].Name + "_visual"));
		Assert.Equal(new[] { "joint_hinge_c1_c2" }, Strings(Json(agent.Ask("{'type':'get_joints_for_cube','cube_name':'c1'}")), "joints"));
		agent.Do("{'type':'despawn_cube','cube_name':'c3'}");
		// Despawning c3 also removes pins[1], the c2-c3 pin, together with its visual.
		Assert.Null(Cube("c3") ?? Child(pins[1].Name) ?? Child(pins[1].Name + "_visual"));
		Assert.Equal(new[] { "c1", "c2", "c4" }, List(agent));
		// despawn_node of a cube removes it as despawn_cube does; the actions after it still run.
		agent.Do("{'type':'despawn_node','node_name':'c4'}");
		Spawn(agent, ("c5", 6));
		Assert.Equal(new[] { "c1", "c2", "c5" }, List(agent));
		Assert.Null(Cube("c4"));
	}

	[Fact]
	public void GetPlanetsSendsThePlanetsStreamedAroundTheHostsPlayer()
	{
		// The planet grid lives in Global, outside the tree, so it is emptied before this server
		// streams planets into it.
		Global.ClearPlanets();
		using var agent = Start(20200);
		// Five frames let the host's player stream planets around itself.
		_tree.Frames(5);
		// step: false keeps frames from running while the reply is awaited, so the grid cannot
		// change before the comparison.
		var reply = agent.Ask("{'type':'get_planets'}", step: false);
		Assert.Equal(Global.GetPlanetsAsJson(), reply);
		Assert.NotEmpty(Global.PlanetsGrid);
		Assert.Equal(Global.PlanetsGrid.Keys.Select(k => k.ToString()), Json(reply).EnumerateObject().Select(p => p.Name));
	}

	[Fact]
	public void ADisconnectedAgentLosesItsCubeOnTheServerAndItsClients()
	{
		// The agent is not in a using block because the test disposes it midway to disconnect it.
		var agent = Start(20210);
		using var other = new Agent(_tree, 20212);
		// The second tree joins the server's ENet port as a game client.
		_clientTree = TestSupport.Launch();
		var client = _clientTree.Root.GetNode<Example>("Main");
		TestSupport.SetPorts(client, 20210);
		client.Call("OnJoinPressed");
		Spawn(agent, ("a", 0));
		Spawn(other, ("b", 2));
		Node OnClient(string name) => _clientTree.Root.GetNodeOrNull<Node>($"Main/CubeSyncServer/{name}");
		// Delivery over the network takes frames on both trees, so the test waits with Until.
		Until(() => OnClient("a") != null && OnClient("b") != null);
		agent.Dispose();
		Until(() => Cube("a") == null && OnClient("a") == null);
		Assert.True(Cube("b") != null && OnClient("b") != null);
	}

	private void Until(Func<bool> condition)
	{
		// Until runs at most 400 rounds, each one frame on both trees and a 5 ms sleep. The
		// condition is checked once more in the assertion, so running out of rounds fails the
		// test.
		for (int i = 0; i < 400 && !condition(); i++)
		{
			_tree.Frames(1);
			_clientTree?.Frames(1);
			System.Threading.Thread.Sleep(5);
		}
		Assert.True(condition());
	}

	[Fact]
	public void BadRequestsAnswerTheirErrorOrNothingAndChangeNothing()
	{
		using var agent = Start(20220);
		Assert.Equal("error: no cube", agent.Ask("{'type':'throw_ball','direction':[0,0,1],'force':1}"));
		// get_cube_state without a cube answers nothing; Do passes only if the next answer is the
		// cube list.
		agent.Do("{'type':'get_cube_state'}");
		foreach (var (request, answer) in new[] { ("{'type':'get_cube_info'}", "error: missing cube_name"),
			("{'type':'get_cube_info','cube_name':'x'}", "error: cube not found"), ("{'type':'freeze_cube','cube_name':'a'}", "error: missing cube_name or freeze value"),
			("{'type':'get_joints_for_cube'}", "{\"type\":\"error\",\"message\":\"Missing 'cube_name' in request\"}") })
			Assert.Equal(answer, agent.Ask(request));
		Spawn(agent, ("a", 0), ("b", 2));
		// throw_ball checks its fields in this order: direction present, direction non-zero, force
		// present, force non-zero.
		foreach (var (fields, answer) in new[] { ("", "error: missing or invalid direction"), (",'direction':[0,0,0],'force':1", "error: invalid direction"),
			(",'direction':[0,0,1]", "error: missing or invalid force"), (",'direction':[0,0,1],'force':0", "error: invalid force") })
			Assert.Equal(answer, agent.Ask("{'type':'throw_ball'" + fields + "}"));
		// None of these may answer. They cover a non-hex digit, five digits, an unknown type, text
		// that is not JSON, a spawn without a position, an unknown joint type, a missing second
		// cube, an unknown joint and a path leading out of the server node.
		foreach (var request in new[] { "{'type':'set_color','cube_name':'a','hex':'zz8000'}", "{'type':'set_color','cube_name':'a','hex':'#12345'}",
			"{'type':'fly'}", "no json", "{'type':'spawn_cube','cube_name':'c'}", "{'type':'create_joint','cube1':'a','cube2':'b','joint_type':'rope'}",
			"{'type':'create_joint','cube1':'a','cube2':'x','joint_type':'pin'}", "{'type':'set_joint_param','joint_name':'x','param_name':'bias','value':1}",
			"{'type':'despawn_node','node_name':'../PlanetManager'}" })
			agent.Do(request);
		// None of the requests above changed anything: PlanetManager survives "../", a's material
		// stays unset, no joint exists, and the spawn without a position added no cube.
		Assert.NotNull(_tree.Root.GetNodeOrNull<PlanetManager>("Main/PlanetManager"));
		Assert.Null(Cube("a").GetChildren().OfType<MeshInstance3D>().Single().MaterialOverride);
		Assert.Empty(_server.GetChildren().OfType<Joint3D>());
		Assert.Equal(new[] { "a", "b" }, List(agent));
	}
}
