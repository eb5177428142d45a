/*
 * Builds a light source at ready: a warm omni light with no shadows and range 8, plus a
 * translucent, unshaded, bluish glowing sphere. Both are added as children, so they move with this
 * node.
 */
using Godot;

public partial class PlayerLight : Node3D
{
    private OmniLight3D _light;
    private MeshInstance3D _glowSphere;

    public override void _Ready()
    {
        _light = new OmniLight3D();
        _light.LightColor = new Color(1, 1, 0.9f);
        _light.LightEnergy = 6.0f;
        _light.OmniRange = 8f;
        _light.OmniAttenuation = 0.4f;
        _light.ShadowEnabled = false;
        AddChild(_light);

        _glowSphere = new MeshInstance3D();
        _glowSphere.Mesh = new SphereMesh { Radius = 1.5f, Height = 1.5f };

        var glowMat = new StandardMaterial3D();
        glowMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        glowMat.EmissionEnabled = true;
        glowMat.Emission = new Color(0.6f, 0.6f, 1f);
        glowMat.EmissionEnergyMultiplier = 3.0f;
        // The 0.1 alpha only takes effect because Transparency is set to Alpha below. The visible
        // glow comes from emission.
        glowMat.AlbedoColor = new Color(1, 1, 1, 0.1f);
        glowMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;

        _glowSphere.MaterialOverride = glowMat;
        AddChild(_glowSphere);
    }
}
