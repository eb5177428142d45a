/*
 * Launches the main scene, or for the joints test a separate scene, and checks the menu overlay
 * layout and Escape toggle, the menu hiding on host and join, the FPS label, music looping, muting
 * and volume, the missing-music path, the four jointed body pairs, and the squishy ball's squish
 * and recovery. Tests that change process-wide state (window size, mouse mode, static ports, the
 * error writer, the music file) save it first and restore it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>The menu overlay, the FPS label, the music, the joints example scene and the squishy ball.</summary>
public class MenuMusicJointsBallTests
{
	[Fact]
	public void ToggleCanvasPutsImageAndOverlayBehindMenuSizedToViewportAndEscapeTogglesMenuAndMouse()
	{
		var tree = TestSupport.Launch();
		// Window size and mouse mode are process-wide, so they are saved and restored in finally.
		var size = DisplayServer.Size;
		var mouse = Input.MouseMode;
		try
		{
			var canvas = tree.Root.GetNode<ToggleCanvas>("Main/CanvasLayer");
			// Child order matters: the background image, then the translucent black overlay, then
			// the inner menu layer drawn above both.
			var children = canvas.GetChildren();
			var background = Assert.IsType<TextureRect>(children[0]);
			var overlay = Assert.IsType<ColorRect>(children[1]);
			Assert.Equal("CanvasLayer", children[2].Name.ToString());
			Assert.Equal("res://assets/biofoundry_FINAL_FADE.png", background.Texture.ResourcePath);
			Assert.Equal(new Color(0, 0, 0, 0.4f), overlay.Color);
			// Both start at the window size and follow a resize once a frame has run.
			Assert.Equal(new Vector2(size.X, size.Y), background.Size);

			DisplayServer.WindowSetSize(new Vector2I(800, 600));
			tree.Frames(1);
			Assert.Equal(new Vector2(800, 600), background.Size);
			Assert.Equal(new Vector2(800, 600), overlay.Size);

			var escape = new InputEventKey { Pressed = true, Keycode = Key.Escape };
			tree.PushInput(escape);
			// Escape hides the canvas and captures the mouse; a second Escape shows it and frees
			// the mouse.
			Assert.False(canvas.Visible);
			Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
			tree.PushInput(escape);
			Assert.True(canvas.Visible);
			Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
		}
		finally
		{
			DisplayServer.WindowSetSize(size);
			Input.MouseMode = mouse;
			tree.Quit();
		}
	}

	[Fact]
	public void ToggleCanvasLayerTogglesInnerLayerAndHostingOrJoiningHidesIt()
	{
		// Hosting and joining write the static Global ports, so they are saved and restored.
		int udp = Global.UDPServerPort, tcp = Global.TCPActionServerPort, workers = Global.TCPServerPort;
		var host = TestSupport.Launch();
		SceneTree client = null;
		try
		{
			var main = host.Root.GetNode<Example>("Main");
			var inner = main.GetNode<CanvasLayer>("CanvasLayer/CanvasLayer");
			main.Call("ToggleCanvasLayer");
			Assert.False(inner.Visible);
			main.Call("ToggleCanvasLayer");
			Assert.True(inner.Visible);

			// Both trees use base port 23001, so the client joins this host.
			TestSupport.SetPorts(main, 23001);
			main.Call("OnHostPressed");
			Assert.False(inner.Visible);

			client = TestSupport.Launch();
			var clientMain = client.Root.GetNode<Example>("Main");
			TestSupport.SetPorts(clientMain, 23001);
			clientMain.Call("OnJoinPressed");
			Assert.False(clientMain.GetNode<CanvasLayer>("CanvasLayer/CanvasLayer").Visible);
		}
		finally
		{
			client?.Quit();
			host.Quit();
			(Global.UDPServerPort, Global.TCPActionServerPort, Global.TCPServerPort) = (udp, tcp, workers);
		}
	}

	[Fact]
	public void FpsShowsFramesOfLastSecond()
	{
		var tree = TestSupport.Launch();
		// 120 frames are two seconds at 60 frames per second, so the label has counted at least
		// one whole second.
		tree.Frames(120);
		Assert.Equal("FPS: 60", tree.Root.GetNode<FPS>("Main/FPS").Text);
		tree.Quit();
	}

	[Fact]
	public void AudioManagerPlaysAndLoopsMutesAndSetsVolume()
	{
		var tree = TestSupport.Launch();
		var audio = tree.Root.GetNode<AudioManager>("Main/AudioManager");
		Assert.Equal("res://code/music_gen/BioFoundry_Cosmic_Convergence.mp3", audio.Stream.ResourcePath);
		Assert.True(audio.Playing);
		// The stream ends (the engine clears Playing and emits Finished): it starts again.
		typeof(AudioStreamPlayer).GetProperty("Playing").SetValue(audio, false);
		((Action)typeof(AudioStreamPlayer).GetField("Finished", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(audio)).Invoke();
		Assert.True(audio.Playing);

		audio.Call("ToggleMute");
		// Muting sets -80 dB and unmuting returns to 0 dB.
		Assert.Equal(-80f, audio.VolumeDb);
		audio.Call("ToggleMute");
		Assert.Equal(0f, audio.VolumeDb, 3);
		audio.Call("SetVolume", 50);
		// SetVolume(50) gives 20·log10(0.5) ≈ -6.02 dB, half of full scale.
		Assert.Equal(-6.02f, audio.VolumeDb, 2);
		audio.Call("ToggleMute");
		audio.Call("ToggleMute");
		// Mute and unmute after SetVolume bring back -6.02 dB, not 0, so unmuting restores the
		// last level set.
		Assert.Equal(-6.02f, audio.VolumeDb, 2);
		tree.Quit();
	}

	[Fact]
	public void AudioManagerWithMusicFileMissingPrintsErrorAndPlaysNothing()
	{
		// The placeholder is renamed for this test only and put back in any case.
		var music = ProjectSettings.GlobalizePath("res://code/music_gen/BioFoundry_Cosmic_Convergence.mp3");
		var error = Console.Error;
		var printed = new StringWriter();
		SceneTree tree = null;
		File.Move(music, music + ".away");
		try
		{
			// The load failure is printed to standard error, which is captured here.
			Console.SetError(printed);
			tree = TestSupport.Launch();
			var audio = tree.Root.GetNode<AudioManager>("Main/AudioManager");
			Assert.Null(audio.Stream);
			Assert.False(audio.Playing);
			Assert.Contains("Failed to load music file", printed.ToString());
		}
		finally
		{
			Console.SetError(error);
			File.Move(music + ".away", music);
			tree?.Quit();
		}
	}

	[Fact]
	public void PhysicsJointsExampleBuildsFourColouredPairsJoinedByTheirPaths()
	{
		var tree = Host.Scenes.Launch(new string[0], "res://physics_joints_example.tscn");
		var example = tree.Root.GetNode<PhysicsJointsExample>("PhysicsJointsExample");
		var bodies = example.GetChildren().OfType<RigidBody3D>().ToList();
		var joints = example.GetChildren().OfType<Joint3D>().ToList();
		// Joints are expected in child order: pin, hinge, slider, cone twist.
		Assert.Equal(new[] { typeof(PinJoint3D), typeof(HingeJoint3D), typeof(SliderJoint3D), typeof(ConeTwistJoint3D) }, joints.Select(j => j.GetType()));
		Assert.Equal(8, bodies.Count);
		var colours = new[] { Colors.Red, Colors.Yellow, Colors.Green, Colors.Blue };
		for (int i = 0; i < 4; i++)
		{
			// Joint i links bodies 2i and 2i+1 in child order and sits at x = 20i + 1.5, y 200;
			// for i = 3 that is (61.5, 200, 0).
			Assert.Equal(bodies[2 * i].GetPath().ToString(), joints[i].NodeA.ToString());
			Assert.Equal(bodies[2 * i + 1].GetPath().ToString(), joints[i].NodeB.ToString());
			Assert.Equal(new Vector3(20 * i + 1.5f, 200, 0), joints[i].Position);
			// Both bodies of pair i share colour i and a 2×2×2 box for mesh and collision.
			foreach (var body in bodies.Skip(2 * i).Take(2))
			{
				var mesh = body.GetChildren().OfType<MeshInstance3D>().Single();
				Assert.Equal(colours[i], ((StandardMaterial3D)mesh.MaterialOverride).AlbedoColor);
				Assert.Equal(new Vector3(2, 2, 2), ((BoxMesh)mesh.Mesh).Size);
				Assert.Equal(new Vector3(2, 2, 2), ((BoxShape3D)body.GetChildren().OfType<CollisionShape3D>().Single().Shape).Size);
			}
		}
		tree.Quit();
	}

	[Fact]
	public void SpawnSquishyBallAttachesScriptAndHitSquishesThenEasesBack()
	{
		var tree = TestSupport.Launch();
		var main = tree.Root.GetNode<Example>("Main");
		// Spawning adds the ball and a 100×1×100 static ground to Main.
		main.Call("SpawnSquishyBall");
		var ball = main.GetNode<SquishyBall>("SquishyBall");
		Assert.Equal(new Vector3(0, 200, 0), ball.Position);
		Assert.Equal(0.5f, ball.GravityScale);
		Assert.Equal(0.8f, ball.PhysicsMaterialOverride.Bounce);
		Assert.Equal(5f, ((SphereShape3D)ball.GetChildren().OfType<CollisionShape3D>().Single().Shape).Radius);
		var material = (ShaderMaterial)ball.GetNode<MeshInstance3D>("MeshInstance3D").MaterialOverride;
		Assert.Contains("squish_amount", material.Shader.Code);
		var ground = main.GetChildren().OfType<StaticBody3D>().Single();
		Assert.Equal(new Vector3(100, 1, 100), ((BoxShape3D)ground.GetChildren().OfType<CollisionShape3D>().Single().Shape).Size);

		// A hit sets squish_amount to 0.8; one frame later it is expected at 0.8·(1 − 2/60) ≈
		// 0.7733, and within 0.001 of zero after 300 more.
		ball.Call("OnBodyEntered", main);
		Assert.Equal(0.8f, (float)material.GetShaderParameter("squish_amount"));
		tree.Frames(1);
		Assert.Equal(0.8f * (1 - 2f / 60), (float)material.GetShaderParameter("squish_amount"), 4);
		tree.Frames(300);
		Assert.InRange((float)material.GetShaderParameter("squish_amount"), 0f, 0.001f);
		tree.Quit();
	}
}
