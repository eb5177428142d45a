// Stand-in for the engine's player: starts the tree (autoload Global, then the main scene or the
// res://....tscn given), runs 60 frames a second and runs the console commands between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Godot;

namespace Host;

public static class Program
{
	public static void Main(string[] args)
	{
		var scene = args.FirstOrDefault(a => a.StartsWith("res://") && a.EndsWith(".tscn")) ?? Scenes.Main;
		var tree = Scenes.Launch(args, scene);
		var lines = new ConcurrentQueue<string>();
		var input = new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line); }) { IsBackground = true };
		input.Start();
		var clock = Stopwatch.StartNew();
		double last = 0, waitUntil = 0, next = 0;
		var quit = false;
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit = true; };
		while (!quit)
		{
			double now = clock.Elapsed.TotalSeconds;
			while (now >= waitUntil && lines.TryDequeue(out var line))
			{
				var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0) continue;
				if (words[0] == "quit") { quit = true; break; }
				if (words[0] == "wait" && words.Length > 1) { waitUntil = now + double.Parse(words[1], CultureInfo.InvariantCulture); break; }
				try { Commands.Run(tree, words, line); }
				catch (Exception e) { Console.Error.WriteLine($"{words[0]}: {e.Message}"); }
			}
			tree.Step(Math.Min(now - last, 0.25));
			last = now;
			// Frames keep to a schedule, so Sleep's whole milliseconds do not add up to more than 60 a second.
			next = Math.Max(next + SceneTree.PhysicsStep, now);
			double sleep = next - clock.Elapsed.TotalSeconds;
			if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
		}
		tree.Quit();
		Environment.Exit(0);
	}
}
