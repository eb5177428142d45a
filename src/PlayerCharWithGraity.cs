/*
 * Drives a networked, physics-simulated player body. On ready it takes its authority peer id from
 * its own node name and sets it on the synchronizer child. Only the peer whose unique id matches
 * that authority gets the active camera, the captured mouse, keyboard movement and mouse look.
 * Each physics tick, WASD sets horizontal velocity relative to the camera and writes the body's
 * position to the synchronizer. Mouse motion turns the body for yaw and the camera for pitch.
 */
using Godot;

public partial class PlayerCharWithGraity : RigidBody3D
{
    [Export] private float Speed = 10.0f;
    [Export] private float MouseSensitivity = 0.2f;

    private Camera3D _camera;
    private CustomMultiplayerSynchronizer _synchronizer;
    private float _pitch = 0f;
    private float _yaw = 0f;

    public override void _Ready()
    {
        _camera = GetNode<Camera3D>("Camera3D");
        _synchronizer = GetNode<CustomMultiplayerSynchronizer>("MultiplayerSynchronizer");

        // The node name must be a plain integer peer id such as "1", or int.Parse throws.
        var authorityId = int.Parse(Name);
        // This must run before IsLocalPlayer, which compares against the synchronizer's authority.
        _synchronizer.Call("set_multiplayer_authority", authorityId);

        if (IsLocalPlayer())
        {
            GD.Print($"[Local Player] Activating camera for Player {Name}");

            _camera.Current = true;

            Input.MouseMode = Input.MouseModeEnum.Captured;
        }
        else
        {
            GD.Print($"[Remote Player] Deactivating camera for Player {Name}");
            _camera.Current = false;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (IsLocalPlayer())
        {
            Vector3 direction = Vector3.Zero;
            var forward = -_camera.GlobalTransform.Basis.Z.Normalized();
            var right = _camera.GlobalTransform.Basis.X.Normalized();

            if (Input.IsKeyPressed(Key.W)) direction += forward;
            if (Input.IsKeyPressed(Key.S)) direction -= forward;
            if (Input.IsKeyPressed(Key.A)) direction -= right;
            if (Input.IsKeyPressed(Key.D)) direction += right;

            // Normalizing keeps diagonal input such as W+D at Speed instead of about 1.41 times
            // Speed; the zero check leaves a zero vector when no key is held.
            if (direction.Length() > 0)
                direction = direction.Normalized() * Speed;

            // Only X and Z are overwritten, so vertical velocity from gravity stays with the
            // physics engine.
            var vel = LinearVelocity;
            vel.X = direction.X;
            vel.Z = direction.Z;
            LinearVelocity = vel;

            _synchronizer.position = GlobalPosition;
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (IsLocalPlayer())
        {
            if (@event is InputEventMouseMotion motion)
            {
                // Pixel deltas times sensitivity give degrees: 10 px to the right at 0.2 lowers
                // yaw by 2°, converted to radians below.
                _yaw -= motion.Relative.X * MouseSensitivity;
                _pitch -= motion.Relative.Y * MouseSensitivity;
                // The ±89° limit keeps the camera from flipping past straight up or down.
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);

                // Yaw goes on the body and pitch on the camera, so the camera basis used for
                // movement follows both.
                Rotation = new Vector3(0, _yaw * Mathf.Pi / 180f, 0);
                _camera.Rotation = new Vector3(_pitch * Mathf.Pi / 180f, 0, 0);
            }

            if (@event is InputEventKey keyEvent && keyEvent.Pressed)
            {
                if (keyEvent.Keycode == Key.Escape)
                {
                    Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Visible
                        ? Input.MouseModeEnum.Captured
                        : Input.MouseModeEnum.Visible;
                }
            }
        }
    }

    private bool IsLocalPlayer()
    {
        return Multiplayer.GetUniqueId() == _synchronizer.GetMultiplayerAuthority();
    }
}
