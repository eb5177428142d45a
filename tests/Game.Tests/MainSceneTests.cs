/*
 * Launches the main scene and checks that it has a CubeSyncServer and that the PlanetManager grid
 * holds 30 × 30 × 30 = 27,000 planet entries across all cells.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

namespace Game.Tests;

public class MainSceneTests
{
	[Fact]
	public void MainSceneStartsWithCubeServerPlanetManagerAndFullGrid()
	{
		var tree = TestSupport.Launch();
		var main = tree.Root.GetNode<Example>("Main");
		Assert.NotNull(main.GetNodeOrNull<CubeSyncServer>("CubeSyncServer"));
		var planets = main.GetNode<PlanetManager>("PlanetManager");
		var grid = TestSupport.Field<Dictionary<Vector3I, List<PlanetData>>>(planets, "_grid");
		Assert.Equal(30 * 30 * 30, grid.Values.Sum(cell => cell.Count));
		tree.Quit();
	}
}
