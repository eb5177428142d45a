// Stand-in for the engine's scene tree: nodes, the tree and its frame loop, 3D transforms, timers
// and the UI and audio nodes the game's scripts use (they keep their values; nothing is drawn).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public class Node : GodotObject
{
	private static long _autoNames;
	private StringName _name = "";
	private Node _parent;
	private readonly List<Node> _children = new();
	private SceneTree _tree;
	private bool _readied;
	private int _authority = 1;

	public bool ProcessEnabled { get; private set; } = true;
	public string SceneFilePath { get; set; } = "";
	public event Action<Node> ChildEnteredTree;

	public StringName Name
	{
		get => _name;
		set { _name = value; _parent?.MakeUnique(this); }
	}

	public virtual void _EnterTree() { }
	public virtual void _ExitTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent @event) { }
	internal virtual void InternalProcess(double delta) { }

	public MultiplayerApi Multiplayer => _tree?.Multiplayer ?? MultiplayerApi.Offline;
	public SceneTree GetTree() => _tree;
	public bool IsInsideTree() => _tree != null;
	public Node GetParent() => _parent;
	public bool IsAncestorOf(Node node) { for (var n = node?._parent; n != null; n = n._parent) if (n == this) return true; return false; }
	public T GetParent<T>() where T : class => _parent as T;
	public List<Node> GetChildren() => new(_children);
	public Viewport GetViewport() { var n = _parent; while (n != null && n is not Viewport) n = n._parent; return this as Viewport ?? n as Viewport; }
	public void SetProcess(bool enable) => ProcessEnabled = enable;

	public void AddChild(Node node, bool forceReadableName = false)
	{
		// This stub throws for a node that already has a parent; Godot prints an error and leaves
		// the node where it is.
		if (node._parent != null) throw new InvalidOperationException($"{node.Name} already has a parent.");
		node._parent = this;
		_children.Add(node);
		MakeUnique(node);
		if (_tree != null)
		{
			node.Enter(_tree);
			// ChildEnteredTree fires only here, when a child is added to a node already in the
			// tree. Godot also emits it for each child when this node itself enters the tree.
			ChildEnteredTree?.Invoke(node);
			node.ReadyAll();
		}
	}

	public void RemoveChild(Node node)
	{
		// A node that is not a child is ignored silently here, whereas Godot prints an error.
		if (node._parent != this) return;
		if (_tree != null) node.Exit();
		_children.Remove(node);
		node._parent = null;
	}

	public void MoveChild(Node child, int toIndex)
	{
		_children.Remove(child);
		_children.Insert(Math.Clamp(toIndex < 0 ? _children.Count + 1 + toIndex : toIndex, 0, _children.Count), child);
	}

	/// <summary>Freed at the end of the frame: removed from its parent, then no longer valid.</summary>
	public void QueueFree() => SceneTree.FreeQueue.Enqueue(this);

	internal void FreeNow()
	{
		if (Freed) return;
		_parent?.RemoveChild(this);
		foreach (var child in _children.ToList()) child.FreeNow();
		Freed = true;
	}

	public T GetNode<T>(NodePath path) where T : class
	{
		var node = Resolve(path.ToString());
		if (node == null) GD.PrintErr($"Node not found: \"{path}\" (relative to \"{(IsInsideTree() ? GetPath() : Name)}\").");
		return (T)(object)node;
	}

	public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path.ToString()) as T;

	private Node Resolve(string path)
	{
		Node node = this;
		if (path.StartsWith("/"))
		{
			if (_tree == null) return null;
			node = _tree.Root;
			path = path.Substring(1);
			if (!path.StartsWith("root")) return null;
			path = path.Substring(4).TrimStart('/');
		}
		foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			// A part matches only ".", ".." or a child's name. Godot also resolves %-prefixed
			// unique names, which give null in this stub.
			node = part == "." ? node : part == ".." ? node._parent : node._children.FirstOrDefault(c => c.Name == part);
			if (node == null) return null;
		}
		return node;
	}

	public NodePath GetPath()
	{
		if (_tree == null) { GD.PrintErr($"Cannot get path of node \"{Name}\": it is not in a scene tree."); return new NodePath(""); }
		var names = new List<string>();
		for (var n = this; n != null; n = n._parent) names.Insert(0, n.Name);
		return new NodePath("/" + string.Join("/", names));
	}

	public void SetMultiplayerAuthority(int id, bool recursive = true)
	{
		_authority = id;
		if (recursive) foreach (var child in _children) child.SetMultiplayerAuthority(id, true);
	}

	public int GetMultiplayerAuthority() => _authority;
	public bool IsMultiplayerAuthority() => _authority == Multiplayer.GetUniqueId();

	public Error Rpc(StringName method, params Variant[] args) => Multiplayer.SendRpc(this, 0, method, args);
	public Error RpcId(long peerId, StringName method, params Variant[] args) => Multiplayer.SendRpc(this, peerId, method, args);

	/// <summary>Replaces this node in its parent by an instance of the script's class, keeping its
	/// name, children, properties and meta; the new node enters the tree.</summary>
	public void SetScript(Script script)
	{
		var replacement = (Node)Activator.CreateInstance(script.ScriptType);
		for (var type = GetType(); type != typeof(GodotObject); type = type.BaseType)
			foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
				if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.Name.StartsWith("Global"))
					p.SetValue(replacement, p.GetValue(this));
		CopyMetaTo(replacement);
		var parent = _parent;
		int index = parent?._children.IndexOf(this) ?? 0;
		parent?.RemoveChild(this);
		foreach (var child in _children.ToList()) { RemoveChild(child); replacement.AddChild(child); }
		replacement._name = _name;
		Freed = true;
		if (parent != null) { parent.AddChild(replacement); parent.MoveChild(replacement, index); }
	}

	private void MakeUnique(Node child)
	{
		if (string.IsNullOrEmpty(child._name)) { child._name = $"@{child.GetType().Name}@{++_autoNames}"; return; }
		if (_children.Any(c => c != child && c.Name == child._name)) child._name = $"@{child._name}@{++_autoNames}";
	}

	private void Enter(SceneTree tree)
	{
		_tree = tree;
		_EnterTree();
		foreach (var child in _children.ToList()) if (child._parent == this) child.Enter(tree);
	}

	internal void ReadyAll()
	{
		foreach (var child in _children.ToList()) if (child._parent == this && child._tree != null) child.ReadyAll();
		if (_readied || _tree == null) return;
		_readied = true;
		SceneTree.Guard(_Ready);
	}

	internal void Exit()
	{
		foreach (var child in _children.ToList()) child.Exit();
		_ExitTree();
		_tree = null;
	}

	internal void Collect(List<Node> into)
	{
		into.Add(this);
		foreach (var child in _children) child.Collect(into);
	}

	internal void EnterAsRoot(SceneTree tree) { Enter(tree); ReadyAll(); }
}

/// <summary>The scene tree and its frame: multiplayer poll, fixed 60 Hz physics steps, timers,
/// _Process, deferred calls, then frees. Step drives it; the start program calls it 60 times a second.</summary>
public class SceneTree
{
	public const double PhysicsStep = 1.0 / 60.0;
	internal static readonly ConcurrentQueue<Action> Deferred = new();
	internal static readonly ConcurrentQueue<Node> FreeQueue = new();
	private double _physicsTime;

	public Window Root { get; }
	public MultiplayerApi Multiplayer { get; }

	public SceneTree()
	{
		Multiplayer = new MultiplayerApi(this);
		Root = new Window { Name = "root" };
		Root.EnterAsRoot(this);
	}

	public void Step(double delta)
	{
		Multiplayer.Poll();
		for (_physicsTime += delta; _physicsTime >= PhysicsStep - 1e-9; _physicsTime -= PhysicsStep)
			foreach (var node in Nodes()) if (node.IsInsideTree()) Guard(() => node._PhysicsProcess(PhysicsStep));
		foreach (var node in Nodes()) if (node.IsInsideTree()) Guard(() => node.InternalProcess(delta));
		foreach (var node in Nodes()) if (node.IsInsideTree() && node.ProcessEnabled) Guard(() => node._Process(delta));
		while (Deferred.TryDequeue(out var call)) Guard(call);
		while (FreeQueue.TryDequeue(out var node)) node.FreeNow();
		Engine.CountFrame(delta);
	}

	/// <summary>Input goes to every node, the last in tree order first.</summary>
	public void PushInput(InputEvent @event)
	{
		var nodes = Nodes();
		for (int i = nodes.Count - 1; i >= 0; i--) if (nodes[i].IsInsideTree()) Guard(() => nodes[i]._Input(@event));
	}

	/// <summary>As in the engine, an exception in a script's callback is printed and the frame goes on.</summary>
	internal static void Guard(Action call)
	{
		try { call(); }
		catch (Exception e) { GD.PrintErr(e.ToString()); }
	}

	/// <summary>Ends the tree: every node exits it and the network peer closes.</summary>
	public void Quit()
	{
		// Godot's Quit ends the main loop after the current frame; this stub takes the root's
		// children out of the tree and closes the peer at once.
		foreach (var child in Root.GetChildren()) Root.RemoveChild(child);
		Multiplayer.MultiplayerPeer?.Close();
	}

	private List<Node> Nodes()
	{
		var list = new List<Node>();
		Root.Collect(list);
		return list;
	}
}

public class Viewport : Node
{
	public Rect2 GetVisibleRect() => new Rect2(Vector2.Zero, new Vector2(DisplayServer.Size.X, DisplayServer.Size.Y));
}

public class Window : Viewport { }

public class Node3D : Node
{
	private Vector3 _rotation;
	public Vector3 Position { get; set; }
	public Vector3 Scale { get; set; } = Vector3.One;

	public Vector3 Rotation
	{
		get => _rotation;
		set => _rotation = value;
	}

	public Vector3 RotationDegrees
	{
		get => new Vector3(Mathf.RadToDeg(_rotation.X), Mathf.RadToDeg(_rotation.Y), Mathf.RadToDeg(_rotation.Z));
		set => _rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
	}

	public Transform3D Transform
	{
		get => new Transform3D(Basis.FromEuler(_rotation) * Basis.FromScale(Scale), Position);
		set
		{
			Position = value.Origin;
			var scale = value.Basis.Scale;
			if (scale.X == 0 || scale.Y == 0 || scale.Z == 0) { Scale = scale; return; }
			Scale = scale;
			_rotation = (value.Basis * Basis.FromScale(new Vector3(1 / scale.X, 1 / scale.Y, 1 / scale.Z))).Orthonormalized().GetEuler();
		}
	}

	/// <summary>Relative to the nearest Node3D ancestor; the local transform where there is none.</summary>
	public Transform3D GlobalTransform
	{
		// Parent3D skips ancestors that are not Node3D. In Godot only a direct Node3D parent
		// counts, and a plain Node in between makes the global transform the local one.
		get { var p = Parent3D(); return p == null ? Transform : p.GlobalTransform * Transform; }
		set { var p = Parent3D(); Transform = p == null ? value : p.GlobalTransform.AffineInverse() * value; }
	}

	public Vector3 GlobalPosition
	{
		get => GlobalTransform.Origin;
		set => GlobalTransform = new Transform3D(GlobalTransform.Basis, value);
	}

	private Node3D Parent3D()
	{
		var n = GetParent();
		while (n != null && n is not Node3D) n = n.GetParent();
		return n as Node3D;
	}
}

public class Timer : Node
{
	private double _left = -1;
	public double WaitTime { get; set; } = 1.0;
	public bool OneShot { get; set; }
	public bool Autostart { get; set; }
	public event Action Timeout;

	public override void _Ready() { if (Autostart) Start(); }
	public void Start() => _left = WaitTime;

	internal override void InternalProcess(double delta)
	{
		if (_left < 0) return;
		_left -= delta;
		if (_left > 1e-9) return;
		_left = OneShot ? -1 : _left + WaitTime;
		Timeout?.Invoke();
	}
}

public class CanvasLayer : Node
{
	public bool Visible { get; set; } = true;
}

public class Control : Node
{
	[Flags] public enum SizeFlags { Fill = 1, Expand = 2 }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public float AnchorTop { get; set; }
	public float AnchorBottom { get; set; }
	public float AnchorLeft { get; set; }
	public float AnchorRight { get; set; }
	public Vector2 Size { get; set; }
}

public class Label : Control { public string Text { get; set; } = ""; }
public class LineEdit : Control { public string Text { get; set; } = ""; }
public class ColorRect : Control { public Color Color { get; set; } = new Color(1, 1, 1); }

public class TextureRect : Control
{
	public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
	public StretchModeEnum StretchMode { get; set; }
	public Texture2D Texture { get; set; }
}

/// <summary>Plays nothing: Play marks it playing, and it never finishes.</summary>
public class AudioStreamPlayer : Node
{
	public AudioStream Stream { get; set; }
	public float VolumeDb { get; set; }
	public bool Playing { get; private set; }
	public event Action Finished;
	public void Play(float fromPosition = 0) => Playing = Stream != null;
}
