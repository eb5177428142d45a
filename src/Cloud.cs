using Godot;
using System;
using System.Dynamic;
using System.Linq;

[ScriptPath("res://code/Cloud.cs")]
public partial class Cloud : Node3D
{

    /// <summary>
    /// Both bounds are inclusive because Next's upper bound is exclusive and MaxPuffs + 1 is
    /// passed.
    /// </summary>
    private const int MinPuffs = 15;
    private const int MaxPuffs = 30;

    // Ellipsoid dimension
    private const float EllipsoidSizeX = 0.3f;
    /// <summary>
    /// Y is the smallest semi-axis, so clouds come out flatter than they are wide or deep.
    /// </summary>
    private const float EllipsoidSizeY = 0.15f;
    private const float EllipsoidSizeZ = 0.25f;

    // Puff dimension
    private const float PuffMinRadius = 0.04f;
    private const float PuffMaxRadius = 0.1f;

    /// <summary>
    /// Puffs are added as children each call, so calling twice doubles the cloud.
    /// </summary>
    public void Initialize(Random rng)
    {
        BuildPuffyCloud(rng);
    }


    /// <summary>
    /// Builds a collection of small, overlapping 'puffs' (semi-transparent spheres)
    /// to give the cloud a fluffy, natural look.
    /// </summary>
    private void BuildPuffyCloud(Random rng)
    {
        // 1) Number of puffs for the cloud
        int puffCount = rng.Next(MinPuffs, MaxPuffs + 1);

        // 2) Loop to create & position each puff
        for (int i = 0; i < puffCount; i++)
        {
            var meshInstance = new MeshInstance3D();

            // a) Random radius for this puff
            float radius = Mathf.Lerp(PuffMinRadius, PuffMaxRadius, (float)rng.NextDouble());

            // b) Create a sphere mesh
            var sphereMesh = new SphereMesh
            {
                Radius = radius,
                RadialSegments = 16,
                Rings = 16
            };
            meshInstance.Mesh = sphereMesh;

            // c) Build a semi-transparent white material
            float alpha = 0.4f + (float)rng.NextDouble() * 0.4f; // random transparency between 40% and 80%
            // Every puff gets its own material because alpha differs per puff; sharing one would
            // give all the same transparency.
            var puffMaterial = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, 1f, 1f, alpha)
            };
            meshInstance.MaterialOverride = puffMaterial;

            // These lines below are vital for giving the illusion of a multipuff cloud
            // d) Random position inside the bounding ellipsoid
            Vector3 puffPos = RandomEllipsoidPoint(rng);

            // e) Add a bit of random offset so puffs aren't perfectly sampling from ellipsoid
            float offset = 0.02f * (float)rng.NextDouble();
            // The same value goes on all three axes, so the shift is always along the (1,1,1)
            // diagonal, up to 0.02 per axis.
            puffPos += new Vector3(offset, offset, offset);

            // f) Position this puff
            Transform3D transform = new Transform3D(Basis.Identity, puffPos);
            // Scale is set after the transform because the transform assignment resets scale to
            // one.
            meshInstance.Transform = transform;
            
            // g) Random non-uniform scale for a bit more variety in puff shapes
            float scaleX = 1.0f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
            // Each factor lies in 0.8 to 1.2, for example 0.75 gives 1.1.
            float scaleY = 1.0f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
            float scaleZ = 1.0f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
            meshInstance.Scale = new Vector3(scaleX, scaleY, scaleZ);

            // h) Add puff as a child
            AddChild(meshInstance);
        }
    }

    /// <summary>
    /// Generates a random point inside an ellipsoid centred at the origin,
    /// with ellipsoid radii equal to EllipsoidSizeX, EllipsoidSizeY, and EllipsoidSizeZ.
    /// </summary>
    private Vector3 RandomEllipsoidPoint(Random rng)
    {
        // 1) Generate random angles
        float theta = (float)(rng.NextDouble() * Math.PI);
        // Theta is drawn uniformly rather than via acos, so points bunch near the Y poles instead
        // of spreading evenly.
        float phi = (float)(rng.NextDouble() * 2.0 * Math.PI);

        // 2) Random radius (cube root spreads points through the volume)
        float r = (float)Math.Pow(rng.NextDouble(), 1.0 / 3.0);

        // Precompute sines and cosines
        float sinTheta = Mathf.Sin(theta);
        float cosTheta = Mathf.Cos(theta);
        float cosPhi = Mathf.Cos(phi);
        float sinPhi = Mathf.Sin(phi);

        // 5) Convert to direction on the unit sphere
        //    Then scale by ellipsoid semi-axes
        float x = r * sinTheta * cosPhi * EllipsoidSizeX;
        // Y uses cosTheta, so the polar axis is Y, matching the flat EllipsoidSizeY.
        float y = r * cosTheta         * EllipsoidSizeY;
        float z = r * sinTheta * sinPhi * EllipsoidSizeZ;

        return new Vector3(x, y, z);
    }
}
