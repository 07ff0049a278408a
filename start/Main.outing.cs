// The Main scene's places for Cecil's evening outing (story part), far off the island where
// CecilEveningOuting holds them: the grove pond, where Cecil waits and the player fishes, and the
// waterfall up the grove's slope, where they cook dinner. Cecil is placed at the pond and walks up to
// the waterfall; the player walks: a causeway from the island's north-east shore and a ramp up to the
// grove, border rocks along their open edges.
using UnityEngine;

namespace GameStart
{
    public static partial class Scenes
    {
        static partial void BuildOuting()
        {
            Vector3 pond = CecilEveningOuting.Pond, waterfall = CecilEveningOuting.Waterfall;
            // The causeway east from the island's shore (x 60, z 90), then the ramp north up to the pond.
            var causeway = new GameObject("Grove Causeway");
            causeway.transform.position = new Vector3((56f + pond.x + 4f) / 2f, -0.5f, 90f);
            causeway.AddComponent<BoxCollider>().size = new Vector3(pond.x + 4f - 56f, 1f, 8f);
            OutingGround("Grove Ramp", new Vector3(pond.x - 4f, 0f, 94f), new Vector3(8f, pond.y, pond.z - 16f - 94f), (x, z) => z);
            // The grove: level about the pond, rising from the pond to the waterfall, level about it.
            Vector3 rise = waterfall - pond; rise.y = 0f;
            float length = rise.magnitude;
            var groveOrigin = new Vector3(pond.x - 45f, pond.y, pond.z - 17f);
            var groveSize = new Vector3(waterfall.x + 15f - groveOrigin.x, waterfall.y - pond.y, waterfall.z + 15f - groveOrigin.z);
            OutingGround("Grove", groveOrigin, groveSize, (x, z) =>
            {
                Vector3 at = groveOrigin + new Vector3(x * groveSize.x, 0f, z * groveSize.z) - pond;
                return Mathf.Clamp01((Vector3.Dot(at, rise) / length - 12f) / (length - 24f));
            });
            // Border rocks, unclimbable as the island's, line the open edges: the causeway's sides past the
            // sea's rocks (x 130), its end, the ramp's sides and the grove's edges but where the ramp meets it.
            float west = pond.x - 4f, east = pond.x + 4f, south = groveOrigin.z, top = waterfall.y + 20f;
            Vector3 far = groveOrigin + groveSize;
            foreach (var (x0, z0, x1, z1) in new[] { (130f, 85f, east + 1f, 86f), (130f, 94f, west, 95f), (west - 1f, 94f, west, south),
                (east, 85f, east + 1f, south), (groveOrigin.x - 1f, south - 1f, west, south), (east, south - 1f, far.x + 1f, south),
                (groveOrigin.x - 1f, south, groveOrigin.x, far.z), (far.x, south, far.x + 1f, far.z), (groveOrigin.x - 1f, far.z, far.x + 1f, far.z + 1f) })
                BorderRocks(new Vector3((x0 + x1) / 2f, top / 2f, (z0 + z1) / 2f), new Vector3(x1 - x0, top, z1 - z0));
            // The pond west of the dock: water with fish like the island's pond.
            var water = Object.Instantiate(GameObject.Find("Pond"), pond + new Vector3(-25f, 0f, 0f), Quaternion.identity);
            water.name = "Grove Pond";
            water.GetComponent<PondFishSchools>().schoolCenters = new[] { water.transform.position };
        }

        // A patch of grass: a terrain whose height (0 to 1 of its size) is given across it.
        static void OutingGround(string name, Vector3 origin, Vector3 size, System.Func<float, float, float> height)
        {
            var data = new TerrainData { heightmapResolution = 129, size = size };
            data.terrainLayers = new[] { new TerrainLayer { name = "Grass-Default" } };
            var heights = new float[129, 129];
            for (int z = 0; z < 129; z++) for (int x = 0; x < 129; x++) heights[z, x] = height(x / 128f, z / 128f);
            data.SetHeights(0, 0, heights);
            var ground = new GameObject(name);
            ground.transform.position = origin;
            ground.AddComponent<Terrain>().terrainData = data;
            ground.AddComponent<TerrainCollider>().terrainData = data;
        }
    }
}
