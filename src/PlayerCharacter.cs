using Godot;
using System;

public partial class PlayerCharacter : MeshInstance3D
{
    [Export] private float Speed = 100.0f;
    [Export] private float MouseSensitivity = 0.2f;
    private const float ScaleIncreaseFactor = 1.1f; // Slightly larger for noticeable change
    private const float ScaleDecreaseFactor = 0.9f; // Slightly smaller for noticeable change
private Vector2 _touchPosition1 = Vector2.Zero; // First touch position
private Vector2 _touchPosition2 = Vector2.Zero; // Second touch position
private Vector2 _previousTouchPosition1 = Vector2.Zero; // Previous position of the first touch
private Vector2 _previousTouchPosition2 = Vector2.Zero; // Previous position of the second touch
private bool _isPinching = false; // To check if pinching is in progress
private int _touchCount = 0; // Track number of touches
private float _pitch = 0.0f;
private float _yaw = 0.0f;

    private Camera3D _camera;
    private CustomMultiplayerSynchronizer _synchronizer;
    private CubeSyncServer _cubeSyncServer;

    /// <summary>
    /// Must be called before space is pressed on the host; otherwise _cubeSyncServer is still null.
    /// </summary>
    public void Initialize(CubeSyncServer cubeSyncServer)
    {
        _cubeSyncServer = cubeSyncServer;
    }
    public override void _Ready()
    {
        _camera = GetNode<Camera3D>("Camera3D");
        _synchronizer = GetNode<CustomMultiplayerSynchronizer>("MultiplayerSynchronizer");

        // Set authority for this player based on their Name (peer ID)
        int peerId = int.Parse(Name);
        _synchronizer.SetMultiplayerAuthority(peerId);
        GD.Print($"Player {Name} assigned authority: {peerId}");

        // Determine whether this is the local player
        bool isLocalPlayer = Multiplayer.GetUniqueId() == peerId;
        GD.Print($"Local ID: {Multiplayer.GetUniqueId()}, Authority ID: {peerId}, Is Local Player: {isLocalPlayer}");

        if (isLocalPlayer)
        {
            _camera.Current = true; // Only the local player controls the camera
            Input.MouseMode = Input.MouseModeEnum.Captured; // Capture the mouse for FPS camera
        }
        else
        {
            _camera.Current = false; // Remote players cannot use the camera
        }
    }
    public override void _PhysicsProcess(double delta)
    {
        // The authority check goes through the synchronizer node, whose authority _Ready sets from
        // the peer ID in Name, so only the owning peer's instance reads input and moves.
        bool isAuthority = (bool)_synchronizer.Call("is_multiplayer_authority");

        if (isAuthority) // Only the player with authority can control this node
        {
            Vector3 direction = Vector3.Zero;

            // Get camera-local directions
            Vector3 forward = -_camera.GlobalTransform.Basis.Z.Normalized(); // Forward direction based on camera orientation
            Vector3 right = _camera.GlobalTransform.Basis.X.Normalized(); // Right direction based on camera orientation

            // Handle movement input
            if (Input.IsKeyPressed(Key.W)) direction += forward;
            if (Input.IsKeyPressed(Key.S)) direction -= forward;
            if (Input.IsKeyPressed(Key.A)) direction -= right;
            if (Input.IsKeyPressed(Key.D)) direction += right;

            // Touch-based zoom
            if (_isPinching && _touchCount >= 2)
            {
                Vector2 delta1 = _touchPosition1 - _previousTouchPosition1;
                Vector2 delta2 = _touchPosition2 - _previousTouchPosition2;

                // Averaging both finger deltas gives the movement of the midpoint, so two fingers
                // dragged together move the player while opposite motion cancels. For example,
                // deltas (0,10) and (0,-10) give zero.
                Vector2 midpointDelta = (delta1 + delta2) * 0.5f;

                direction += forward * (midpointDelta.Y * 0.05f) * Speed * (float)delta; // Y movement corresponds to zoom
                direction += right * (midpointDelta.X * 0.05f) * Speed * (float)delta; // X movement corresponds to strafing

                // Update previous positions for the next frame
                _previousTouchPosition1 = _touchPosition1;
                _previousTouchPosition2 = _touchPosition2;
            }

            // Normalize and apply movement
            if (direction != Vector3.Zero)
            {
                // Normalizing makes diagonal key movement as fast as a single key; the pinch term
                // only adds direction here, so its magnitude does not change the speed.
                GlobalPosition += direction.Normalized() * Speed * (float)delta;
                // The new position is handed to the synchronizer so that other peers receive it;
                // moving GlobalPosition alone stays local.
                _synchronizer.position = GlobalPosition;
            }
        }
    }



    public override void _Input(InputEvent @event)
    {

        // Ensure authority before handling events
        if (!(bool)_synchronizer.Call("is_multiplayer_authority")) return;

        if (@event is InputEventMouseMotion mouseMotion)
        {
            // Update yaw and pitch based on relative movement
            _yaw -= mouseMotion.Relative.X * MouseSensitivity;
            _pitch -= mouseMotion.Relative.Y * MouseSensitivity;
            // Yaw and pitch are kept in degrees and converted to radians below; clamping pitch to
            // ±89 keeps the camera short of straight up or down.
            _pitch = Mathf.Clamp(_pitch, -89, 89); // Limit pitch to avoid flipping

            // Apply yaw rotation to the player (horizontal)
            Rotation = new Vector3(0, _yaw * Mathf.Pi / 180, 0);

            // Apply pitch rotation to the camera (vertical)
            _camera.Rotation = new Vector3(_pitch * Mathf.Pi / 180, 0, 0);
        }
        if (@event is InputEventScreenTouch touchEvent)
        {
            // Handle touch start/end events
            if (touchEvent.Pressed)
            {
                // The count rises on every press of any finger index, but only indices 0 and 1
                // record a position.
                _touchCount++; // Increment touch count when pressed
                if (touchEvent.Index == 0)
                {
                    _touchPosition1 = touchEvent.Position;
                    // Setting the previous position equal to the current one makes the first frame
                    // of a touch produce a zero delta.
                    _previousTouchPosition1 = touchEvent.Position; // Initialize previous position
                }
                else if (touchEvent.Index == 1)
                {
                    _touchPosition2 = touchEvent.Position;
                    _previousTouchPosition2 = touchEvent.Position; // Initialize previous position
                }

                // Handle pinching start
                if (_touchCount >= 2)
                {
                    _isPinching = true;
                    GD.Print("Pinching started");
                }
            }
            else
            {
                _touchCount--; // Decrement touch count when released


                // Reset pinching when fewer than two fingers remain; a finger still held keeps its
                // positions
                if (_touchCount < 2)
                {
                    _isPinching = false;
                    if (touchEvent.Index == 0)
                        _touchPosition1 = _previousTouchPosition1 = Vector2.Zero;
                    else if (touchEvent.Index == 1)
                        _touchPosition2 = _previousTouchPosition2 = Vector2.Zero;
                    GD.Print("Pinching stopped");
                }
            }
        }
        if (@event is InputEventScreenDrag dragEvent)
        {
            // Update the current touch position in real-time
            if (dragEvent.Index == 0)
            {
                _touchPosition1 = dragEvent.Position;
            }
            else if (dragEvent.Index == 1)
            {
                _touchPosition2 = dragEvent.Position;
            }
        }

        // Handle local scale when Up, Down, or R is pressed
        if (@event is InputEventKey keyEvent && keyEvent.Pressed)
        {
            if (keyEvent.Keycode == Key.Up)
            {
                var currentScale = Scale;
                var newScale = currentScale * ScaleIncreaseFactor;

                // Scale is written to the synchronizer rather than to this node, so the shared
                // value is what changes. With factor 1.1, a scale of 1 becomes 1.1, then 1.21 on
                // the next press.
                _synchronizer.Scale = newScale;

                GD.Print($"[Local] Scaling up to: {newScale}");
            }
            else if (keyEvent.Keycode == Key.Down)
            {
                var currentScale = Scale;
                var newScale = currentScale * ScaleDecreaseFactor;

                _synchronizer.Scale = newScale;

                GD.Print($"[Local] Scaling down to: {newScale}");
            }
            else if (keyEvent.Keycode == Key.R)
            {

                _synchronizer.Scale = Vector3.One;

                GD.Print("[Local] Reset scale to normal.");
            }
            else if (keyEvent.Keycode == Key.Space)
            {
                Vector3 cubePosition = GlobalPosition;
                // The cube takes this node's own yaw from RotationDegrees; the camera pitch is not
                // included.
                Vector3 cubeRotation = RotationDegrees;
                long peerId = Multiplayer.GetUniqueId();

                // The host creates the cube with its own peer ID, while a client forwards the
                // request through the parent node.
                if (Multiplayer.IsServer())
                {
                    // Create the cube directly if this is the server
                    _cubeSyncServer.CreateCube(cubePosition, cubeRotation, peerId);
                }
                else
                {
                    var parentNode = GetParent() as Example;
                    // If the parent is not an Example, the request is dropped without any message.
                    if (parentNode != null)
                    {
                        parentNode.SendTcpMessage(cubePosition, cubeRotation);
                    }
                }
            }
        }
    }
}
