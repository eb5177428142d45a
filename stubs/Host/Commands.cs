// Stand-in for what a user does in the engine's window: the console commands of the start program.
using System;
using System.Globalization;
using System.Linq;
using Godot;

namespace Host;

public static class Commands
{
	/// <summary>call, set, get, key, hold, release, mouse, touch, untouch, drag, tree; paths are relative to /root.</summary>
	public static void Run(SceneTree tree, string[] w, string line)
	{
		switch (w[0])
		{
			case "call":
				var result = Find(tree, w[1]).Call(w[2], w.Skip(3).Select(a => Parse(tree, a)).ToArray());
				if (result.Obj != null) Console.WriteLine(result);
				break;
			case "set": Find(tree, w[1]).Set(w[2], Parse(tree, string.Join(' ', w.Skip(3)))); break;
			case "get": Console.WriteLine(Find(tree, w[1]).Get(w[2])); break;
			case "key":
				tree.PushInput(new InputEventKey { Keycode = KeyOf(w[1]), Pressed = true });
				tree.PushInput(new InputEventKey { Keycode = KeyOf(w[1]), Pressed = false });
				break;
			case "hold": Input.Hold(KeyOf(w[1]), true); break;
			case "release": Input.Hold(KeyOf(w[1]), false); break;
			case "mouse": tree.PushInput(new InputEventMouseMotion { Relative = new Vector2(F(w[1]), F(w[2])) }); break;
			case "touch": tree.PushInput(new InputEventScreenTouch { Index = int.Parse(w[1]), Position = new Vector2(F(w[2]), F(w[3])), Pressed = true }); break;
			case "untouch": tree.PushInput(new InputEventScreenTouch { Index = int.Parse(w[1]), Pressed = false }); break;
			case "drag": tree.PushInput(new InputEventScreenDrag { Index = int.Parse(w[1]), Position = new Vector2(F(w[2]), F(w[3])) }); break;
			case "tree": Print(w.Length > 1 ? Find(tree, w[1]) : tree.Root); break;
			default: Console.Error.WriteLine($"unknown command: {line}"); break;
		}
	}

	private static Node Find(SceneTree tree, string path) =>
		tree.Root.GetNodeOrNull<Node>(path.TrimStart('/').StartsWith("root") ? "/" + path.TrimStart('/') : path) ?? throw new ArgumentException($"no node at {path}");

	private static void Print(Node node)
	{
		foreach (var n in new[] { node }.Concat(Descendants(node)))
		{
			var p = n.GetPath().ToString();
			Console.WriteLine($"{(p.Length > 6 ? p.Substring(6) : p)}  {n.GetType().Name}{(n is Node3D n3 ? "  " + n3.GlobalPosition : "")}");
		}
	}

	private static System.Collections.Generic.IEnumerable<Node> Descendants(Node node) =>
		node.GetChildren().SelectMany(c => new[] { c }.Concat(Descendants(c)));

	/// <summary>A number, true/false, a /root/... node, or the text itself.</summary>
	private static Variant Parse(SceneTree tree, string text)
	{
		if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
		if (bool.TryParse(text, out var b)) return b;
		if (text.StartsWith("/root")) return tree.Root.GetNodeOrNull<Node>(text);
		return text;
	}

	private static Key KeyOf(string name) => Enum.Parse<Key>(name, true);
	private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
