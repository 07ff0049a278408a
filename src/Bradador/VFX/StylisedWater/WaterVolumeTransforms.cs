/*
 * Builds a boolean tile grid from the child transforms and draws the same boxes as debug gizmos.
 * For each child, its local position and local scale are divided by TileSize and rounded, giving a
 * start index and a size in tiles. GenerateTiles marks every tile in that box that falls inside a
 * fixed 100 by 50 by 100 range. When children are added or removed, Unity calls
 * OnTransformChildrenChanged, which triggers the inherited Rebuild. Rotation is ignored, so each
 * child counts as an axis-aligned box.
 */
using UnityEngine;

namespace Bradador.VFX.StylisedWater
{
    [AddComponentMenu("Bradador/Water  Volume (Transforms)")]
    public class WaterVolumeTransforms : WaterVolumeBase
    {
        private void OnDrawGizmos()
        {
            if (!ShowDebug)
            {
                return;
            }

            for (var i = 0; i < transform.childCount; i++)
            {
                var position = transform.GetChild(i).localPosition;
                var scale = transform.GetChild(i).localScale / TileSize;

                var x = Mathf.RoundToInt(position.x / TileSize);
                var y = Mathf.RoundToInt(position.y / TileSize);
                var z = Mathf.RoundToInt(position.z / TileSize);

                var snappedPosition = new Vector3(x, y, z) * TileSize;
                var size = new Vector3(Mathf.RoundToInt(scale.x), Mathf.RoundToInt(scale.y), Mathf.RoundToInt(scale.z)) * TileSize;

                // The centre is the snapped corner plus half the size, moved to world space and
                // then shifted back one tile on each axis.
                Gizmos.DrawWireCube(snappedPosition + size / 2f + transform.position - new Vector3(TileSize, TileSize, TileSize), size);
            }
        }

        private void OnTransformChildrenChanged()
        {
            Rebuild();
        }

        protected override void GenerateTiles(ref bool[,,] _tiles)
        {
            for (var i = 0; i < transform.childCount; i++)
            {
                var position = transform.GetChild(i).localPosition;
                var scale = transform.GetChild(i).localScale / TileSize;

                var startX = Mathf.RoundToInt(position.x / TileSize);
                var startY = Mathf.RoundToInt(position.y / TileSize);
                var startZ = Mathf.RoundToInt(position.z / TileSize);

                // For example, with TileSize 2, position.x 4 and scale.x 6, startX is 2 and the
                // loop marks x = 2, 3 and 4.
                for (var x = startX; x < startX + Mathf.RoundToInt(scale.x); x++)
                {
                    for (var y = startY; y < startY + Mathf.RoundToInt(scale.y); y++)
                    {
                        for (var z = startZ; z < startZ + Mathf.RoundToInt(scale.z); z++)
                        {
                            // Tiles outside the fixed range, including negative indices, are
                            // skipped without notice, so a box that crosses the edge is clipped.
                            if (x >= 0 && x < 100 && y >= 0 && y < 50 && z >= 0 && z < 100)
                            {
                                _tiles[x, y, z] = true;
                            }
                        }
                    }
                }
            }
        }
    }
}
