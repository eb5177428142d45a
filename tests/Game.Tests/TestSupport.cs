using System.Reflection;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests;

/// <summary>Starts trees as the start program does and reads the scripts' private state.</summary>
public static class TestSupport
{
	public static SceneTree Launch(params string[] args) => Host.Scenes.Launch(args);

	public static void Frames(this SceneTree tree, int count)
	{
		for (int i = 0; i < count; i++) tree.Step(SceneTree.PhysicsStep);
	}

	/// <summary>The main scene's menu fields: UDPPort udp, TCPPort udp + 1, TCPWorkers udp + 2.</summary>
	public static void SetPorts(Node main, int udp)
	{
		foreach (var (field, port) in new[] { ("UDPPort", udp), ("TCPPort", udp + 1), ("TCPWorkers", udp + 2) })
			main.GetNode<LineEdit>("CanvasLayer/CanvasLayer/Menu/Panel/" + field).Text = port.ToString();
	}

	public static T Field<T>(object obj, string name) =>
		(T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
}
