// Stand-in for the engine's visual nodes and resources: meshes, materials, shaders, camera and
// lights keep their values only; there is no renderer.
using System.Collections.Generic;

namespace Godot;

public class GeometryInstance3D : Node3D { public Material MaterialOverride { get; set; } }
public class MeshInstance3D : GeometryInstance3D { public Mesh Mesh { get; set; } }
/// <summary>
/// Current stays false until it is set. In Godot the first Camera3D to enter a viewport with no
/// current camera becomes current.
/// </summary>
public class Camera3D : Node3D { public bool Current { get; set; } }

public class Light3D : Node3D
{
	public Color LightColor { get; set; } = new Color(1, 1, 1);
	public float LightEnergy { get; set; } = 1f;
	public bool ShadowEnabled { get; set; }
}

public class OmniLight3D : Light3D
{
	public float OmniRange { get; set; } = 5f;
	public float OmniAttenuation { get; set; } = 1f;
}

public class Mesh : Resource { }
public class BoxMesh : Mesh { public Vector3 Size { get; set; } = Vector3.One; }

public class SphereMesh : Mesh
{
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 1f;
	public int RadialSegments { get; set; } = 64;
	public int Rings { get; set; } = 32;
}

public class CylinderMesh : Mesh
{
	public float TopRadius { get; set; } = 0.5f;
	public float BottomRadius { get; set; } = 0.5f;
	public float Height { get; set; } = 2f;
	public int RadialSegments { get; set; } = 64;
}

public class Material : Resource { }

public class BaseMaterial3D : Material
{
	public enum TransparencyEnum { Disabled, Alpha }
	public enum ShadingModeEnum { Unshaded, PerPixel }
	public enum BlendModeEnum { Mix, Add, Sub, Mul }
	public Color AlbedoColor { get; set; } = new Color(1, 1, 1);
	public float Metallic { get; set; }
	public float Roughness { get; set; } = 1f;
	public float Clearcoat { get; set; } = 1f;
	public float ClearcoatRoughness { get; set; } = 0.5f;
	public TransparencyEnum Transparency { get; set; }
	public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
	public bool EmissionEnabled { get; set; }
	public Color Emission { get; set; } = new Color(0, 0, 0);
	public float EmissionEnergyMultiplier { get; set; } = 1f;
}

public class StandardMaterial3D : BaseMaterial3D { }
public class Shader : Resource { public string Code { get; set; } = ""; }

public class ShaderMaterial : Material
{
	private readonly Dictionary<string, Variant> _params = new();
	public Shader Shader { get; set; }
	public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
	public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
}
