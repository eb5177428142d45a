using Godot;

public partial class PhysicsJointsExample : Node3D
{
	/// <summary>
	/// Each example sits 20 units along x from the last, so the 3-unit box pairs never touch.
	/// </summary>
	public override void _Ready()
	{
		// Creating examples for different types of joints.

		// Create a Pin Joint
		CreatePinJointExample(new Vector3(0, 200, 0), Colors.Red);

		// Create a Hinge Joint
		CreateHingeJointExample(new Vector3(20, 200, 0), Colors.Yellow);

		// Create a Slider Joint
		CreateSliderJointExample(new Vector3(40, 200, 0), Colors.Green);

		// Create a Cone Twist Joint
		CreateConeTwistJointExample(new Vector3(60, 200, 0), Colors.Blue);
	}

	// Creates a Pin Joint between two rigid bodies (Ball Joint)
	private void CreatePinJointExample(Vector3 position, Color color)
	{
		var body1 = CreateRigidBody(position, color);
		// Boxes are 2 units wide, so a 3-unit offset leaves a 1-unit gap between them.
		var body2 = CreateRigidBody(position + new Vector3(3, 0, 0), color);

		body1.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		body2.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		// Bodies are added before the joint is built: a node outside the tree has no path, so
		// GetPath would leave NodeA and NodeB empty.
		AddChild(body1);
		AddChild(body2);

		// The midpoint is 1.5 units from body1, in the middle of the gap between the two boxes.
		var pinJoint = new PinJoint3D
		{
			NodeA = body1.GetPath(),
			NodeB = body2.GetPath(),
			Position = position + new Vector3(1.5f, 0, 0) // Positioning joint midway
		};

		AddChild(pinJoint);
	}

	// Creates a Hinge Joint that allows rotation around a single axis
	private void CreateHingeJointExample(Vector3 position, Color color)
	{
		var body1 = CreateRigidBody(position, color);
		var body2 = CreateRigidBody(position + new Vector3(3, 0, 0), color);

		body1.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		body2.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		AddChild(body1);
		AddChild(body2);

		var hingeJoint = new HingeJoint3D
		{
			NodeA = body1.GetPath(),
			NodeB = body2.GetPath(),
			Position = position + new Vector3(1.5f, 0, 0) // Positioning joint midway
		};

		AddChild(hingeJoint);
	}

	// Creates a Slider Joint that allows linear movement along one axis
	private void CreateSliderJointExample(Vector3 position, Color color)
	{
		var body1 = CreateRigidBody(position, color);
		var body2 = CreateRigidBody(position + new Vector3(3, 0, 0), color);

		body1.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		body2.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		AddChild(body1);
		AddChild(body2);

		var sliderJoint = new SliderJoint3D
		{
			NodeA = body1.GetPath(),
			NodeB = body2.GetPath(),
			Position = position + new Vector3(1.5f, 0, 0) // Positioning joint midway
		};

		AddChild(sliderJoint);
	}

	// Creates a Cone Twist Joint that allows rotation within a cone-shaped limit
	private void CreateConeTwistJointExample(Vector3 position, Color color)
	{
		var body1 = CreateRigidBody(position, color);
		var body2 = CreateRigidBody(position + new Vector3(3, 0, 0), color);

		body1.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		body2.GravityScale = 1.0f;  // Allow the body to fall due to gravity
		AddChild(body1);
		AddChild(body2);

		var coneTwistJoint = new ConeTwistJoint3D
		{
			NodeA = body1.GetPath(),
			NodeB = body2.GetPath(),
			Position = position + new Vector3(1.5f, 0, 0) // Positioning joint midway
		};

		AddChild(coneTwistJoint);
	}

	// Creates a rigid body with a collision shape and mesh
	private RigidBody3D CreateRigidBody(Vector3 position, Color color)
	{
		// GlobalPosition is set before the body is in the tree, so it acts as a position relative
		// to this node.
		var body = new RigidBody3D
		{
			GlobalPosition = position,
			Mass = 1.0f,
			LinearDamp = 0.1f,  // Apply slight linear damping
			AngularDamp = 0.1f, // Apply slight angular damping for rotation realism
			GravityScale = 1.0f // Ensure gravity is affecting the body
		};

		// Create a colored material
		var material = new StandardMaterial3D
		{
			AlbedoColor = color
		};

		// Create a mesh (Box shape)
		var meshInstance = new MeshInstance3D
		{
			Mesh = new BoxMesh { Size = new Vector3(2, 2, 2) }, // Size of the box
			MaterialOverride = material // Apply colored material
		};

		// Create a collision shape
		var collisionShape = new CollisionShape3D
		{
			Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) } // Match collision to mesh size
		};

		// Add mesh and collision shape to the rigid body
		body.AddChild(meshInstance);
		// The collision shape is what lets the body collide; the mesh only draws it, and both are
		// 2 units to match.
		body.AddChild(collisionShape);

		return body;
	}
}
