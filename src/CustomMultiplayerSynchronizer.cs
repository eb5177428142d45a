/*
 * Mirrors the parent Node3D's global position and scale across peers over RPC. Only the
 * multiplayer authority applies a position change and sends it to the other peers. A non-authority
 * sends a scale change to peer 1, which applies it itself if it is the authority and sends it on.
 */
using Godot;

public partial class CustomMultiplayerSynchronizer : MultiplayerSynchronizer
{
	private const float updateInterval = 0.1f;
	private float lastUpdateTime = 0.0f;

	// Location
	[Export(PropertyHint.None, "position")] public Vector3 position 
	{ 
		get { return GetParent<Node3D>().GlobalPosition; } 
		set 
		{ 
			if (IsMultiplayerAuthority() == true)
			{
				// Skips the local id so the authority does not send an RPC to itself.
				foreach (int peerID in Multiplayer.GetPeers())
				{
					if (peerID != Multiplayer.GetUniqueId())
						RpcId(peerID, nameof(SetRemotePosition), value);
				}
				GetParent<Node3D>().GlobalPosition = value;
			}
		} 
	}

	// Scale
	[Export(PropertyHint.None, "")] public Vector3 Scale 
	{ 
		get { return GetParent<Node3D>().Scale; } 
		set 
		{
			if (IsMultiplayerAuthority() == true)
			{
				foreach (int peerID in Multiplayer.GetPeers())
				{
					if (peerID != Multiplayer.GetUniqueId())
						RpcId(peerID, nameof(SetRemoteScale), value);
				}
				GetParent<Node3D>().Scale = value;
			}
			else //send rpc to server
			{
				// Peer 1 is the server in Godot's high-level multiplayer.
				RpcId(1, nameof(SetRemoteScale), value);
			}
		} 
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer)]
	private void SetRemoteYRotation(float value)
	{
		if (!IsSentByAuthority())
			return;

		Node3D parent = GetParent<Node3D>();
		// Rotation is a struct, so it is copied, changed and written back; setting Y on the
		// property directly would be lost.
		Vector3 rotation = parent.Rotation;
		rotation.Y = value;
		parent.Rotation = rotation;
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal=true)]
	private void SetRemotePosition(Vector3 value)
	{
		// The authority has already set the value locally in the setter.
		if (IsMultiplayerAuthority() == true)
			return;

		if (!IsSentByAuthority())
			return;

		GetParent<Node3D>().GlobalPosition = value;
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal=true)]
	private void SetRemoteScale(Vector3 value)
	{
		// Only a non-authority's request reaches the authority, which is then the server: it
		// applies the scale and passes it on to every peer.
		if (IsMultiplayerAuthority() == true)
		{
			Scale = value;
			return;
		}

		// Peer 1 accepts scale from any sender.
		if (!IsSentByAuthority() && Multiplayer.GetUniqueId() != 1)
			return;

		GetParent<Node3D>().Scale = value;
	}

	private bool IsMultiplayerAuthority()
	{
		return GetMultiplayerAuthority() == Multiplayer.GetUniqueId();
	}

	private bool IsSentByAuthority()
	{
		// When called locally rather than over RPC, the sender id is 0.
		return Multiplayer.GetRemoteSenderId() == GetMultiplayerAuthority();
	}
}
