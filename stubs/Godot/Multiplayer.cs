// Stand-in for the engine's high-level multiplayer: peers over real UDP datagrams (a small protocol
// of its own, not ENet's), RPCs by node path and method name, and a spawner that replicates the
// server's scene instances. Written from the game's callers; it is not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Godot;

public class MultiplayerApi
{
	public enum RpcMode { Disabled, AnyPeer, Authority }
	internal static readonly MultiplayerApi Offline = new(null);
	private readonly SceneTree _tree;
	private int _sender;

	internal MultiplayerApi(SceneTree tree) { _tree = tree; }

	public MultiplayerPeer MultiplayerPeer { get; set; }
	/// <summary>
	/// Only connections are reported. A peer that goes away stays in GetPeers here, unlike Godot,
	/// which also signals peer_disconnected.
	/// </summary>
	public event Action<long> PeerConnected;

	public int GetUniqueId() => MultiplayerPeer?.UniqueId ?? 1;
	public bool IsServer() => GetUniqueId() == 1;
	public int[] GetPeers() => MultiplayerPeer?.PeerIds() ?? System.Array.Empty<int>();
	public int GetRemoteSenderId() => _sender;

	internal void Poll() => MultiplayerPeer?.Poll(this);
	internal void OnPeerConnected(int id) => PeerConnected?.Invoke(id);

	/// <summary>target 0 is every peer; CallLocal methods also run here (sender: this peer).</summary>
	internal Error SendRpc(Node node, long target, string method, Variant[] args)
	{
		var m = FindRpc(node.GetType(), method, args.Length);
		if (m == null) { GD.PrintErr($"RPC '{method}' is not an [Rpc] method of {node.GetType().Name}."); return Error.Failed; }
		bool callLocal = m.GetCustomAttribute<RpcAttribute>().CallLocal;
		int self = GetUniqueId();
		if (target == self || target == 0)
		{
			if (callLocal) Run(node, m, self, args);
			else if (target == self) GD.PrintErr($"RPC '{method}' on this peer itself is not allowed: it is not call_local.");
		}
		if (target != self && MultiplayerPeer is ENetMultiplayerPeer enet && node.IsInsideTree())
			enet.SendRpc(self, (int)target, node.GetPath().ToString(), method, args);
		return Error.Ok;
	}

	internal void Receive(int from, string path, string method, Variant[] args)
	{
		var node = _tree?.Root.GetNodeOrNull<Node>(path);
		var m = node == null ? null : FindRpc(node.GetType(), method, args.Length);
		if (m == null) { GD.PrintErr($"RPC '{method}' from {from}: no such node or [Rpc] method at {path}."); return; }
		if (m.GetCustomAttribute<RpcAttribute>().Mode == RpcMode.Authority && from != node.GetMultiplayerAuthority())
		{ GD.PrintErr($"RPC '{method}' from {from} refused: only the node's authority may call it."); return; }
		Run(node, m, from, args);
	}

	private void Run(Node node, MethodInfo m, int sender, Variant[] args)
	{
		int previous = _sender;
		_sender = sender;
		try { node.Invoke(m, args); }
		catch (Exception e) { GD.PrintErr(e.ToString()); }
		finally { _sender = previous; }
	}

	private static MethodInfo FindRpc(Type type, string name, int argCount)
	{
		for (; type != null; type = type.BaseType)
			foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				if (m.Name == name && m.GetParameters().Length == argCount && m.IsDefined(typeof(RpcAttribute))) return m;
		return null;
	}
}

public class MultiplayerPeer : GodotObject
{
	internal int UniqueId = 1;
	internal virtual int[] PeerIds() => System.Array.Empty<int>();
	internal virtual void Poll(MultiplayerApi api) { }
	public virtual void Close() { }
}

/// <summary>Server id 1; a client picks a random id and says hello until the server welcomes it.
/// The server tells clients of each other and relays calls meant for another client.</summary>
public class ENetMultiplayerPeer : MultiplayerPeer
{
	private enum Kind : byte { Hello = 1, Welcome, Peer, Call }
	private Socket _socket;
	private IPEndPoint _server;
	private readonly Dictionary<int, IPEndPoint> _peers = new();
	private bool _connected;
	private long _lastHello;

	/// <summary>
	/// maxClients and the channel and bandwidth arguments are ignored, so this server never turns a
	/// client away, unlike Godot, which refuses clients past maxClients.
	/// </summary>
	public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
	{
		if (!Open(port)) return Error.CantCreate;
		_connected = true;
		return Error.Ok;
	}

	public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
	{
		var ip = IPAddress.TryParse(address, out var parsed) ? parsed : Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
		if (!Open(localPort)) return Error.CantCreate;
		_server = new IPEndPoint(ip, port);
		UniqueId = Random.Shared.Next(2, int.MaxValue);
		Hello();
		return Error.Ok;
	}

	public override void Close() { _socket?.Close(); _socket = null; _connected = false; }

	internal override int[] PeerIds() => _peers.Keys.ToArray();

	private bool Open(int port)
	{
		try
		{
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, ReceiveBufferSize = 1 << 22 };
			_socket.Bind(new IPEndPoint(IPAddress.Any, port));
			return true;
		}
		catch (SocketException e) { GD.PrintErr($"Couldn't create an ENet multiplayer peer on port {port}: {e.Message}"); return false; }
	}

	private void Hello()
	{
		_lastHello = Environment.TickCount64;
		Send(_server, w => { w.Write((byte)Kind.Hello); w.Write(UniqueId); });
	}

	/// <summary>
	/// Each call goes out once as a single datagram, with no resend or ordering, unlike Godot,
	/// whose RPCs are sent reliably by default.
	/// </summary>
	internal void SendRpc(int from, int to, string path, string method, Variant[] args)
	{
		if (!_connected) return;
		var data = Pack(w =>
		{
			w.Write((byte)Kind.Call); w.Write(from); w.Write(to); w.Write(path); w.Write(method); w.Write((byte)args.Length);
			foreach (var a in args) WriteValue(w, a.Obj);
		});
		if (_server != null) SendRaw(_server, data);
		else foreach (var (id, ep) in _peers) if (to == 0 || to == id) SendRaw(ep, data);
	}

	internal override void Poll(MultiplayerApi api)
	{
		if (_socket == null) return;
		if (_server != null && !_connected && Environment.TickCount64 - _lastHello > 500) Hello();
		var buffer = new byte[65536];
		while (_socket != null && _socket.Available > 0)
		{
			EndPoint from = new IPEndPoint(IPAddress.Any, 0);
			int n;
			try { n = _socket.ReceiveFrom(buffer, ref from); }
			catch (SocketException) { continue; }
			Handle(api, buffer.AsSpan(0, n).ToArray(), (IPEndPoint)from);
		}
	}

	private void Handle(MultiplayerApi api, byte[] data, IPEndPoint from)
	{
		var r = new BinaryReader(new MemoryStream(data));
		switch ((Kind)r.ReadByte())
		{
			case Kind.Hello when _server == null:
				int id = r.ReadInt32();
				bool isNew = !_peers.ContainsKey(id);
				var others = _peers.Keys.Where(p => p != id).ToArray();
				_peers[id] = from;
				Send(from, w => { w.Write((byte)Kind.Welcome); w.Write(others.Length); foreach (var o in others) w.Write(o); });
				if (!isNew) return;
				foreach (var o in others) Send(_peers[o], w => { w.Write((byte)Kind.Peer); w.Write(id); });
				api.OnPeerConnected(id);
				break;
			case Kind.Welcome when !_connected:
				_connected = true;
				var ids = new List<int> { 1 };
				for (int i = r.ReadInt32(); i > 0; i--) ids.Add(r.ReadInt32());
				foreach (var p in ids) { _peers[p] = _server; api.OnPeerConnected(p); }
				break;
			case Kind.Peer:
				int peer = r.ReadInt32();
				_peers[peer] = _server;
				api.OnPeerConnected(peer);
				break;
			case Kind.Call:
				int sender = r.ReadInt32(), to = r.ReadInt32();
				string path = r.ReadString(), method = r.ReadString();
				var args = new Variant[r.ReadByte()];
				for (int i = 0; i < args.Length; i++) args[i] = new Variant(ReadValue(r));
				if (_server == null)
					foreach (var (pid, ep) in _peers) if (pid != sender && (to == 0 || to == pid)) SendRaw(ep, data);
				if (to == 0 || to == UniqueId) api.Receive(sender, path, method, args);
				break;
		}
	}

	private void Send(IPEndPoint to, Action<BinaryWriter> write) => SendRaw(to, Pack(write));

	private void SendRaw(IPEndPoint to, byte[] data)
	{
		try { _socket?.SendTo(data, to); }
		catch (SocketException e) { GD.PrintErr($"UDP send to {to} failed: {e.Message}"); }
	}

	private static byte[] Pack(Action<BinaryWriter> write)
	{
		var ms = new MemoryStream();
		using (var w = new BinaryWriter(ms)) write(w);
		return ms.ToArray();
	}

	private static void WriteValue(BinaryWriter w, object v)
	{
		switch (v)
		{
			case null: w.Write((byte)0); break;
			case bool b: w.Write((byte)1); w.Write(b); break;
			case int or long: w.Write((byte)2); w.Write(Convert.ToInt64(v)); break;
			case float or double: w.Write((byte)3); w.Write(Convert.ToDouble(v)); break;
			case Vector3 x: w.Write((byte)5); w.Write(x.X); w.Write(x.Y); w.Write(x.Z); break;
			case Color c: w.Write((byte)6); w.Write(c.R); w.Write(c.G); w.Write(c.B); w.Write(c.A); break;
			// Any other type, Vector2 and StringName included, arrives on the other side as its
			// ToString text, whereas Godot's encoding keeps the Variant type.
			default: w.Write((byte)4); w.Write(v.ToString()); break;
		}
	}

	private static object ReadValue(BinaryReader r) => r.ReadByte() switch
	{
		1 => r.ReadBoolean(),
		2 => r.ReadInt64(),
		3 => r.ReadDouble(),
		4 => r.ReadString(),
		5 => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
		6 => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
		_ => null,
	};
}

/// <summary>
/// This does nothing: no property is ever synchronized, unlike Godot's MultiplayerSynchronizer,
/// which replicates its configured properties.
/// </summary>
public class MultiplayerSynchronizer : Node { }

/// <summary>Replicates the nodes that the server adds under SpawnPath from a spawnable scene, with
/// the same name, to every client, late joiners too.</summary>
public class MultiplayerSpawner : Node
{
	private readonly List<string> _scenes = new();
	private readonly List<Node> _spawned = new();
	public NodePath SpawnPath { get; set; } = new NodePath("");

	public void AddSpawnableScene(string path) => _scenes.Add(path);

	public override void _Ready()
	{
		var root = GetNodeOrNull<Node>(SpawnPath);
		if (root == null) return;
		// Only additions are replicated. A node the server removes stays on the clients, whereas
		// Godot's spawner also despawns it there.
		root.ChildEnteredTree += node =>
		{
			if (!Multiplayer.IsServer() || !_scenes.Contains(node.SceneFilePath)) return;
			_spawned.Add(node);
			Rpc(nameof(Spawn), node.SceneFilePath, node.Name);
		};
		Multiplayer.PeerConnected += id =>
		{
			if (!Multiplayer.IsServer()) return;
			_spawned.RemoveAll(n => !IsInstanceValid(n) || !n.IsInsideTree());
			foreach (var node in _spawned) RpcId(id, nameof(Spawn), node.SceneFilePath, node.Name);
		};
	}

	[Rpc]
	private void Spawn(string scene, string name)
	{
		var root = GetNodeOrNull<Node>(SpawnPath);
		if (Multiplayer.IsServer() || root == null || root.GetNodeOrNull<Node>(name) != null) return;
		var node = GD.Load<PackedScene>(scene).Instantiate();
		node.Name = name;
		root.AddChild(node);
	}
}

/// <summary>Nothing in the game opens a WebSocket connection: packets put here are kept in Outbox.</summary>
public class WebSocketPeer : GodotObject
{
	public enum State { Connecting, Open, Closing, Closed }
	public List<byte[]> Outbox { get; } = new();
	/// <summary>
	/// The peer starts as Open with no connection made. Godot's WebSocketPeer stays Closed until it
	/// connects or accepts a stream.
	/// </summary>
	public State ReadyState { get; private set; } = State.Open;
	public Error PutPacket(byte[] buffer) { if (ReadyState != State.Open) return Error.Failed; Outbox.Add(buffer); return Error.Ok; }
	public void Close(int code = 1000, string reason = "") => ReadyState = State.Closed;
}
