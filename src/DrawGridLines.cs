/*
 * Draws every cell of a Unity Grid as a square outline of gizmo lines on the X/Z plane, in both
 * edit and play mode, and does nothing while no grid is assigned.
 */
using UnityEngine;

[ExecuteAlways]
public class DrawGridLines : MonoBehaviour
{
    public Grid grid;
    public int width = 10;
    public int height = 10;
    public Color lineColor = Color.green;

    void OnDrawGizmos()
    {
        if (grid == null) return;

        Gizmos.color = lineColor;

        // Both loops are inclusive, so width 10 and height 10 outline 11 × 11 cells, from index 0
        // to 10 on each axis.
        for (int x = 0; x <= width; x++)
        {
            for (int z = 0; z <= height; z++)
            {
                Vector3 center = grid.GetCellCenterWorld(new Vector3Int(x, 0, z));
                Vector3 size = new Vector3(grid.cellSize.x / 2f, 0, grid.cellSize.z / 2f);

                // pointA is the cell's minimum-x, minimum-z corner, and B, C and D are the other
                // corners. Neighbouring cells redraw their shared edges.
                Vector3 pointA = center - size;
                Vector3 pointB = pointA + new Vector3(grid.cellSize.x, 0, 0);
                Vector3 pointC = pointA + new Vector3(0, 0, grid.cellSize.z);
                Vector3 pointD = pointA + new Vector3(grid.cellSize.x, 0, grid.cellSize.z);

                Gizmos.DrawLine(pointA, pointB);
                Gizmos.DrawLine(pointA, pointC);
                Gizmos.DrawLine(pointD, pointC);
                Gizmos.DrawLine(pointD, pointB);
            }
        }
    }
}
