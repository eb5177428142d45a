/*
 * Makes a rigid ball look squished on impact. Each collision sets the squish to 0.8, each physics
 * tick eases it back toward zero, and every change is written to the mesh's shader parameter.
 */
using Godot;

public partial class SquishyBall : RigidBody3D
{
    private MeshInstance3D _mesh;
    private float _squish = 0f;

    public override void _Ready()
    {
        _mesh = GetNode<MeshInstance3D>("MeshInstance3D");
        // Godot emits body_entered on a RigidBody3D only when contact monitoring is on and
        // reported contacts are above zero.
        Connect("body_entered", new Callable(this, nameof(OnBodyEntered)));
        GD.Print("SquishyBall script attached and ready!");
    }

    public override void _PhysicsProcess(double delta)
    {
        // Weight delta×2 at 60 fps is about 0.033, so 0.8 becomes about 0.773 after one tick and
        // decays geometrically.
        _squish = Mathf.Lerp(_squish, 0f, (float)delta * 2f);
        UpdateSquish();
    }

    private void OnBodyEntered(Node body)
    {
        _squish = 0.8f;
        UpdateSquish();
        GD.Print("Ball hit something! Squish = ", _squish);
    }

    private void UpdateSquish()
    {
        var mat = (ShaderMaterial)_mesh.MaterialOverride;
        if (mat != null)
        {
            mat.SetShaderParameter("squish_amount", _squish);
            GD.Print("Squish amount set to: ", _squish);
        }
        else
        {
            GD.PrintErr("ShaderMaterial is null!");
        }
    }
}
