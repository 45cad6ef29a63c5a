using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPO1v1;

// Lays a collider-only ground and rim walls around the generated level, and patches the spots inside the rooms' own tiles
// where nothing holds a player up.
internal static class ArenaGround
{
	private const float Margin = 30f;
	private const float WallHeight = 12f;
	private const float GroundTop = -0.05f; // just under module floors (y = 0)

	private static LevelGenerator? _builtFor;

	private const string RootName = "PvP Arena Ground";

	private const float GroundThickness = 0.1f;
	private const float VoidStep = 0.5f;
	private const float FloorLevel = 1.5f;

	/// <summary>True for a collider that belongs to the arena ground.</summary>
	internal static bool IsArenaGround( Collider collider )
	{
		// IsArenaGround works only while every part stays a direct child of the root with this
		// exact name.
		return collider.transform.parent != null && collider.transform.parent.name == RootName;
	}

	internal static void EnsureBuilt( LevelGenerator generator )
	{
		// Only one arena is built per generator; a new generator builds again, and an empty level
		// still counts as built.
		if ( _builtFor == generator )
			return;

		_builtFor = generator;

		var modules = Object.FindObjectsOfType<Module>();
		if ( modules.Length == 0 )
			return;

		var half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
		var minX = modules.Min( m => m.transform.position.x ) - half - Margin;
		var maxX = modules.Max( m => m.transform.position.x ) + half + Margin;
		var minZ = modules.Min( m => m.transform.position.z ) - half - Margin;
		var maxZ = modules.Max( m => m.transform.position.z ) + half + Margin;
		var center = new Vector3( ( minX + maxX ) / 2f, 0f, ( minZ + maxZ ) / 2f );
		var size = new Vector3( maxX - minX, 0f, maxZ - minZ );

		var root = new GameObject( RootName );
		root.transform.SetParent( generator.LevelParent.transform, true );

		// one floor tile per module cell, except where a room module (not the start room) already sits
		var cell = half * 2;
		// Module z positions sit half a cell off the grid, so half is subtracted before rounding
		// and added back when placing tiles; both must change together.
		var occupied = modules
			.Where( m => !ShopExterior.IsStartRoom( m ) )
			.Select( m => (
				Mathf.RoundToInt( m.transform.position.x / cell ),
				Mathf.RoundToInt( ( m.transform.position.z - half ) / cell ) ) )
			.ToHashSet();
		var floorCount = 0;
		for ( var i = Mathf.FloorToInt( minX / cell ); i <= Mathf.CeilToInt( maxX / cell ); i++ )
		{
			for ( var j = Mathf.FloorToInt( ( minZ - half ) / cell ); j <= Mathf.CeilToInt( ( maxZ - half ) / cell ); j++ )
			{
				if ( occupied.Contains( ( i, j ) ) )
					continue;

				var position = new Vector3( i * cell, GroundTop - GroundThickness / 2f, j * cell + half );
				AddCollider( root, "Ground", position, new Vector3( cell, GroundThickness, cell ) );
				floorCount++;
			}
		}

		// patch the void spots inside the room modules themselves
		var voidPatches = FillVoids( root, modules.Where( m => !ShopExterior.IsStartRoom( m ) ).Select( m => m.transform.position ) );

		var walls = new[]
		{
			( name: "Wall North", position: new Vector3( center.x, 5.95f, maxZ ), scale: new Vector3( size.x, WallHeight, 1f ) ),
			( name: "Wall South", position: new Vector3( center.x, 5.95f, minZ ), scale: new Vector3( size.x, WallHeight, 1f ) ),
			( name: "Wall East", position: new Vector3( maxX, 5.95f, center.z ), scale: new Vector3( 1f, WallHeight, size.z ) ),
			( name: "Wall West", position: new Vector3( minX, 5.95f, center.z ), scale: new Vector3( 1f, WallHeight, size.z ) )
		};
		foreach ( var wall in walls )
			AddCollider( root, wall.name, wall.position, wall.scale );

		REPO1v1.Logger.LogInfo( $"Arena ground: {size.x:0}m x {size.z:0}m around the shop, {floorCount} floor tiles, {voidPatches} patches inside room tiles" );
	}

	// scans each room's footprint in 0.5m wide strips along z and covers every run of void points with one patch
	private static int FillVoids( GameObject root, IEnumerable<Vector3> roomCenters )
	{
		// Raycasts read collider positions from the physics scene, so moved transforms must be
		// pushed to it first or rays would miss or hit stale module geometry.
		Physics.SyncTransforms();

		var half = LevelGenerator.ModuleWidth * LevelGenerator.TileSize / 2f;
		var count = 0;

		foreach ( var center in roomCenters )
		{
			for ( var offsetX = -half + VoidStep / 2f; offsetX < half; offsetX += VoidStep )
			{
				float? start = null;
				// The loop runs one step past the footprint with open forced false there, so a
				// void run reaching the room edge is still closed and patched.
				for ( var offsetZ = -half + VoidStep / 2f; offsetZ < half + VoidStep; offsetZ += VoidStep )
				{
					var open = offsetZ < half && IsVoid( new Vector3( center.x + offsetX, 0f, center.z + offsetZ ) );
					if ( open && start == null )
					{
						start = offsetZ;
					}
					else if ( !open && start != null )
					{
						// Samples sit at strip centres, so each run is widened by half a step at
						// both ends; void from 0.25 to 1.25 gives a 1.5m patch from 0 to 1.5.
						var from = start.Value - VoidStep / 2f;
						var to = offsetZ - VoidStep / 2f;
						AddCollider( root, "Ground Patch", new Vector3( center.x + offsetX, GroundTop - GroundThickness / 2f, center.z + ( from + to ) / 2f ), new Vector3( VoidStep, GroundThickness, to - from ) );
						count++;
						start = null;
					}
				}
			}
		}

		return count;
	}

	// true when a downward ray finds nothing below floor level except players and physics props
	private static bool IsVoid( Vector3 point )
	{
		// The ray starts Margin above the point and reaches 80m below ground, so any floor within
		// that band counts; hits at or above FloorLevel are walls or furniture and are ignored.
		var hits = Physics.RaycastAll( point + Vector3.up * Margin, Vector3.down, Margin + 80f, Physics.AllLayers, QueryTriggerInteraction.Ignore );
		foreach ( var hit in hits )
		{
			if ( hit.point.y >= FloorLevel )
				continue;
			if ( hit.collider.GetComponentInParent<PlayerAvatar>() == null && hit.collider.GetComponentInParent<PhysGrabObject>() == null )
				return false;
		}

		return true;
	}

	private static void AddCollider( GameObject root, string name, Vector3 center, Vector3 size )
	{
		// Layer 0 keeps the colliders in the default layer so ordinary ray and movement queries
		// hit them.
		var part = new GameObject( name ) { layer = 0 };
		part.transform.SetParent( root.transform, false );
		part.transform.position = center;
		part.AddComponent<BoxCollider>().size = size;
	}
}
