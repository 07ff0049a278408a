/*
 * Nested types of the home editor manager: a pose that can be reapplied to an object, a command
 * record holding before and after state, and enums for catalog tab, editor focus, furniture
 * category, view mode and wall view.
 */
using UnityEngine;

public partial class HomeEditorManager : MonoBehaviour
{
    private partial struct EditorPose
    {
        public void Apply(GameObject obj)
        {
            // With worldScale, the object is reparented first, with local values kept, so the
            // scale and the world position and rotation set next apply under the new parent.
            // supportedScale is used only when that parent is not null.
            if (worldScale)
                obj.transform.SetParent(supportParent, false);
            obj.transform.localScale = worldScale && supportParent != null ? supportedScale : scale;
            obj.transform.SetPositionAndRotation(position, rotation);
            ApplyTint(obj);
        }
    }

    /// <summary>
    /// beforePresent and afterPresent tell whether the object exists in each state; stockDelta
    /// carries a count change, and tableGroup holds grouped sub-commands.
    /// </summary>
    private sealed class EditorCommand
    {
        public GameObject obj;
        public ZoneEditor zone;
        public CardID card;
        public EditorPose before;
        public EditorPose after;
        public bool beforePresent;
        public bool afterPresent;
        public int stockDelta;
        public EditorCommand[] tableGroup;
        public bool tintOnly;
        public HQWallPhotoDisplay photoWall;
        public int photoSlot;
        public HQWallPhotoDisplay.PhotoEditState photoBefore;
        public HQWallPhotoDisplay.PhotoEditState photoAfter;
    }

    public enum EditorCatalogTab
    {
        Available = 0,
        Placed = 1,
    }

    public enum EditorFocus
    {
        Browse = 0,
        CardHand = 1,
        MoveItem = 2,
        Options = 3,
    }

    public enum FurnitureCategory
    {
        All = 0,
        WallShelves = 1,
        PictureFrames = 2,
        Decorations = 3,
        Desk = 4,
    }

    public enum HQViewMode
    {
        TopDown = 0,
        Wall = 1,
        Desk = 2,
        HQFields = 3,
        PlayerCamp = 4,
    }

    public enum WallView
    {
        Back = 0,
        LowerLeft = 1,
        LowerRight = 2,
        Room = 3,
        ExteriorBack = 4,
        ExteriorLeft = 5,
        ExteriorRight = 6,
        ExteriorFront = 7,
    }
}
