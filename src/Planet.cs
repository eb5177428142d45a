using Godot;

using System;
using System.Collections.Generic;

public partial class Planet : Node3D
{
    public bool IsInitialized { get; private set; } = false;
    private string seed;
    private bool isActive;
    private PackedScene treeScene = GD.Load<PackedScene>("res://objs/TreeGenerator.tscn"); // Tree scene loaded from res://objs/

    // List to store cloud data
    private List<CloudData> _clouds = new List<CloudData>();



    // Constants to control how many resources/trees/glow-spheres we create:
    private const int ResourceCount = 20;    // (If you want to *reduce* resources, lower this number)
    private const int TreeCount = 10;    // (If you want to *reduce* trees, lower this number)
    private const int GlowSphereCount = 50;

    // References
    private MeshInstance3D planetMeshInstance;  // The MeshInstance3D of the planet
    private int biomeType;

    // Data
    public PlanetData planetData;
    private Vector3I gridPosition;
    private float GlowSphereSize = 1.2f; // Example default value
    private float MinDistance = 10f;
    private float MaxDistance = 50f;


    // ---------------------------------------------------
    // Initialization
    // ---------------------------------------------------
    public void Initialize(string seed, bool isActive, Vector3I gridPosition)
    {
        // Repeat calls are ignored so children and Global entries are not duplicated; call
        // DeInitialize first to rebuild.
        if (IsInitialized)
            return;

        this.seed = seed;
        this.isActive = isActive;

        // Find planetMeshInstance
        planetMeshInstance = GetNode<MeshInstance3D>("MeshInstance3D");

        // Create PlanetData
        planetData = new PlanetData(Position, StableHash(seed), gridPosition.ToString());

        // Generate trees
        GenerateTrees();

        // Generate “glowing spheres”
        GenerateResourcesLowPoly();    

        IsInitialized = true;
        // GetBiomeColor also sets biomeType, so it must run before BiomeType is copied into
        // planetData.
        Color btnColor = GetBiomeColor(seed);

        planetData.BiomeType = biomeType;

        if (planetMeshInstance != null)
        {
            StandardMaterial3D newMaterial = new StandardMaterial3D();
            newMaterial.AlbedoColor = btnColor;
       

            planetMeshInstance.MaterialOverride = newMaterial;
        }
        else
        {
            GD.PrintErr("Planet mesh not found!");
        }

        
		// Finally, store this planet in Global so it becomes part of the simulation:
		Global.AddPlanet(gridPosition, planetData);  
    }

    public void DeInitialize()
    {
        if (!IsInitialized)
            return;

        GD.Print("Planet: DeInitialize. Removing resources/trees/clouds...");

        // We remove any child nodes. 
        // But skip the planetMesh node if you want to keep the main planet mesh
        var childrenToRemove = new System.Collections.Generic.List<Node>();

        foreach (Node child in GetChildren())
        {
            // If you want to keep the main planet mesh child:
            if (child.Name == "MeshInstance3D")
                continue;

            // Otherwise, remove everything we generated
            childrenToRemove.Add(child);
        }

        foreach (Node childNode in childrenToRemove)
        {
            // QueueFree removes nodes at frame end, so they still exist until then. planetData
            // lists are left untouched here.
            childNode.QueueFree();
        }

        // The Global entry goes too, so a later Initialize stores this planet once.
        foreach (var cell in new List<Vector3I>(Global.PlanetsGrid.Keys))
            if (Global.PlanetsGrid[cell].Remove(planetData) && Global.PlanetsGrid[cell].Count == 0)
                Global.PlanetsGrid.Remove(cell);

        IsInitialized = false;
    }
        public static int StableHash(string text)
    {
        // Example using a simple “djb2” hash:
        int hash = 5381;
        foreach (char c in text)
        {
            // djb2 step, hash * 33 + c, in unchecked int arithmetic: long seeds wrap around and
            // may go negative, which System.Random accepts. Example: "a" gives 5381 * 33 + 97 =
            // 177670.
            hash = ((hash << 5) + hash) + c;
        }

        return hash;
    }

    // ---------------------------------------------------
    // Resource Spawns as Semi-transparent Spheres
    // ---------------------------------------------------
    public void GenerateResourcesLowPoly()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate resources: Seed is not set.");
            return;
        }

        float sphereRad = 0.5f;
        // Seed for Resources
        int resourceSeed = StableHash(seed + "_trans_spheres");
        // System.Random with a fixed seed repeats its sequence within the same runtime, so a seed
        // rebuilds the same layout there.
        Random random = new Random(resourceSeed);

        for (int i = 0; i < ResourceCount; i++)
        {
            // theta and phi are drawn uniformly, so points bunch toward the poles rather than
            // spreading evenly over the sphere.
            float theta = (float)(random.NextDouble() * Math.PI);        // 0..π
            float phi   = (float)(random.NextDouble() * 2.0 * Math.PI);    // 0..2π

            float radius = sphereRad;  
            float x = radius * Mathf.Sin(theta) * Mathf.Cos(phi);
            float y = radius * Mathf.Cos(theta);
            float z = radius * Mathf.Sin(theta) * Mathf.Sin(phi);

            Vector3 localOffset  = new Vector3(x, y, z);
            // gridPosition is never assigned in this class (the Initialize parameter is not
            // stored), so this is the default zero vector unless set elsewhere; spheres and
            // recorded resource positions are offset from it, not from the node's Position.
            Vector3 planetCenter = gridPosition; // e.g. actual origin or offset
            Vector3 finalPos     = planetCenter + localOffset;

            // Create a new MeshInstance3D
            MeshInstance3D sphereInst     = new MeshInstance3D();
            SphereMesh     sphereMeshRes  = new SphereMesh
            {
                Radius = GlowSphereSize,
                Height = GlowSphereSize * 2f
            };
            sphereInst.Mesh = sphereMeshRes;

            // Transparent glowing material
            var sphereMaterial = new StandardMaterial3D();
            // White, 50% alpha
            sphereMaterial.AlbedoColor = new Color(1f, 1f, 1f, 0.5f);
            sphereMaterial.Metallic   = 1.0f;
            sphereMaterial.Roughness  = 0.5f;
            sphereMaterial.Clearcoat         = 0.5f;
            sphereMaterial.ClearcoatRoughness= 0.5f;

           // Enable additive blending:
            sphereMaterial.Set("blend_mode", (int)StandardMaterial3D.BlendModeEnum.Add);
            // For Godot 4, typically set “flags_transparent = true”.
            sphereMaterial.Set("flags_transparent",   true);
            sphereInst.MaterialOverride = sphereMaterial;

            // Position
            sphereInst.GlobalTransform = new Transform3D(Basis.Identity, finalPos);
            // Assigning Scale after the transform rescales the basis; the mesh radius of 1.2 ends
            // up as 0.048 here.
            sphereInst.Scale = new Vector3(0.04f, 0.04f, 0.04f);

            // Add as child
            AddChild(sphereInst);

            // Also store in planetData.ResourceLocations
            planetData.AddResource(finalPos);
        }
    }


    private void GenerateTrees()
    {
        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate trees: Seed is not set.");
            return;
        }
        float sphereRad = 0.5f;
        // Seed for trees
        int resourceSeed = StableHash(seed + "_trees");
        Random random = new Random(resourceSeed);

        for (int i = 0; i < TreeCount; i++)
        {
            float theta = (float)(random.NextDouble() * Math.PI);        // 0..π
            float phi   = (float)(random.NextDouble() * 2.0 * Math.PI);    // 0..2π

            float radius = sphereRad;  
            float x = radius * Mathf.Sin(theta) * Mathf.Cos(phi);
            float y = radius * Mathf.Cos(theta);
            float z = radius * Mathf.Sin(theta) * Mathf.Sin(phi);

            Vector3 localOffset  = new Vector3(x, y, z);
            // Same as for resources: gridPosition field is the default unless set elsewhere, so
            // trees cluster around it rather than around Position.
            Vector3 planetCenter = gridPosition; // e.g. actual origin or offset
            Vector3 finalPos     = planetCenter + localOffset;

            // Calculate the rotation to align the tree with the planet's surface
            Vector3 normal = (finalPos - planetCenter).Normalized();
            // Crossing with Right collapses when the normal is parallel to it, so Forward is used
            // as a fallback axis.
            Vector3 tangent = normal.Cross(Vector3.Right).Normalized();
            if (tangent.Length() < 0.001f) tangent = normal.Cross(Vector3.Forward).Normalized();
            Vector3 binormal = tangent.Cross(normal).Normalized();
            // Columns are chosen so the tree's local -Y... up axis points away from the centre: Y
            // maps to -normal, making the tree's local down face outward; keep in sync with how
            // TreeLowPoly is modelled.
            var rotationMatrix = new Basis(binormal, -normal, -tangent);
            var transform = new Transform3D(rotationMatrix, finalPos);

            TreeLowPoly newInstance = (TreeLowPoly)treeScene.Instantiate();
            // Each tree gets its own seed string, so its shape is repeatable per planet and index.
            newInstance.Initialize(seed + "_tree_" + i);
            newInstance.GlobalTransform = transform;
            newInstance.Scale = new Vector3(0.01f, 0.01f, 0.01f);
            AddChild(newInstance);

            // Also store in planetData.TreeLocations
            planetData.AddTree(finalPos);
        }
        
    }

    private void GenerateClouds(string seed)
    {

        if (string.IsNullOrEmpty(seed))
        {
            GD.PrintErr("Cannot generate clouds: Seed is not set.");
            return;
        }

        int cloudSeed = StableHash(seed + "_clouds");
        var random = new Random(cloudSeed);
        // Upper bound is exclusive, so 10 to 49 clouds.
        int cloudCount = random.Next(10,50); // Random number of clouds
        // Clouds sit on a shell of this radius, far outside the 0.5 radius used for trees and
        // resources.
        float raadius = 109.55f; // Define the radius for spawning clouds

        Vector3 currentPosition = this.gridPosition; // Get the planet's current position

        for (int i = 0; i < cloudCount; i++)
        {
            float theta = (float)(random.NextDouble() * Mathf.Pi);        // 0..π
            float phi = (float)(random.NextDouble() * 2.0 * Mathf.Pi);    // 0..2π

            float x = raadius * Mathf.Sin(theta) * Mathf.Cos(phi);
            float y = raadius * Mathf.Cos(theta);
            float z = raadius * Mathf.Sin(theta) * Mathf.Sin(phi);

            Vector3 localOffset  = new Vector3(x, y, z);


            Cloud newCloud = new Cloud(); 
            // The cloud draws from the same Random, so changing how many values Initialize
            // consumes shifts every later cloud's values.
            newCloud.Initialize(random); // Initialize with random properties
        
            // Adjust global transform to include current position of the planet
            Transform3D newTransform = newCloud.GlobalTransform;
            newTransform.Origin = currentPosition + localOffset;
            newCloud.GlobalTransform = newTransform;
            AddChild(newCloud);

            float orbitSpeed = 0.01f + (float)random.NextDouble() * 0.04f; // Random value between 0.01 and 0.05
            float orbitAngle = (float)random.NextDouble() * Mathf.Tau;       // Random value between 0 and 2π

            Vector3 randomAxis = new Vector3((float)(random.NextDouble() * 2.0 - 1.0),
                                             (float)(random.NextDouble() * 2.0 - 1.0),
                                             (float)(random.NextDouble() * 2.0 - 1.0)).Normalized();

            float offsetDistance = 10f + (float)random.NextDouble() * 2f; // Random value between 10 and 12
            // orbitCenter uses the same offset on all three axes, e.g. 11 gives (11, 11, 11).
            Vector3 orbitCenter = new Vector3(offsetDistance, offsetDistance, offsetDistance);

        
            CloudData data = new CloudData(newCloud, localOffset, randomAxis, orbitAngle, orbitSpeed, orbitCenter);
            _clouds.Add(data);


        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
    }

    public override void _Ready()
    {
    }

    

    // ---------------------------------------------------
    // Example: Color-based biome logic
    // ---------------------------------------------------
    private Color GetBiomeColor(string seed)
    {
        int hash = StableHash(seed);
        Random rand = new Random(hash);
        // Same seed as planetData.Seed, so the biome is fixed by the seed; only 0 to 2 occur, so
        // the white fallback is not reached from here.
        biomeType = rand.Next(0,3);

        switch (biomeType)
        {
            case 0: return new Color("#3399ff"); // Grass
            case 1: return new Color("#ff8033"); // Desert
            case 2: return new Color("#4dcc4d"); // Forest
            default: return new Color("#ffffff");// White fallback
        }
    }
}

// ============================================
//               PlanetData
// ============================================
public class PlanetData
{
    public Vector3 Position { get; set; }
    public int Seed { get; set; }
    public string Name { get; set; }
    public List<Vector3> ResourceLocations { get; set; }
    public List<Vector3> TreeLocations { get; set; }
    public int BiomeType { get; set; }

    public PlanetData(Vector3 pos, int seed, string name)
    {
        Position = pos;
        Seed = seed;
        Name = name;
        ResourceLocations = new List<Vector3>();
        TreeLocations = new List<Vector3>();
    }

    public void AddResource(Vector3 resourcePos)
    {
        ResourceLocations.Add(resourcePos);
    }
    public void AddTree(Vector3 treePos)
    {
        TreeLocations.Add(treePos);
    }
}
