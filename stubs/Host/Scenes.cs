// Stand-in for the game's scene files (.tscn), which are not part of this source: each scene the
// scripts load is built here in code and registered under its res:// path.
using Godot;

namespace Host;

public static class Scenes
{
	public const string Main = "res://main.tscn";
	public const string Player = "res://player_character/player_character.tscn";

	public static void Register()
	{
		PackedScene.Register(Main, BuildMain);
		PackedScene.Register(Player, () => With(new PlayerCharacter { Mesh = new BoxMesh() },
			new Camera3D { Name = "Camera3D" }, new CustomMultiplayerSynchronizer { Name = "MultiplayerSynchronizer" }, new PlayerLight { Name = "PlayerLight" }));
		PackedScene.Register("res://objs/planet.tscn", () => With(new Planet(),
			new MeshInstance3D { Name = "MeshInstance3D", Mesh = new SphereMesh { Radius = 0.5f, Height = 1f } }));
		PackedScene.Register("res://objs/TreeGenerator.tscn", () => new TreeLowPoly());
		PackedScene.Register("res://physics_joints_example.tscn", () => new PhysicsJointsExample { Name = "PhysicsJointsExample" });
	}

	/// <summary>The autoload Global at /root/Global, then the scene (the main one by default) under root.</summary>
	public static SceneTree Launch(string[] args, string scene = Main)
	{
		Register();
		OS.Args = args;
		var tree = new SceneTree();
		tree.Root.AddChild(new Global { Name = "Global" });
		tree.Root.AddChild(GD.Load<PackedScene>(scene).Instantiate());
		return tree;
	}

	private static Node BuildMain()
	{
		var panel = With(new Control { Name = "Panel" },
			new LineEdit { Name = "UDPPort", Text = "15000" }, new LineEdit { Name = "TCPPort", Text = "16000" }, new LineEdit { Name = "TCPWorkers", Text = "14000" });
		var menu = With(new Control { Name = "Menu" }, new LineEdit { Name = "Ip", Text = "127.0.0.1" }, panel);
		var spawner = new MultiplayerSpawner { Name = "MultiplayerSpawner", SpawnPath = ".." };
		spawner.AddSpawnableScene(Player);
		return With(new Example { Name = "Main" },
			With(new ToggleCanvas { Name = "CanvasLayer" }, With(new CanvasLayer { Name = "CanvasLayer" }, menu)),
			new FPS { Name = "FPS" }, new AudioManager { Name = "AudioManager" }, spawner);
	}

	private static Node With(Node node, params Node[] children)
	{
		foreach (var child in children) node.AddChild(child);
		return node;
	}
}
