using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class PlanetManager : Node3D
{
	 const ulong GLOBAL_SEED = 123456789;
	private Dictionary<Vector3I, List<PlanetData>> _grid = new();
	/// <summary>
	/// Keyed by world position, so planets sharing a position share one node.
	/// </summary>
	private Dictionary<Vector3, Node3D> _activePlanets = new();
	private float _spawnRadius = 10000f;
	private float _despawnRadius = 15000f;
	private float _initRadius = 2000f;
	private float _deinitRadius = 2500f;
	private int _maxInitPlanets = 50;
	private float _gridSpacing = 800f;
	private float _verticalSpacing = 800f;

	public override void _Ready()
	{
	}

	public override void _Process(double delta)
	{
	}

	public void UpdatePlanetsNearPlayer(Vector3 playerPosition)
	{
		// Determine which cell the player is in
		Vector3I playerCell = new Vector3I(
			Mathf.FloorToInt(playerPosition.X / _gridSpacing),
			Mathf.FloorToInt(playerPosition.Y / _verticalSpacing),
			Mathf.FloorToInt(playerPosition.Z / _gridSpacing)
		);

		// Spawn planets within the spawn radius
		var activeCells = new List<Vector3>();
		int initializedCount = _activePlanets.Values.Count(node => node is Planet { IsInitialized: true });

		// Every cell that can hold a planet within the spawn radius is scanned.
		int reach = Mathf.CeilToInt(Global.SpawnRadius / _gridSpacing);
		int verticalReach = Mathf.CeilToInt(Global.SpawnRadius / _verticalSpacing);
		for (int dx = -reach; dx <= reach; dx++)
		{
			for (int dy = -verticalReach; dy <= verticalReach; dy++)
			{
				for (int dz = -reach; dz <= reach; dz++)
				{
					Vector3I cellId = new Vector3I(playerCell.X + dx, playerCell.Y + dy, playerCell.Z + dz);

					// Skip cells not the desired cell
					if (Global.LimitPlanetsToCell && cellId != Global.DesiredGridCell)
					{
						continue;
					}

					if (!_grid.ContainsKey(cellId)) continue;

					foreach (var planet in _grid[cellId])
					{
						float distance = playerPosition.DistanceTo(planet.Position);
						
						// Spawn logic
						if (distance <= Global.SpawnRadius)
						{
							activeCells.Add(planet.Position);
							if (!_activePlanets.ContainsKey(planet.Position))
							{
								var planetNode = SpawnPlanet(planet);
								_activePlanets[planet.Position] = planetNode;
							}
						}

						// Initialization logic
						if (distance <= Global.InitRadius)
						{
							// This lookup cannot miss because the init radius is smaller than the
							// spawn radius, so the planet was added above in this same pass.
							var planetNode = _activePlanets[planet.Position];
							if (planetNode is Planet planetInstance)
							{
								if (!planetInstance.IsInitialized && initializedCount < Global.MaxInitPlanets)
								{
									// Calculate the cell for the planet
									var planetCell = new Vector3I(
										Mathf.FloorToInt(planet.Position.X / _gridSpacing),
										Mathf.FloorToInt(planet.Position.Y / _verticalSpacing),
										Mathf.FloorToInt(planet.Position.Z / _gridSpacing)
									);

									// Pass the planet's seed and its cell to the planet instance
									planetInstance.Initialize(planet.Seed.ToString(), true, planetCell);
									initializedCount++;
								}
							}
						}
					}
				}
			}
		}
	
		// Despawn planets outside the despawn radius
		var planetsToRemove = new List<Vector3>();
		foreach (var kvp in _activePlanets)
		{
			float distance = playerPosition.DistanceTo(kvp.Key);
			if (distance > Global.DeinitRadius && kvp.Value is Planet planetInstance)
				planetInstance.DeInitialize();
			// The despawn radius is larger than the spawn radius, so a planet near the edge is not
			// removed and respawned on every small move.
			if (distance > Global.DespawnRadius)
			{
				planetsToRemove.Add(kvp.Key);
			}
		}

		// Removal happens in a second loop because changing the dictionary while enumerating it
		// throws.
		foreach (var position in planetsToRemove)
		{
			var planetNode = _activePlanets[position];
			planetNode.QueueFree();
			_activePlanets.Remove(position);
		}
	}


	private Node3D SpawnPlanet(PlanetData planetData)
	{
		// Instantiate the planet prefab
		var planetScene = GD.Load<PackedScene>("res://objs/planet.tscn");
		var planetNode = (Node3D)planetScene.Instantiate();

		// Set the planet's position
		planetNode.Position = planetData.Position;

		// Add the planet to the scene
		AddChild(planetNode);
		return planetNode;
	}
	
	public void GeneratePlanetGrid(int rows, int columns, int stacks, float spacing = 800f, float verticalSpacing = 800f, Vector3 startPosition = default)
	{
		// Store spacing values as member variables
		_gridSpacing = spacing;
		_verticalSpacing = verticalSpacing;

		// This clears only the layout data. Planets already spawned stay in the active set until
		// they are despawned.
		_grid.Clear(); // Ensure grid is empty before regeneration.
		var random = new RandomNumberGenerator();
		// A fixed seed and a fixed stack, row, col loop order give every planet the same seed on
		// each regeneration. Reordering the loops changes all the seeds.
		random.Seed = GLOBAL_SEED; // Set a global seed for deterministic randomness.

		for (int stack = 0; stack < stacks; stack++)
		{
			for (int row = 0; row < rows; row++)
			{
				for (int col = 0; col < columns; col++)
				{
					// Calculate the planet's position.
					Vector3 position = startPosition + new Vector3(row * spacing, stack * verticalSpacing, col * spacing);

					// Generate a unique seed for each planet.
					ulong rngValue = random.Randi();
					// Masking the top bit keeps the cast non-negative, so 0xFFFFFFFF becomes
					// 2147483647.
					int seed = (int)(rngValue & 0x7FFFFFFF); // Ensure the seed is positive.

					// Assign a unique name to the planet (optional).
					string name = $"Planet_{row}_{stack}_{col}";

					// Create PlanetData for the new planet.
					var planetData = new PlanetData(position, seed, name);

					// Calculate the grid cell this planet belongs to.
					Vector3I cell = new(
						Mathf.FloorToInt(position.X / spacing),
						Mathf.FloorToInt(position.Y / verticalSpacing),
						Mathf.FloorToInt(position.Z / spacing)
					);

					// Add the planet to the corresponding grid cell.
					if (!_grid.ContainsKey(cell)) _grid[cell] = new List<PlanetData>();
					_grid[cell].Add(planetData);
				}
			}
		}

		GD.Print($"Planet grid generated. Total Cells = {_grid.Count}");
	}


}
