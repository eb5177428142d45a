/*
 * Groups a cloud node with its offset, axis, angle, speed and scale. The constructor fills in
 * every value, the public setters leave them all writable, and the class holds no logic of its
 * own.
 */
using Godot;

public class CloudData
{
    public Node3D CloudNode      { get; set; }
    public Vector3 Offset        { get; set; }
    public Vector3 Axis          { get; set; }
    public float Angle           { get; set; }
    public float Speed           { get; set; }
    public Vector3 Scale         { get; set; }

    public CloudData(Node3D cloudNode, Vector3 offset, Vector3 axis, 
                     float angle, float speed,
                     Vector3 scale)
    {
        CloudNode = cloudNode;
        Offset    = offset;
        Axis      = axis;
        Angle     = angle;
        Speed     = speed;
        Scale     = scale;
    }
}
