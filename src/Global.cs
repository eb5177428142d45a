using Godot;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Linq;



public partial class Global : Node
{
    //PLANET GENERATION SETTINGS
    public static float SpawnRadius { get; set; } = 10000f;   // Radius within which outside planets are spawned 
    public static float DespawnRadius { get; set; } = 15000f; // Radius beyond which outside planets are despawned
    public static float InitRadius { get; set; } = 2000f;    // Radius for local planet interaction
    public static float DeinitRadius { get; set; } = 2500f;  // Radius for removing local planets
    public static int MaxInitPlanets { get; set; } = 50;      // Maximum number of planets allowed in local space
    public static float GridSpacing { get; set; } = 800f;    // Distance between planets
    public static float VerticalSpacing { get; set; } = 800f;    // Distance between layers
    /// <summary>
    /// When true, other code is meant to restrict planets to DesiredGridCell; nothing here reads
    /// either value.
    /// </summary>
    public static bool LimitPlanetsToCell { get; set; } = false;
    public static Vector3I DesiredGridCell { get; set; } = new Vector3I(0,0,0);
    /// <summary>
    /// Keyed by grid cell; each cell holds its planets in insertion order. A plain Dictionary, so
    /// callers must not touch it from several threads at once.
    /// </summary>
    public static Dictionary<Vector3I, List<PlanetData>> PlanetsGrid = new Dictionary<Vector3I, List<PlanetData>>();
    public static bool MonitorMode {get; set;} = false;
    public static int TCPServerPort { get; set; }  = 14000;
    public static int UDPServerPort { get; set; }  = 15000;
     public static int TCPActionServerPort { get; set; }  = 16000;
    public static string SharedPassword { get; set; } = System.Environment.GetEnvironmentVariable("AGENT_PASSWORD") ?? "my_secure_password"; // Agents' first message on the TCPWorkers port

    public override void _Ready()
    {
        GD.Print("✅ Global Script Initialized.");
    }

   // Add a planet to the grid
    public static void AddPlanet(Vector3I gridPos, PlanetData planet)
    {
        // The first planet in a cell creates its list, so a cell with no planets has no entry
        // rather than an empty list.
        if (!PlanetsGrid.ContainsKey(gridPos))
        {
            PlanetsGrid[gridPos] = new List<PlanetData>();
        }

        // Duplicates are not checked; adding the same planet twice stores it twice in the cell.
        PlanetsGrid[gridPos].Add(planet);
        GD.Print($"🌍 Planet '{planet.Name}' added to grid {gridPos}");
    }

    // Get a planet from the grid using grid position & position
    public static PlanetData GetPlanet(Vector3I gridPos, Vector3 planetPosition)
    {
        // Returns null both when the cell is missing and when no planet in it matches.
        if (PlanetsGrid.ContainsKey(gridPos))
        {
            foreach (var planet in PlanetsGrid[gridPos])
            {
                // Exact vector equality, so a position that differs by rounding will not match.
                if (planet.Position == planetPosition) // Compare position
                {
                    return planet;
                }
            }
        }

        return null; // No planet found
    }


    // Clear all stored planets
    public static void ClearPlanets()
    {
        // Removes every cell, not just the planets, so later lookups find no keys.
        PlanetsGrid.Clear();
        GD.Print("🗑️ All planet data cleared.");
    }

    /// <summary>
    /// Returns "{}" when the grid is empty.
    /// </summary>
    public static string GetPlanetsAsJson()
    {
        // Convert PlanetsGrid dictionary to a serializable format
        var serializableDict = new Dictionary<string, List<PlanetData>>();

        foreach (var entry in PlanetsGrid)
        {
            // Vector3I has no JSON key form, so each cell key is written as its ToString text.
            serializableDict[entry.Key.ToString()] = entry.Value;
        }

        // Use a custom serializer to handle Vector3I and Vector3
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            IncludeFields = true
        };

        // Planet positions are Vector3, which System.Text.Json cannot write on its own.
        options.Converters.Add(new Vector3JsonConverter());
        

        // Serialize the dictionary to JSON
        string jsonOutput =  JsonSerializer.Serialize(serializableDict, options);
        return jsonOutput;

    }


}

// PLANET SETTINGS
public static class GlobalPlanetSettings
{
    /// <summary>
    /// These repeat Global's values as a separate copy; changing one class does not change the
    /// other.
    /// </summary>
    public static float SpawnRadius { get; set; } = 10000f;   // Radius within which outside planets are spawned 
    public static float DespawnRadius { get; set; } = 15000f; // Radius beyond which outside planets are despawned
    public static float InitRadius { get; set; } = 2000f;    // Radius for local planet interaction
    public static float DeinitRadius { get; set; } = 2500f;  // Radius for removing local planets
    public static int MaxInitPlanets { get; set; } = 50;      // Maximum number of planets allowed in local space
    public static float GridSpacing { get; set; } = 800f;    // Distance between planets
    public static float VerticalSpacing { get; set; } = 800f;    // Distance between layers
}
