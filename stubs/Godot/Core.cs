// Stand-in for the engine's core C# API (objects, variants, names, calls by name, printing,
// loading, OS, input). Written from the game's callers; it is not the engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Godot;

public enum Error { Ok, Failed, CantCreate }
public enum PropertyHint { None }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ExportAttribute : Attribute
{
	/// <summary>
	/// The hint and hint string are dropped here, whereas Godot's ExportAttribute keeps them as its
	/// Hint and HintString properties.
	/// </summary>
	public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Method)]
public class RpcAttribute : Attribute
{
	public MultiplayerApi.RpcMode Mode { get; }
	public bool CallLocal { get; set; }
	public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority) { Mode = mode; }
}

[AttributeUsage(AttributeTargets.Class)]
public class ScriptPathAttribute : Attribute
{
	public ScriptPathAttribute(string path) { }
}

public sealed class StringName
{
	private readonly string _value;
	public StringName(string value) { _value = value ?? ""; }
	public static implicit operator StringName(string value) => new StringName(value);
	public static implicit operator string(StringName name) => name?._value;
	public static bool operator ==(StringName a, StringName b) => a?._value == b?._value;
	public static bool operator !=(StringName a, StringName b) => !(a == b);
	public static bool operator ==(StringName a, string b) => a?._value == b;
	public static bool operator !=(StringName a, string b) => !(a == b);
	public override bool Equals(object obj) => obj is StringName s ? s._value == _value : obj is string t && t == _value;
	public override int GetHashCode() => _value.GetHashCode();
	public override string ToString() => _value;
}

public sealed class NodePath
{
	private readonly string _path;
	public NodePath(string path) { _path = path ?? ""; }
	public static implicit operator NodePath(string path) => new NodePath(path);
	public override string ToString() => _path;
}

/// <summary>A value of any of the types the scripts pass around; explicit conversions out.</summary>
public readonly struct Variant
{
	public readonly object Obj;
	public Variant(object obj) { Obj = obj; }
	public static implicit operator Variant(bool v) => new(v);
	public static implicit operator Variant(int v) => new(v);
	public static implicit operator Variant(long v) => new(v);
	public static implicit operator Variant(float v) => new(v);
	public static implicit operator Variant(double v) => new(v);
	public static implicit operator Variant(string v) => new(v);
	/// <summary>
	/// A StringName is stored as a plain string here, whereas a Godot Variant built from a
	/// StringName keeps the StringName type.
	/// </summary>
	public static implicit operator Variant(StringName v) => new(v?.ToString());
	public static implicit operator Variant(NodePath v) => new(v);
	public static implicit operator Variant(Vector2 v) => new(v);
	public static implicit operator Variant(Vector3 v) => new(v);
	public static implicit operator Variant(Color v) => new(v);
	public static implicit operator Variant(GodotObject v) => new(v);
	public static explicit operator bool(Variant v) => (bool)v.As(typeof(bool));
	public static explicit operator int(Variant v) => (int)v.As(typeof(int));
	public static explicit operator long(Variant v) => (long)v.As(typeof(long));
	public static explicit operator float(Variant v) => (float)v.As(typeof(float));
	public static explicit operator double(Variant v) => (double)v.As(typeof(double));
	public static explicit operator string(Variant v) => (string)v.As(typeof(string));
	public static explicit operator Vector3(Variant v) => (Vector3)v.As(typeof(Vector3));
	public static explicit operator Color(Variant v) => (Color)v.As(typeof(Color));

	public object As(Type type)
	{
		if (type == typeof(Variant)) return this;
		if (Obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
		if (type.IsInstanceOfType(Obj)) return Obj;
		if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(Obj, CultureInfo.InvariantCulture));
		if (type == typeof(string)) return Obj.ToString();
		if (type == typeof(StringName)) return new StringName(Obj.ToString());
		if (type == typeof(NodePath)) return new NodePath(Obj.ToString());
		return Convert.ChangeType(Obj, type, CultureInfo.InvariantCulture);
	}

	public override string ToString() => Obj?.ToString() ?? "<null>";
}

public readonly struct Callable
{
	/// <summary>
	/// Target and method are both dropped, so this Callable cannot be invoked, unlike Godot's,
	/// which keeps them and can be called.
	/// </summary>
	public Callable(GodotObject target, StringName method) { }
}

public static class GD
{
	public static void Print(string what) => Console.WriteLine(what);
	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(Text)));
	public static void PrintErr(string what) => Console.Error.WriteLine(what);
	public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what.Select(Text)));
	private static string Text(object o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString();

	/// <summary>Scenes from the registry, scripts by class name, other resources when the file exists.</summary>
	public static T Load<T>(string path) where T : class
	{
		// An existing file that is neither a registered scene nor a script gives a new, empty
		// instance of T whose contents are never read, unlike Godot, which parses the file into
		// the resource.
		Resource res = null;
		if (PackedScene.TryGet(path, out var scene)) res = scene;
		else if (path.StartsWith("res://code/") && path.EndsWith(".cs")) res = Script.ForClass(Path.GetFileNameWithoutExtension(path));
		else if (File.Exists(ProjectSettings.GlobalizePath(path)))
			res = typeof(T).IsAbstract || !typeof(Resource).IsAssignableFrom(typeof(T)) ? null : (Resource)Activator.CreateInstance(typeof(T));
		if (res == null) PrintErr($"Cannot load resource at path: '{path}'.");
		else res.ResourcePath = path;
		return res as T;
	}
}

public static class ProjectSettings
{
	private static string _root;

	/// <summary>res:// is the repository root: the first folder above the program that holds src/Game.csproj.</summary>
	public static string GlobalizePath(string path)
	{
		if (_root == null)
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj"))) dir = dir.Parent;
			_root = dir?.FullName ?? Directory.GetCurrentDirectory();
		}
		return path.StartsWith("res://") ? Path.Combine(_root, path.Substring(6)) : path;
	}
}

public class GodotObject
{
	private Dictionary<string, Variant> _meta;
	internal bool Freed;

	public static bool IsInstanceValid(GodotObject obj) => obj != null && !obj.Freed;

	public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
	public Variant GetMeta(StringName name) => _meta != null && _meta.TryGetValue(name, out var v) ? v : default;
	public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
	internal void CopyMetaTo(GodotObject other) { if (_meta != null) other._meta = new(_meta); }

	/// <summary>Nothing emits the engine's signals here (no physics), so a connection is accepted and not kept.</summary>
	public Error Connect(StringName signal, Callable callable) => Error.Ok;

	/// <summary>Calls a method by its name as written, or by its snake_case engine name.</summary>
	public Variant Call(StringName method, params Variant[] args)
	{
		string name = method;
		foreach (var candidate in new[] { name, Pascal(name) })
			for (var type = GetType(); type != null; type = type.BaseType)
				foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == candidate && Fits(m, args.Length))
						return new Variant(Invoke(m, args));
		if (name.StartsWith("set_") && args.Length == 1 && SetProperty(Pascal(name.Substring(4)), args[0])) return default;
		if (name.StartsWith("get_") && args.Length == 0) return Get(name.Substring(4));
		throw new MissingMethodException(GetType().Name, name);
	}

	/// <summary>Queued to run on the main thread after the frame's processing; safe from any thread.</summary>
	public void CallDeferred(StringName method, params Variant[] args) => SceneTree.Deferred.Enqueue(() => { if (IsInstanceValid(this)) Call(method, args); });

	/// <summary>Sets a property by name as written or from snake_case; an unknown property is ignored.</summary>
	public void Set(StringName property, Variant value)
	{
		if (!SetProperty(property, value)) SetProperty(Pascal(property), value);
	}

	public Variant Get(StringName property)
	{
		var p = FindProperty(property) ?? FindProperty(Pascal(property));
		return p == null ? default : new Variant(p.GetValue(this));
	}

	internal static bool Fits(MethodInfo m, int argCount)
	{
		var ps = m.GetParameters();
		return argCount <= ps.Length && ps.Skip(argCount).All(p => p.IsOptional || p.IsDefined(typeof(ParamArrayAttribute)));
	}

	internal object Invoke(MethodInfo m, Variant[] args)
	{
		var ps = m.GetParameters();
		var values = new object[ps.Length];
		for (int i = 0; i < ps.Length; i++)
			values[i] = i < args.Length ? args[i].As(ps[i].ParameterType) : ps[i].IsOptional ? ps[i].DefaultValue : Array.CreateInstance(ps[i].ParameterType.GetElementType(), 0);
		try { return m.Invoke(this, values); }
		catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
	}

	private PropertyInfo FindProperty(string name)
	{
		for (var type = GetType(); type != null; type = type.BaseType)
		{
			var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
			if (p != null) return p;
		}
		return null;
	}

	private bool SetProperty(string name, Variant value)
	{
		var p = FindProperty(name);
		if (p == null || !p.CanWrite) return false;
		p.SetValue(this, value.As(p.PropertyType));
		return true;
	}

	internal static string Pascal(string snake) =>
		string.Concat(snake.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
}

public class Resource : GodotObject
{
	public string ResourcePath { get; set; } = "";
}

/// <summary>A script resource: the script class of that name; attaching it is Node.SetScript.</summary>
public class Script : Resource
{
	public Type ScriptType { get; private set; }

	internal static Script ForClass(string name)
	{
		var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null && typeof(GodotObject).IsAssignableFrom(t));
		return type == null ? null : new Script { ScriptType = type };
	}
}

/// <summary>A scene: the start program registers how to build each one under its res:// path.</summary>
public class PackedScene : Resource
{
	private static readonly Dictionary<string, Func<Node>> Registry = new();
	private Func<Node> _build;

	public static void Register(string path, Func<Node> build) => Registry[path] = build;

	internal static bool TryGet(string path, out PackedScene scene)
	{
		scene = Registry.TryGetValue(path, out var build) ? new PackedScene { _build = build } : null;
		return scene != null;
	}

	public Node Instantiate()
	{
		var node = _build();
		node.SceneFilePath = ResourcePath;
		return node;
	}
}

public class Texture2D : Resource { }
public class AudioStream : Resource { }

public static class Engine
{
	private static readonly Queue<double> FrameTimes = new();
	private static double _clock;

	/// <summary>
	/// This counts the frames whose summed CountFrame deltas fall within the last second, not real
	/// elapsed time. For example, ten frames of 0.1 s each give 10, however long they actually
	/// took.
	/// </summary>
	public static double GetFramesPerSecond() => FrameTimes.Count;

	internal static void CountFrame(double delta)
	{
		_clock += delta;
		FrameTimes.Enqueue(_clock);
		while (FrameTimes.Peek() <= _clock - 1.0 + 1e-9) FrameTimes.Dequeue();
	}
}

public static class OS
{
	/// <summary>Set by the start program: the arguments after its own.</summary>
	public static string[] Args { get; set; } = Array.Empty<string>();
	public static string[] GetCmdlineArgs() => Args;
}

/// <summary>No window opens: the calls are recorded.</summary>
public static class DisplayServer
{
	public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen }
	public static WindowMode Mode { get; private set; }
	public static Vector2I Size { get; private set; } = new Vector2I(1152, 648);
	public static void WindowSetMode(WindowMode mode) => Mode = mode;
	public static void WindowSetSize(Vector2I size) => Size = size;
}

public enum Key { A, D, R, S, W, Up, Down, Space, Escape }

/// <summary>Keys held by the start program (its hold/release commands) and the mouse mode.</summary>
public static class Input
{
	public enum MouseModeEnum { Visible, Hidden, Captured, Confined }
	private static readonly ConcurrentDictionary<Key, bool> Held = new();
	public static MouseModeEnum MouseMode { get; set; }
	public static bool IsKeyPressed(Key key) => Held.ContainsKey(key);
	public static void Hold(Key key, bool held) { if (held) Held[key] = true; else Held.TryRemove(key, out _); }
}

public class InputEvent : Resource { }
public class InputEventKey : InputEvent { public bool Pressed { get; set; } public bool Echo { get; set; } public Key Keycode { get; set; } }
public class InputEventMouseMotion : InputEvent { public Vector2 Relative { get; set; } }
public class InputEventScreenTouch : InputEvent { public int Index { get; set; } public Vector2 Position { get; set; } public bool Pressed { get; set; } }
public class InputEventScreenDrag : InputEvent { public int Index { get; set; } public Vector2 Position { get; set; } }
