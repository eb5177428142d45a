using Godot;
using System;

public partial class TreeLowPoly : Node3D
{
    // Exposed parameter: seed as a string.
    private string seed;

    // --- Tree Dimensions ---
    private const float TrunkHeight = 5.0f;            // Height of the trunk in meters.
    private const float TrunkBottomRadius = 0.5f;      // Larger base diameter (1m diameter).
    private const float TrunkTopRadius = 0.2f;         // Smaller top diameter (0.4m diameter).
    /// <summary>
    /// Not read; CreateTrunk sets 6 directly.
    /// </summary>
    private const int TrunkRadialSegments = 6;         // Low-poly: 6 segments instead of 12

    private const int BranchCount = 4;           // Number of branches.
    private const float BranchMinHeight = 0.5f;        // Minimum branch spawn height as fraction of trunk height.
    private const float BranchMaxHeight = 0.9f;        // Maximum branch spawn height.
    private const float BranchLength = 2.0f;           // branch length in meters.
    private const float BranchBottomRadius = 0.15f;    // diameter 0.3m at branch base.
    private const float BranchTopRadius = 0.05f;       // diameter 0.1m at branch tip.
    private const int BranchRadialSegments = 4;        // Fewer segments for low-poly look

    /// <summary>
    /// LeafRadius, LeafRadialSegments, LeafRings and LeafMinFrac are not read either;
    /// CreateLeafCluster uses its own literals.
    /// </summary>
    private const int LeavesPerBranch = 3;       // Fewer leaves
    private const float LeafRadius = 0.5f;
    private const int LeafRadialSegments = 4;          // Low-poly leaves (box-like)
    private const int LeafRings = 4;
    private const float LeafMinFrac = 0.8f;
    private const float LeafClusterRadius = 0.3f;

    // Initialization method: store the seed and generate the tree.
    public void Initialize(string seed)
    {
        this.seed = seed;
        // Unlike TreeGenerator, this class creates no collision box.
        GenerateTree();
    }

    // Main generation method.
    private void GenerateTree()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate tree: Seed is not set.");
            return;
        }

        // Create a deterministic random number generator from the hashed seed.
        var hash = 17;
        // This is the same hash as TreeGenerator, but the draw sequence differs, so the same seed
        // gives a different shape.
        foreach (var c in seed) hash = unchecked(hash * 31 + c);
        var random = new Random(hash);

        // Create trunk.
        CreateTrunk();

        // Create branches with random tilt axis.
        for (var i = 0; i < BranchCount; i++)
        {
            CreateBranchWithRandomTiltAxis(random);
        }
    }

    // Create trunk with low-poly settings
    private void CreateTrunk()
    {
        var trunkInstance = new MeshInstance3D();
        var trunkMesh = new CylinderMesh();
        trunkMesh.TopRadius = TrunkTopRadius;
        trunkMesh.BottomRadius = TrunkBottomRadius;
        trunkMesh.Height = TrunkHeight;
        trunkMesh.RadialSegments = 6;  // Hexagonal trunk

        trunkInstance.Mesh = trunkMesh;
        var trunkMaterial = new StandardMaterial3D { AlbedoColor = new Color("#6b4c2a") };
        trunkInstance.MaterialOverride = trunkMaterial;
        // Setting the local Position is equivalent to the global one only while this node has no
        // transform of its own.
        trunkInstance.Position = new Vector3(0, TrunkHeight / 2, 0);
        AddChild(trunkInstance);
    }

    // Create branch with low polygon settings
    private void CreateBranchWithRandomTiltAxis(Random rng)
    {
        var branchInstance = new MeshInstance3D();

        // Create branch with low polygon shape
        var branchMesh = new CylinderMesh();
        branchMesh.TopRadius = BranchTopRadius;
        branchMesh.BottomRadius = BranchBottomRadius;
        branchMesh.Height = BranchLength;
        branchMesh.RadialSegments = 4;  // Square-ish branches

        branchInstance.Mesh = branchMesh;
        var branchMaterial = new StandardMaterial3D { AlbedoColor = new Color("#6b4c2a") };
        branchInstance.MaterialOverride = branchMaterial;

        // Randomly choose branch height.
        var heightInterpolation = (float)rng.NextDouble() * (BranchMaxHeight - BranchMinHeight) + BranchMinHeight;
        var spawnHeight = heightInterpolation * TrunkHeight;

        // Random yaw around trunk.
        var yaw = (float)(rng.NextDouble() * 2 * Mathf.Pi);

        // Random tilt axis for each branch.
        var tiltAxis = (float)(rng.NextDouble() * 2 * Mathf.Pi);
        var tiltAxisVector = new Vector3(Mathf.Cos(tiltAxis), 0, Mathf.Sin(tiltAxis));

        // Random tilt magnitude between -30 and 30 degrees.
        float maxTilt = 30;
        var tiltDeg = ((float)rng.NextDouble() * 2 - 1) * maxTilt;
        var tiltRad = Mathf.DegToRad(tiltDeg);

        // Compute rotation basis.
        var basis = Basis.Identity;
        basis = basis.Rotated(Vector3.Up, yaw);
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

    // Create low-poly leaf clusters
    private void CreateLeafCluster(Random rng, Transform3D branchTransform)
    {
        // Every leaf sits 2m along the branch from its midpoint, which is 1m past the tip.
        var leavesHeigth = 2.0f;  // Height of the leaf cluster along the branch
        for (var i = 0; i < LeavesPerBranch; i++)
        {
            var leafInstance = new MeshInstance3D();
            var leafMesh = new SphereMesh();
            leafMesh.Radius = 1.0f;

            // Low-poly settings for leaves
            leafMesh.RadialSegments = 4;   // Fewer segments (box-like appearance)
            leafMesh.Rings = 4;            // Fewer rings

            leafInstance.Mesh = leafMesh;
            var leafMaterial = new StandardMaterial3D { AlbedoColor = new Color("#3b8f3b") };
            leafInstance.MaterialOverride = leafMaterial;

            var leafHeight = leavesHeigth;

            // Random horizontal offset within a limited radius.
            var angle = (float)rng.NextDouble() * (float)Mathf.Tau;
            // The maximum offset is 0.3 / 20 = 0.015m, so the three leaves nearly overlap.
            var radius = (float)rng.NextDouble() * (LeafClusterRadius / 20); // Reduced offset.

            // Calculate cluster offsets.
            var xOffset = radius * Mathf.Cos(angle);
            var zOffset = radius * Mathf.Sin(angle);

            // Create initial local offset.
            var localOffset = new Vector3(xOffset, leafHeight, zOffset);

            // Transform the offset by the branch transform to maintain proper orientation.
            var globalOffset = branchTransform.Origin + branchTransform.Basis * localOffset;

            // Apply a random rotation for variety.
            var randomRotY = (float)(rng.NextDouble() * (float)Mathf.Tau);
            // The rotation ignores the branch basis, so leaf orientation does not depend on branch
            // tilt.
            var randomRotZ = (float)(rng.NextDouble() * (float)Mathf.Tau);
            var rotY = Basis.Identity.Rotated(Vector3.Up, randomRotY);
            var randomRotation = rotY.Rotated(Vector3.Forward, randomRotZ);

            // Set final leaf transform.
            leafInstance.GlobalTransform = new Transform3D(randomRotation, globalOffset);
            AddChild(leafInstance);
        }
    }
}
