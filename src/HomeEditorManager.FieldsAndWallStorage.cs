/*
 * Holds HomeEditorManager's shared editor state and the logic for putting card storage boxes on
 * wall-mounted four-wide shelves. A shelf is remembered per zone and wall view as the default.
 * DefaultWallStorageShelf hands that default to the preview, move, shelf-switch and place methods,
 * and drops it once the shelf stops qualifying. MoveWallStorageBox runs while a box is being
 * edited: it shifts an aim point and snaps the box to a CardStoragePlacement preview.
 * PlaceWallStorageBox then parents the box to the shelf and saves the layout. The file also builds
 * input actions with deterministic binding ids and applies or reverts whole-table removals.
 */
using Unity.Cinemachine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Rendering;
public partial class HomeEditorManager : MonoBehaviour
{
    static readonly string[] DeskSlotNames = {
        "Upper left", "Lower left", "Upper right", "Lower right", "Large center" };
    readonly List<GuidebookStickerOutline> deskSlots = new List<GuidebookStickerOutline>();
    /// <summary>
    /// Frame stamps start at -1, which Time.frameCount never reaches, so no frame counts as already
    /// handled before the first real stamp.
    /// </summary>
    int deskPointerFrame = -1;
    int deskLayoutFrame = -1;

    /// <summary>
    /// Serializable pose record for authored floor furniture; tint is only meaningful when hasTint
    /// is set.
    /// </summary>
    [Serializable]
    sealed class AuthoredFloorPose
    {
        public Vector3 position;
        public Vector3 rotation;
        public bool removed;
        public bool hasTint;
        public Color tint;
    }

    readonly Dictionary<GameObject,string> authoredFloorKeys = new Dictionary<GameObject,string>();
    /// <summary>
    /// Preallocated hit buffer reused between queries so no array is allocated per query; its
    /// length of 32 caps how many hits one query can hold.
    /// </summary>
    readonly RaycastHit[] floorSupportHits = new RaycastHit[32];

    public HomeEditorManager.WallView ExteriorEditingWall{get;private set;}=HomeEditorManager.WallView.ExteriorBack;
    internal static readonly HomeEditorManager.WallView[] ExteriorWallCycle={
        HomeEditorManager.WallView.ExteriorFront,HomeEditorManager.WallView.ExteriorRight,
        HomeEditorManager.WallView.ExteriorBack,HomeEditorManager.WallView.ExteriorLeft};
    readonly HQEntranceWalkway entranceWalkway=new HQEntranceWalkway();
    float itemPressStarted=-1f;
    float furnitureCameraZoom=1f;
    int focusChangedFrame=-1;
    readonly Dictionary<EditorCatalogTab,int> catalogIndices=new Dictionary<EditorCatalogTab,int>();
    /// <summary>
    /// Saved camera position, rotation and lens for each zone and wall view pair, so every wall of
    /// every zone keeps its own framing.
    /// </summary>
    readonly Dictionary<(ZoneEditor,HomeEditorManager.WallView),(Vector3,Quaternion,LensSettings)> editorViews=new Dictionary<(ZoneEditor,HomeEditorManager.WallView),(Vector3,Quaternion,LensSettings)>();
    readonly Dictionary<(ZoneEditor,HomeEditorManager.WallView),Vector3> editorViewOrigins=new Dictionary<(ZoneEditor,HomeEditorManager.WallView),Vector3>();
    /// <summary>
    /// Undo and redo stacks of editor commands; historyObjects tracks the objects those commands
    /// refer to.
    /// </summary>
    readonly List<EditorCommand> undoCommands=new List<EditorCommand>();
    readonly List<EditorCommand> redoCommands=new List<EditorCommand>();
    readonly HashSet<GameObject> historyObjects=new HashSet<GameObject>();
    partial struct EditorPose
    {
        public Vector3 position,scale; public Quaternion rotation;
        bool worldScale; Transform supportParent; Vector3 supportedScale;
        bool hasTint; Color tint;
        public EditorPose(GameObject obj){position=obj.transform.position;rotation=obj.transform.rotation;
            // Surface decorations and card storage boxes record world scale and their support
            // parent, because they sit under a parent whose scale would change what localScale
            // means.
            worldScale=IsSurfaceDecoration(obj.GetComponent<PlacedObject>()?.cardID)||obj.GetComponent<CardStorageBox>()!=null;
            scale=worldScale?obj.transform.lossyScale:obj.transform.localScale;
            // supportedScale keeps the raw localScale whichever scale mode was chosen, so both
            // forms are available when the pose is reapplied.
            supportParent=worldScale?obj.transform.parent:null;supportedScale=obj.transform.localScale;
            var itemTint=obj.GetComponent<HQEditorItemTint>();
            // Without an HQEditorItemTint component the pose stores no tint, and the colour falls
            // back to white.
            hasTint=itemTint!=null&&itemTint.HasTint;tint=itemTint!=null?itemTint.Tint:Color.white;}
        public void ApplyTint(GameObject obj){HQEditorItemTint.Apply(obj,hasTint,tint);}
    }
    public List<ZoneEditor> allZones=new List<ZoneEditor>();
    public float camMoveSpeed=5f; public float camLookSensitivity=2f; public float camPitchClamp=80f;
    [Tooltip("Temporary testing access from the Field Guide; does not grant the story unlock.")]
    public bool allowFieldGuideEditorPreview=true;
    public float camMaxUp=5f;public float camMaxDown=5f;public float camMaxLeft=5f;
    public float camMaxRight=5f;public float camMaxForward=5f;public float camMaxBack=5f;public float camYawClamp=90f;
    Dictionary<GameObject,(Vector3 Position,Quaternion Rotation)> cameraDefaults=new Dictionary<GameObject,(Vector3,Quaternion)>();
    readonly Dictionary<CinemachineCamera,PrioritySettings> cameraPriorities=new Dictionary<CinemachineCamera,PrioritySettings>();
    readonly Dictionary<CinemachineCamera,LensSettings> cameraLenses=new Dictionary<CinemachineCamera,LensSettings>();
    [Header("Movement")] public float moveSpeed = 3f;
    public float rotateSpeed = 120f;
    [Range(1f,90f)]public float wheelRotationStep=15f;
    Vector3 editStartScale = Vector3.one;
    Vector3 editStartWorldScale = Vector3.one;
    bool previousCanMove = true;
    bool previousCanLook = true;
    /// <summary>
    /// Original isKinematic and useGravity per rigidbody, kept so edited objects can get their
    /// physics settings back.
    /// </summary>
    readonly Dictionary<Rigidbody,(bool kinematic,bool gravity)> physicsDefaults=new Dictionary<Rigidbody,(bool,bool)>();

    int editorCancelConsumedFrame=-1;float controllerDeleteHoldStarted=-1f;

    /// <summary>
    /// Remembered default shelf per zone and wall view; entries can go stale, so readers go through
    /// DefaultWallStorageShelf, which revalidates them.
    /// </summary>
    readonly Dictionary<(ZoneEditor,HomeEditorManager.WallView),CardStorageSurface> wallStorageDefaults=
        new Dictionary<(ZoneEditor,HomeEditorManager.WallView),CardStorageSurface>();

    /// <summary>
    /// Hashes the prefixed path with SHA-256 and keeps the first 16 bytes as a Guid, so the same
    /// name always produces the same binding id on every run, unlike Guid.NewGuid.
    /// </summary>
    static Guid StableBindingId(string path)
    {
        using(var sha=SHA256.Create())
            return new Guid(sha.ComputeHash(Encoding.UTF8.GetBytes("Carden.Editor."+path)).Take(16).ToArray());
    }

    static void AddEditorAction(InputActionMap map,string name,string keyboard,string pad=null)
    {
        // An action that already exists is left untouched, bindings included, so running setup
        // twice creates no duplicates.
        if(map.FindAction(name,false)!=null)return;
        var action=map.AddAction(name,InputActionType.Button);
        // A null keyboard or pad path simply skips that binding. The id suffix keeps the two
        // bindings of one action distinct, e.g. "Place.keyboard" versus "Place.pad".
        if(keyboard!=null)action.AddBinding(new InputBinding{path=keyboard,groups="Keyboard&Mouse",id=StableBindingId(name+".keyboard")});
        if(pad!=null)action.AddBinding(new InputBinding{path=pad,groups="Gamepad",id=StableBindingId(name+".pad")});
    }

    static void AddKeyboardBinding(InputActionMap map,string name,string path)
    {
        var action=map.FindAction(name,false);
        // Adds the path only when the action exists and no binding already uses it, so repeated
        // calls are idempotent.
        if(action!=null&&!action.bindings.Any(b=>b.path==path))
            action.AddBinding(new InputBinding{path=path,groups="Keyboard&Mouse",id=StableBindingId(name+path)});
    }

    static void RebindPath(InputActionMap map,string name,string oldPath,string newPath)
    {
        var action=map.FindAction(name,false);
        if(action==null)return;
        // Every binding whose path equals oldPath is repointed, not just the first one; a missing
        // action makes the call a no-op.
        for(int i=0;i<action.bindings.Count;i++)
            if(action.bindings[i].path==oldPath)action.ChangeBinding(i).WithPath(newPath);
    }

    /// <summary>
    /// present true brings a removed table group back, and false removes it. The call returns false
    /// if any member object is destroyed, the inventory would not fit, a card box still holds
    /// cards, the table contents changed, or the restored spot is blocked.
    /// </summary>
    bool ApplyTableRemoval(EditorCommand command,bool present)
    {
        var entries=command.tableGroup;
        if(entries.Any(e=>e.obj==null)||!TableRemovalInventoryFits(command,present))return false;
        if(entries.Any(e=>e.obj.GetComponent<CardStorageBox>()?.UsedSlots>0))
        {SetEditorStatus("Empty the card boxes before removing this table.");return false;}
        // Contents are attached before the check below, so items resting on the tabletop are seen
        // as children of the table.
        AttachTabletopContents(command.obj);
        // On removal, any placed child that is not in the recorded group means the group is out of
        // date, and the removal is refused.
        if(!present&&command.obj.GetComponentsInChildren<PlacedObject>().Any(p=>p.isPlaced&&!entries.Any(e=>e.obj==p.gameObject)))
        {SetEditorStatus("Table contents changed. Remove the table again to include them.");return false;}
        // Current poses and active flags are captured before anything moves, so a blocked restore
        // can be rolled back exactly.
        var poses=entries.Select(e=>new EditorPose(e.obj)).ToArray();
        var wasActive=entries.Select(e=>e.obj.activeSelf).ToArray();
        for(int i=0;i<entries.Length;i++)
        {
            // Restoring first puts each object back at its recorded before pose, then reactivates
            // it, so the overlap test runs at the old location.
            if(present)entries[i].before.Apply(entries[i].obj);
            entries[i].obj.SetActive(present);
        }
        if(present&&HasPlacementOverlap(command.obj))
        {
            // Rollback: reapply the snapshot poses and the previous active flags, leaving the
            // scene as it was before the call.
            for(int i=0;i<entries.Length;i++){poses[i].Apply(entries[i].obj);entries[i].obj.SetActive(wasActive[i]);}
            SetEditorStatus("The table's old position is blocked. Nothing changed.");
            return false;
        }
        foreach(var entry in entries)
        {
            entry.obj.GetComponent<PlacedObject>().isPlaced=present;
            bool inZone=currentZone.placedObjects.Contains(entry.obj);
            // Authored floor furniture stays in placedObjects whether shown or hidden, and never
            // touches placed counts. Other entries are added or removed together with a
            // placed-count change.
            if(IsAuthoredFloorFurniture(entry.obj)){if(!inZone)currentZone.placedObjects.Add(entry.obj);}
            else if(present&&!inZone){currentZone.placedObjects.Add(entry.obj);CardManager.Instance.AddPlacedCount(entry.card.idNumber,1);}
            else if(!present&&inZone){currentZone.placedObjects.Remove(entry.obj);CardManager.Instance.RemovePlacedCount(entry.card.idNumber,1);}
            if(present)SetPhysicsState(entry.obj,false);
        }
        // Stock moves by the summed stockDelta per card, skipping entries without a card. For
        // example, two entries of one card with stockDelta 1 each add 2 on removal and subtract 2
        // on restore.
        foreach(var group in entries.Where(e=>e.card!=null).GroupBy(e=>e.card))
            group.Key.SetQuantity(group.Key.quantity+(present?-1:1)*group.Sum(e=>e.stockDelta));
        return true;
    }

    public CardStorageSurface DefaultWallStorageShelf
    {
        get
        {
            CardStorageSurface shelf;
            // The remembered shelf is returned only if it still exists, is active in the
            // hierarchy, is four-wide and is still listed in the zone. Otherwise the result is
            // null.
            if(currentZone==null||!wallStorageDefaults.TryGetValue((currentZone,ActiveCameraView),out shelf)||
                shelf==null||!shelf.gameObject.activeInHierarchy||!shelf.IsFourWideShelf||
                !currentZone.placedObjects.Contains(shelf.gameObject))return null;
            var placed=shelf.GetComponent<PlacedObject>();
            // The shelf must also be wall-mounted on the wall currently viewed; the same key can
            // hold a shelf that was later moved to another wall.
            return placed!=null&&placed.wallMounted&&placed.wallView==ActiveCameraView?shelf:null;
        }
    }

    public void RememberWallStorageShelf(GameObject item)
    {
        CardStorageSurface shelf;
        // Only takes effect in wall-inventory mode, and only for four-wide shelves. A non-shelf or
        // null item is ignored, leaving the previous default in place.
        if(!UsesWallInventory||item==null||!item.TryGetComponent(out shelf)||!shelf.IsFourWideShelf)return;
        var placed=item.GetComponent<PlacedObject>();
        if(placed!=null&&placed.wallMounted&&placed.wallView==ActiveCameraView&&
            currentZone.placedObjects.Contains(item))
            wallStorageDefaults[(currentZone,ActiveCameraView)]=shelf;
    }

    public static bool IsStorageBoxCard(CardID card)
    {
        // The card's prefab must allow the shelf surface and contain a CardStorageBox somewhere
        // below it, inactive children included.
        return card!=null&&card.editorPrefab!=null&&card.SupportsEditorSurface(CardID.EditorSurface.Shelf)&&
            card.editorPrefab.GetComponentInChildren<CardStorageBox>(true)!=null;
    }
    public bool EditingWallStorageBox=>UsesWallInventory&&currentObject!=null&&currentObject.GetComponent<CardStorageBox>()!=null;

    /// <summary>
    /// Only the default shelf can pass the filter, so the loop yields at most one preview. found is
    /// true even when that preview is not valid, so callers check preview.valid themselves.
    /// </summary>
    bool TryWallStoragePreview(GameObject item,Vector3 aim,out CardStoragePlacement.Preview preview)
    {
        preview=default;
        var box=item.GetComponent<CardStorageBox>();
        if(box==null)return false;
        var planner=new CardStoragePlacement(box);var defaultShelf=DefaultWallStorageShelf;
        if(defaultShelf==null)return false;
        float best=float.PositiveInfinity;bool found=false;
        foreach(var shelfObject in currentZone.placedObjects)
        {
            CardStorageSurface shelf;
            if(shelfObject==null||shelfObject==item||!shelfObject.activeInHierarchy||
                !shelfObject.TryGetComponent(out shelf)||!shelf.IsFourWideShelf||shelf!=defaultShelf)continue;
            var placed=shelfObject.GetComponent<PlacedObject>();
            if(placed==null||!placed.wallMounted||placed.wallView!=ActiveCameraView)continue;
            CardStoragePlacement.Preview candidate;
            if(!planner.TryGetShelfPreview(shelf,aim,out candidate))continue;
            // Squared distance gives the same ordering as distance without a square root.
            float distance=(candidate.center-aim).sqrMagnitude;
            if(distance>=best)continue;
            best=distance;preview=candidate;found=true;
        }
        return found;
    }

    void MoveWallStorageBox()
    {
        // The first call for a newly edited box resets the aim to the box position and clears the
        // shelf-switch cooldown.
        if(wallStorageTarget!=currentObject)
        {
            wallStorageTarget=currentObject;wallStorageAim=currentObject.transform.position;
            wallStorageShelfSwitchAt=0f;
            // An existing box starts out with the shelf it is parented under as the default.
            if(editingExisting&&currentObject.transform.parent!=null)
                RememberWallStorageShelf(currentObject.transform.parent.GetComponentInParent<CardStorageSurface>()?.gameObject);
            // A new box starts aimed at the centre of the default shelf's bounds.
            if(!editingExisting&&DefaultWallStorageShelf!=null)
                wallStorageAim=HQWallFurnitureFacing.BoundsOf(DefaultWallStorageShelf.gameObject).center;
        }
        // Camera right flattened to the horizontal plane, so horizontal input slides along the
        // wall without drifting up or down.
        Vector3 right=currentZone.editorCamera.transform.right;right.y=0;right.Normalize();
        Vector2 move=NavigationInput();
        // Mostly-vertical input above 0.5 steps between shelves; anything else slides the aim. For
        // example, (0.3, 0.8) steps a shelf, while (0.8, 0.3) slides.
        if(Mathf.Abs(move.y)>.5f&&Mathf.Abs(move.y)>Mathf.Abs(move.x))TryVerticalWallStorageShelf(Mathf.Sign(move.y),right);
        else
        {
            wallStorageAim+=right*move.x*moveSpeed*PrecisionMultiplier*Time.deltaTime;
            // Past a 0.15 dead zone, sideways input may also carry the box over to the
            // neighbouring shelf.
            if(Mathf.Abs(move.x)>.15f)TryAdvanceWallStorageShelf(Mathf.Sign(move.x),right);
        }
        CardStoragePlacement.Preview preview;
        // The box only moves when a preview exists; otherwise it keeps its last pose.
        if(TryWallStoragePreview(currentObject,wallStorageAim,out preview))
            currentObject.transform.SetPositionAndRotation(preview.position,preview.rotation);
        SetEditorStatus(DefaultWallStorageShelf!=null
            ?"Left/right: move · Up/down: shelf · Push past end: next shelf · Select: place"
            :"Select a shelf, then open your box cards.");
    }

    bool TryVerticalWallStorageShelf(float direction,Vector3 right)
    {
        var shelf=DefaultWallStorageShelf;
        var box=currentObject!=null?currentObject.GetComponent<CardStorageBox>():null;
        var shelfBox=shelf!=null?shelf.GetComponent<BoxCollider>():null;
        // Time is unscaled, so the 0.35 s cooldown still runs while time is scaled. It is set
        // before the search, so a failed attempt also waits.
        if(box==null||shelfBox==null||direction==0||Time.unscaledTime<wallStorageShelfSwitchAt)return false;
        wallStorageShelfSwitchAt=Time.unscaledTime+.35f;
        float height=shelfBox.bounds.max.y;
        // Candidates are other four-wide shelves on this wall whose top lies more than 0.08 above
        // (up) or below (down) the current top, nearest in height first, then nearest sideways.
        // With a top at 1.0 and up input, shelves at 1.05, 1.5 and 2.0 give 1.5 first; 1.05 is
        // excluded.
        var shelves=currentZone.placedObjects
            .Where(o=>o!=null&&o.activeInHierarchy&&o!=shelf.gameObject&&o.TryGetComponent(out CardStorageSurface s)&&
                s.IsFourWideShelf&&o.TryGetComponent(out PlacedObject p)&&p.wallMounted&&p.wallView==ActiveCameraView)
            .Select(o=>o.GetComponent<CardStorageSurface>())
            .Select(s=>(shelf:s,collider:s.GetComponent<BoxCollider>()))
            .Where(s=>s.collider!=null&&s.collider.enabled&&(s.collider.bounds.max.y-height)*direction>.08f)
            .OrderBy(s=>Mathf.Abs(s.collider.bounds.max.y-height))
            .ThenBy(s=>Mathf.Abs(Vector3.Dot(s.shelf.transform.position-wallStorageAim,right)))
            .ToArray();
        var planner=new CardStoragePlacement(box);
        foreach(var candidate in shelves)
        {
            var candidateBounds=candidate.collider.bounds;
            // Keeps the aim's sideways offset along right but moves it onto the candidate shelf's
            // centre, so the box stays at the same horizontal spot.
            Vector3 sameHorizontalAim=candidateBounds.center+right*
                Vector3.Dot(wallStorageAim-candidateBounds.center,right);
            CardStoragePlacement.Preview preview;
            if(!planner.TryGetShelfPreview(candidate.shelf,sameHorizontalAim,out preview)||!preview.valid)continue;
            // On success the candidate becomes the new default and the aim snaps to the preview
            // centre.
            RememberWallStorageShelf(candidate.shelf.gameObject);
            wallStorageAim=preview.center;
            currentObject.transform.SetPositionAndRotation(preview.position,preview.rotation);
            return true;
        }
        return false;
    }

    bool TryAdvanceWallStorageShelf(float direction,Vector3 right)
    {
        var shelf=DefaultWallStorageShelf;
        var box=currentObject!=null?currentObject.GetComponent<CardStorageBox>():null;
        var collider=shelf!=null?shelf.GetComponent<BoxCollider>():null;
        if(box==null||collider==null||direction==0)return false;
        // Free travel for the box on its shelf: half of (4 - SectionCount) × 0.68, never negative.
        // SectionCount 2 gives 0.68, and 4 or more gives 0.
        float halfWidth=Mathf.Max(0,4-box.SectionCount)*.68f*.5f;
        float localX=Vector3.Dot(wallStorageAim-collider.bounds.center,right);
        // Only a push more than 0.18 beyond that travel counts. With halfWidth 0.68, localX 0.9
        // and rightward input, the switch is attempted.
        if(localX*direction<=halfWidth+.18f)return false;
        // The aim is clamped back to that edge even when no switch happens, so holding the stick
        // cannot drag it further away.
        wallStorageAim+=right*(Mathf.Clamp(localX,-halfWidth-.18f,halfWidth+.18f)-localX);
        if(Time.unscaledTime<wallStorageShelfSwitchAt)return false;
        wallStorageShelfSwitchAt=Time.unscaledTime+.35f;
        Vector3 screenRight=right;
        // All qualifying shelves on this wall, the current one included, ordered left to right
        // along camera right, with ties broken by height.
        var shelves=currentZone.placedObjects.Where(o=>o!=null&&o.activeInHierarchy&&
            o.TryGetComponent(out CardStorageSurface s)&&s.IsFourWideShelf&&
            o.TryGetComponent(out PlacedObject p)&&p.wallMounted&&p.wallView==ActiveCameraView)
            .Select(o=>o.GetComponent<CardStorageSurface>())
            .OrderBy(s=>Vector3.Dot(s.transform.position,screenRight))
            .ThenBy(s=>s.transform.position.y)
            .ToArray();
        int index=Array.IndexOf(shelves,shelf);
        if(index<0)return false;
        var planner=new CardStoragePlacement(box);for(int offset=1;offset<shelves.Length;offset++)
        {
            // Wraps around the ends. With 4 shelves, index 3 and rightward input give index 0;
            // leftward input from 0 gives index 3.
            var candidateShelf=shelves[(index+(direction>0?offset:shelves.Length-offset))%shelves.Length];
            var candidateCollider=candidateShelf.GetComponent<BoxCollider>();
            if(candidateCollider==null||!candidateCollider.enabled)continue;
            // Enters the new shelf on the side facing the push: moving right lands at its left
            // edge.
            Vector3 aim=candidateCollider.bounds.center-right*direction*halfWidth;
            CardStoragePlacement.Preview preview;if(!planner.TryGetShelfPreview(candidateShelf,aim,out preview)||!preview.valid)continue;
            RememberWallStorageShelf(candidateShelf.gameObject);wallStorageAim=preview.center;
            currentObject.transform.SetPositionAndRotation(preview.position,preview.rotation);return true;
        }
        return false;
    }

    void PlaceWallStorageBox()
    {
        CardStoragePlacement.Preview preview;
        // No valid preview means nothing is placed; the status text and denied sound are the only
        // effects.
        if(!TryWallStoragePreview(currentObject,wallStorageAim,out preview)||!preview.valid)
        {SetEditorStatus("Choose a shelf with enough empty space for this box.");CardenSfx.PlayEditorDenied();return;}
        currentObject.transform.SetPositionAndRotation(preview.position,preview.rotation);
        var storedBox=currentObject.GetComponent<CardStorageBox>();
        storedBox.PreparePlacementPhysics(preview);
        // worldPositionStays true keeps the snapped pose while the shelf becomes the parent.
        currentObject.transform.SetParent(preview.surface.transform,true);
        RecordEditorPlacement(preview.position);
        // The box now rests on a shelf rather than on the wall, so it is not marked wall-mounted
        // itself.
        var placed=currentObject.GetComponent<PlacedObject>();placed.wallMounted=false;
        // Only a box that was not placed yet is added to the zone and counted, so moving an
        // existing box does not count it twice.
        if(!placed.isPlaced){currentZone.placedObjects.Add(currentObject);CardManager.Instance.AddPlacedCount(placed.cardID.idNumber,1);placed.isPlaced=true;}
        SetPhysicsState(currentObject,false);storedBox.RememberPlacement();
        // Clears every editing reference and stamps focusChangedFrame, so this frame is recognised
        // as the one where focus changed.
        var placedBox=currentObject;pendingCard=null;editingExisting=false;currentObject=null;isEditing=false;
        wallStorageTarget=null;focusChangedFrame=Time.frameCount;
        CardenSfx.Play(CardenSfxId.FurniturePlace);SaveLayout();HQEditorItemPopAnimation.Play(placedBox);
        SetEditorStatus("Box placed on shelf.");
    }

    /// <summary>
    /// Re-parents each storage box to the first four-wide shelf whose preview at the box's centre
    /// is valid and lands within 0.08 of where the box already stands. Boxes with no such shelf
    /// keep their current parent.
    /// </summary>
    void ReattachWallStorageBoxes()
    {
        foreach(var box in currentZone.placedObjects.ToArray())
        {
            if(box==null||box.GetComponent<CardStorageBox>()==null)continue;
            var solver=new CardStoragePlacement(box.GetComponent<CardStorageBox>());
            foreach(var shelfObject in currentZone.placedObjects)
            {
                CardStorageSurface shelf;
                if(shelfObject==null||shelfObject==box||!shelfObject.TryGetComponent(out shelf)||!shelf.IsFourWideShelf)continue;
                CardStoragePlacement.Preview preview;
                if(solver.TryGetShelfPreview(shelf,HQWallFurnitureFacing.BoundsOf(box).center,out preview)&&
                    preview.valid&&Vector3.Distance(preview.position,box.transform.position)<.08f)
                {box.transform.SetParent(shelf.transform,true);break;}
            }
        }
    }
}
