using UnityEngine;

namespace Bradador.VFX.StylisedWater
{
    /// <summary>
    /// A water volume made of grid tiles (up to 100 by 50 by 100 cells of TileSize): a subclass
    /// marks the filled cells, and the volume's surface mesh is built from the top face of every
    /// filled cell with no water above it.
    /// </summary>
    [RequireComponent(typeof(MeshFilter))]
    public abstract class WaterVolumeBase : MonoBehaviour
    {
        public float TileSize = 1f;
        public bool ShowDebug;

        protected abstract void GenerateTiles(ref bool[,,] _tiles);

        private void OnEnable()
        {
            Rebuild();
        }

        public void Rebuild()
        {
            var tiles = new bool[100, 50, 100];
            GenerateTiles(ref tiles);

            var mesh = new Mesh { name = "Water Volume" };
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var x = 0; x < 100; x++)
            for (var y = 0; y < 50; y++)
            for (var z = 0; z < 100; z++)
            {
                if (!tiles[x, y, z] || (y + 1 < 50 && tiles[x, y + 1, z])) continue;
                // Cells are offset back one tile on each axis, as the debug boxes draw them.
                var corner = new Vector3(x - 1, y, z - 1) * TileSize;
                var start = vertices.Count;
                vertices.Add(corner);
                vertices.Add(corner + new Vector3(0f, 0f, TileSize));
                vertices.Add(corner + new Vector3(TileSize, 0f, TileSize));
                vertices.Add(corner + new Vector3(TileSize, 0f, 0f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}
