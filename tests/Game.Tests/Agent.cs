using System;
using System.Net.Sockets;
using System.Text;
using Godot;
using Xunit;

namespace Game.Tests;

/// <summary>An agent's connection: a reply is waited for (at most 3 s) while the host steps frames.</summary>
internal sealed class Agent : IDisposable
{
	private const string End = "<???DONE???---";
	private readonly SceneTree _tree;
	private readonly TcpClient _tcp = new();
	private string _buffer = "";
	private bool _closed;

	public Agent(SceneTree tree, int port, string password = "my_secure_password")
	{
		_tree = tree;
		_tcp.Connect("127.0.0.1", port);
		if (password != null) Assert.Equal("auth_success", Ask(password));
	}

	/// <summary>The next reply, or null when none came in time or the server closed the connection.</summary>
	public string Read(bool step = true)
	{
		var bytes = new byte[1 << 20];
		for (var until = DateTime.UtcNow.AddSeconds(3); !_buffer.Contains(End) && !_closed && DateTime.UtcNow < until;)
		{
			if (!_tcp.Client.Poll(2000, SelectMode.SelectRead)) { if (step) _tree.Frames(1); continue; }
			int count;
			try { count = _tcp.Client.Receive(bytes); } catch (SocketException) { count = 0; }
			_closed = count == 0;
			_buffer += Encoding.UTF8.GetString(bytes, 0, count);
		}
		int end = _buffer.IndexOf(End);
		if (end < 0) return null;
		var reply = _buffer[..end];
		_buffer = _buffer[(end + End.Length)..];
		return reply;
	}

	private void Send(string message) => _tcp.GetStream().Write(Encoding.UTF8.GetBytes(message.Replace('\'', '"') + End));

	public string Ask(string message, bool step = true)
	{
		Send(message);
		return Read(step);
	}

	/// <summary>A request that has no answer, run by the host: the next answer is that of the cube list asked after it.</summary>
	public void Do(string message)
	{
		Send(message);
		Assert.StartsWith("{\"type\":\"cube_list\"", Ask("{'type':'get_cube_list'}"));
		_tree.Frames(2);
	}

	public bool Closed() => Read() == null && _closed;

	public void Dispose() => _tcp.Dispose();
}
