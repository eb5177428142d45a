using Godot;
using System;

public partial class TreeGenerator : Node3D
{
    // Exposed parameter: seed as a string.
    private string seed;

    // --- Tree Dimensions ---
    private const float TrunkHeight = 5.0f;            // Height of the trunk in meters.
    /// <summary>
    /// Radii are half the diameters in the comments; the trunk tapers from 0.5 at the base to 0.2
    /// at the top.
    /// </summary>
    private const float TrunkBottomRadius = 0.5f;      // Larger base diameter (1m diameter).
    private const float TrunkTopRadius = 0.2f;         // Smaller top diameter (0.4m diameter).

    private const int BranchCount = 8;                 // Number of branches.
    /// <summary>
    /// Fractions of TrunkHeight, so branches spawn between 2m and 4.5m above the node origin.
    /// </summary>
    private const float BranchMinHeight = 0.4f;        // Minimum branch spawn height as fraction of trunk height.
    private const float BranchMaxHeight = 0.9f;        // Maximum branch spawn height.
    private const float BranchLength = 2.0f;           // branch length in meters.
    private const float BranchBottomRadius = 0.15f;    // diameter 0.3m at branch base.
    private const float BranchTopRadius = 0.05f;       // diameter 0.1m at branch tip.

    private const int LeavesPerBranch = 6;       // More leaves per branch for fuller appearance
    private const float LeafRadius = 0.3f;
    /// <summary>
    /// Leaves sit between 80% and 100% of BranchLength along the branch, which is 1.6m to 2.0m from
    /// its base.
    /// </summary>
    private const float LeafMinFrac = 0.8f;
    private const float LeafClusterRadius = 0.3f;

    // Initialization method: store the seed and generate the tree.
    public void Initialize(string seed)
    {
        this.seed = seed;
        GD.Print("Tree initialized with seed: " + seed);
        // Generation runs on every call, so calling Initialize twice adds a second set of children
        // on top of the first.
        GenerateTree();
    }

    // Main generation method.
    private void GenerateTree()
    {
        // With a null or empty seed nothing is built, not even the collision box.
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate tree: Seed is not set.");
            return;
        }

        // Create a deterministic random number generator from the hashed seed.
        var hash = 17;
        // The same seed string always yields the same hash and the same tree within a given .NET
        // runtime. unchecked lets the multiply wrap instead of throwing when overflow checking is
        // enabled.
        foreach (var c in seed) hash = unchecked(hash * 31 + c);
        var random = new Random(hash);

        // Create trunk.
        CreateTrunk();

        // Create branches with random tilt axis.
        for (var i = 0; i < BranchCount; i++)
        {
            // All branches and their leaves draw from one generator in order, so adding or
            // reordering any draw changes every later tree part.
            CreateBranchWithRandomTiltAxis(random);
        }

        // Create collision box
        CreateCollisionBox();
    }

    // Create trunk
    private void CreateTrunk()
    {
        var trunkInstance = new MeshInstance3D();
        var trunkMesh = new CylinderMesh
        {
            TopRadius = TrunkTopRadius,
            BottomRadius = TrunkBottomRadius,
            Height = TrunkHeight,
            RadialSegments = 12  // Higher segments for smoother appearance
        };
        trunkInstance.Mesh = trunkMesh;
        var trunkMaterial = new StandardMaterial3D { AlbedoColor = new Color("#6b4c2a") };
        trunkInstance.MaterialOverride = trunkMaterial;
        var trunkTransform = trunkInstance.Transform;
        // The cylinder mesh is centred on its origin, so lifting it by half its height puts the
        // base at y = 0.
        trunkTransform.Origin = new Vector3(0, TrunkHeight / 2, 0);
        trunkInstance.GlobalTransform = trunkTransform;
        AddChild(trunkInstance);
    }

    // Create branch with random tilt axis
    private void CreateBranchWithRandomTiltAxis(Random rng)
    {
        var branchInstance = new MeshInstance3D();

        // Create branch with tapered shape
        var branchMesh = new CylinderMesh
        {
            TopRadius = BranchTopRadius,
            BottomRadius = BranchBottomRadius,
            Height = BranchLength,
            RadialSegments = 10  // More segments for smoother branches
        };
        branchInstance.Mesh = branchMesh;
        var branchMaterial = new StandardMaterial3D { AlbedoColor = new Color("#6b4c2a") };
        branchInstance.MaterialOverride = branchMaterial;

        // Randomly choose branch height.
        var heightInterpolation = (float)rng.NextDouble() * (BranchMaxHeight - BranchMinHeight) + BranchMinHeight;
        // For example, a draw of 0.5 gives 0.4 + 0.5 * 0.5 = 0.65, and 0.65 * 5 = 3.25m.
        var spawnHeight = heightInterpolation * TrunkHeight;

        // Random yaw around trunk.
        var yaw = (float)(rng.NextDouble() * 2 * Mathf.Pi);

        // Random tilt axis for each branch.
        var tiltAxis = (float)(rng.NextDouble() * 2 * Mathf.Pi);
        var tiltAxisVector = new Vector3(Mathf.Cos(tiltAxis), 0, Mathf.Sin(tiltAxis));

        // Random tilt magnitude between -30 and 30 degrees.
        float maxTilt = 30;
        // Maps the draw [0,1) onto [-30,30) degrees; for example, 0.75 gives 15 degrees.
        var tiltDeg = ((float)rng.NextDouble() * 2 - 1) * maxTilt;
        var tiltRad = Mathf.DegToRad(tiltDeg);

        // Compute rotation basis.
        var basis = Basis.Identity;
        basis = basis.Rotated(Vector3.Up, yaw);
        // The tilt axis is horizontal, so the tilt leans the branch off vertical by at most 30
        // degrees.
        var tiltedBasis = basis.Rotated(tiltAxisVector, tiltRad);

        // Compute global transform.
        var globalTransform = new Transform3D(tiltedBasis, new Vector3(0, spawnHeight, 0));

        // Offset branch so one end is at trunk and other extends outward.
        globalTransform.Origin += tiltedBasis.Y * (BranchLength / 2);

        branchInstance.GlobalTransform = globalTransform;
        AddChild(branchInstance);

        // Add foliage at the end of the branch.
        CreateLeafCluster(rng, globalTransform);
    }

    // Create leaf clusters around a given location
    private void CreateLeafCluster(Random rng, Transform3D branchTransform)
    {
        // Create more leaves per cluster for fuller tree crown
        for (var i = 0; i < LeavesPerBranch; i++)
        {
            var leafInstance = new MeshInstance3D();
            var leafMesh = new SphereMesh
            {
                Radius = LeafRadius,
                RadialSegments = 8,
                Rings = 8
            };
            leafInstance.Mesh = leafMesh;
            var leafMaterial = new StandardMaterial3D { AlbedoColor = new Color("#3b8f3b") };
            leafInstance.MaterialOverride = leafMaterial;

            // Randomly choose a height for the leaf cluster
            var leafHeightInterpol = (float)rng.NextDouble() * (1.0f - LeafMinFrac) + LeafMinFrac;
            // The branch origin is its midpoint, so 1.6 to 2.0m from the base is 0.6 to 1.0m from it.
            var leafHeight = leafHeightInterpol * BranchLength - BranchLength / 2;

            // Random horizontal offset within spread radius
            var angle = (float)rng.NextDouble() * (float)Mathf.Tau;
            // The radius is uniform, not area-weighted, so leaves cluster toward the branch axis.
            var radius = (float)rng.NextDouble() * LeafClusterRadius;

            // Calculate horizontal position offset
            var xOffset = radius * Mathf.Cos(angle);
            var zOffset = radius * Mathf.Sin(angle);

            // Create initial local offset
            var localOffset = new Vector3(xOffset, leafHeight, zOffset);

            // Transform the offset by the branch transform to maintain proper orientation
            var globalOffset = branchTransform.Origin + branchTransform.Basis * localOffset;

            // Apply a random rotation to the cluster itself for more variety
            var randomRotY = (float)(rng.NextDouble() * (float)Mathf.Tau);
            var randomRotZ = (float)(rng.NextDouble() * (float)Mathf.Tau);

            var rotY = Basis.Identity.Rotated(Vector3.Up, randomRotY);
            var randomRotation = rotY.Rotated(Vector3.Forward, randomRotZ);

            // Set final leaf transform
            leafInstance.GlobalTransform = new Transform3D(randomRotation, globalOffset);
            AddChild(leafInstance);
        }
    }

    private void CreateCollisionBox()
    {
        var collisionShape3D = new CollisionShape3D();
        var boxShape = new BoxShape3D();
        // The 7m box is lifted by half its height like the trunk, so it covers y = 0 to 7, and it
        // sits in a static body, as a shape gives collision only under a physics body.
        boxShape.Size = new Vector3(1.25f, 7f, 1.25f);
        collisionShape3D.Shape = boxShape;
        collisionShape3D.Position = new Vector3(0, boxShape.Size.Y / 2, 0);
        var collisionBody = new StaticBody3D();
        collisionBody.AddChild(collisionShape3D);
        AddChild(collisionBody);
    }
}
