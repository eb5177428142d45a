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

	public static T Field<T>(object obj, string name) =>
		(T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
}
