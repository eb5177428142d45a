// Stand-in for the engine's physics nodes: bodies, shapes, joints and materials keep their values;
// there is no simulation (nothing falls or collides). Impulses change the velocities.
using System.Collections.Generic;

namespace Godot;

public class CollisionObject3D : Node3D
{
	public uint CollisionLayer { get; set; } = 1;
	public uint CollisionMask { get; set; } = 1;
}

public class StaticBody3D : CollisionObject3D { }

public class RigidBody3D : CollisionObject3D
{
	public enum FreezeModeEnum { Static, Kinematic }
	public float Mass { get; set; } = 1f;
	public float GravityScale { get; set; } = 1f;
	public float LinearDamp { get; set; }
	public float AngularDamp { get; set; }
	public Vector3 LinearVelocity { get; set; }
	public Vector3 AngularVelocity { get; set; }
	public bool Sleeping { get; set; }
	public bool Freeze { get; set; }
	public FreezeModeEnum FreezeMode { get; set; }
	public PhysicsMaterial PhysicsMaterialOverride { get; set; }
	public bool IsSleeping() => Sleeping;
	public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse / Mass;
	public void ApplyImpulse(Vector3 impulse, Vector3 position = default) { ApplyCentralImpulse(impulse); ApplyTorqueImpulse(position.Cross(impulse)); }
	/// <summary>
	/// The torque impulse is added to AngularVelocity unscaled, so an off-centre ApplyImpulse spins
	/// by the bare cross product. Godot scales it by the body's inverse inertia.
	/// </summary>
	public void ApplyTorqueImpulse(Vector3 impulse) => AngularVelocity += impulse;
}

public class CollisionShape3D : Node3D { public Shape3D Shape { get; set; } }
public class Shape3D : Resource { }
public class BoxShape3D : Shape3D { public Vector3 Size { get; set; } = Vector3.One; }
public class SphereShape3D : Shape3D { public float Radius { get; set; } = 0.5f; }
public class PhysicsMaterial : Resource { public float Bounce { get; set; } public float Friction { get; set; } = 1f; }
public class Skeleton3D : Node3D { }

/// <summary>Keeps NodeA/NodeB and every parameter and flag set on it.</summary>
public class Joint3D : Node3D
{
	private readonly Dictionary<(string, int), float> _params = new();
	private readonly Dictionary<(string, int), bool> _flags = new();
	public NodePath NodeA { get; set; } = new NodePath("");
	public NodePath NodeB { get; set; } = new NodePath("");
	protected void Store<T>(T param, float value) => _params[(typeof(T).FullName, System.Convert.ToInt32(param))] = value;
	/// <summary>
	/// An unset parameter reads 0 in this stub; Godot's joints start from their own defaults, such
	/// as bias 0.3 and damping 1 on a pin joint.
	/// </summary>
	protected float Read<T>(T param) => _params.TryGetValue((typeof(T).FullName, System.Convert.ToInt32(param)), out var v) ? v : 0f;
	protected void StoreFlag<T>(T flag, bool value) => _flags[(typeof(T).FullName, System.Convert.ToInt32(flag))] = value;
	protected bool ReadFlag<T>(T flag) => _flags.TryGetValue((typeof(T).FullName, System.Convert.ToInt32(flag)), out var v) && v;
}

public class PinJoint3D : Joint3D
{
	public enum Param { Bias, Damping, ImpulseClamp }
	public void SetParam(Param param, float value) => Store(param, value);
	public float GetParam(Param param) => Read(param);
}

public class HingeJoint3D : Joint3D
{
	public enum Param { Bias, LimitUpper, LimitLower, LimitBias, LimitSoftness, LimitRelaxation, MotorTargetVelocity, MotorMaxImpulse }
	public enum Flag { UseLimit, EnableMotor }
	public void SetParam(Param param, float value) => Store(param, value);
	public float GetParam(Param param) => Read(param);
	public void SetFlag(Flag flag, bool enabled) => StoreFlag(flag, enabled);
	public bool GetFlag(Flag flag) => ReadFlag(flag);
}

public class SliderJoint3D : Joint3D
{
	public enum Param { LinearLimitUpper, LinearLimitLower }
	public void SetParam(Param param, float value) => Store(param, value);
	public float GetParam(Param param) => Read(param);
}

public class ConeTwistJoint3D : Joint3D
{
	public enum Param { SwingSpan, TwistSpan, Bias, Softness, Relaxation }
	public void SetParam(Param param, float value) => Store(param, value);
	public float GetParam(Param param) => Read(param);
}
