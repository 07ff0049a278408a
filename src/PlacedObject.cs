using UnityEngine;

public class PlacedObject : MonoBehaviour
{
  public CardID cardID;
  [Tooltip("Ground-cover decoration: remains on the floor and ignores furniture above it.")]
  public bool isRug;
  bool rugGroundInitialized;
  float rugGroundHeight;

  /// <summary>
  /// An object counts as a rug either by its own flag or by its card's editor group.
  /// </summary>
  public bool IsRug => isRug ||
    (cardID != null && cardID.editorGroup == CardID.EditorGroup.Rugs);

  public bool CanSupportItems =>
    !IsRug && (GetComponent<CardStorageSurface>()?.CanSupportItems ?? false);

  void Awake()
  {
    // Rug rigidbodies are frozen as soon as the object awakes, so physics cannot move a rug before
    // its height is bound.
    if (IsRug) MarkAsRug();
  }

  void Start()
  {
    if (HomeEditorManager.IsBushCard(cardID)) EditorBushGrounding.Prepare(gameObject);
    if (IsRug || HQWallFurnitureFacing.IsFrame(gameObject)) HQArtworkNightLighting.Install(gameObject);
  }

  public void MarkAsRug()
  {
    isRug = true;
    foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>(true))
    {
      body.isKinematic = true;
      body.useGravity = false;
    }
  }

  /// <summary>Records the ground/wall height used for this entire placement
  /// and every later rug nudge.</summary>
  public void BindRugGroundHeight(float height)
  {
    // Non-finite heights are ignored so a failed ground probe cannot throw a rug to infinity or
    // NaN.
    if (!IsRug || !float.IsFinite(height)) return;
    rugGroundHeight = height; rugGroundInitialized = true;
    ConstrainRugToGround();
  }

  /// <summary>Rotation can remain user-controlled while the pivot and therefore
  /// footprint cannot leave the measured floor plane.</summary>
  public void ConstrainRugToGround()
  {
    if (!IsRug) return;
    // With no bound height, the current y position is taken as the floor once and then kept.
    if (!rugGroundInitialized)
    {
      rugGroundHeight = transform.position.y;
      rugGroundInitialized = true;
    }
    Vector3 position = transform.position;
    position.y = rugGroundHeight;
    transform.position = position;
  }

  void LateUpdate()
  {
    // The height is re-applied every frame after other scripts have moved the rug, so only x, z
    // and rotation can change.
    if (IsRug) ConstrainRugToGround();
  }

  public bool isPlaced;
  public bool wallMounted; // true if it hangs on the wall instead of standing on the floor
  public bool deskMounted; // true if it sits on a desk surface
  public string photoPath;
  public HomeEditorManager.WallView wallView; // Which wall this picture faces (if wallMounted)
}
