/*
 * Builds and drives a centred modal for recolouring or removing one item. Create assembles the
 * overlay canvas, a dimming shield, a paper note, six quick circles and a twelve-colour grid, and
 * appends every circle to the shared rings and choices lists. Quick choices take indices 0–5 and
 * grid choices take 6–17. Show stores the callbacks and resets state, LateUpdate slides the note
 * in, and HandleInput (called from outside) moves the highlighted choice. Clicks and keyboard
 * choices funnel into Choose and Back, which invoke the colour, remove or cancel callbacks.
 * HQEditorColourCircle draws the round circles and limits hits to the disc.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

/// <summary>Centred item recolour/remove modal. Keyboard/gamepad: arrows
/// navigate, Escape backs, the place action chooses; mouse still clicks.</summary>
public sealed class HomeEditorItemMenu : MonoBehaviour
{
  GameObject quick;
  GameObject grid;
  TMP_Text caption;
  System.Action<Color> chooseColour;
  System.Action remove;
  System.Action cancel;
  /// <summary>
  /// True while the twelve-colour grid replaces the quick row; it decides how selected maps onto
  /// rings and choices.
  /// </summary>
  bool palette;
  /// <summary>
  /// Stays false after Show until the place action is seen released, so neither clicks nor the
  /// keyboard can choose while the press that opened the menu is still held.
  /// </summary>
  bool armed;
  bool canColour;
  /// <summary>
  /// Index within the visible set: 0–5 in the quick row, 0–11 in the grid.
  /// </summary>
  int selected;
  /// <summary>
  /// Frame in which Show ran; HandleInput ignores that frame entirely.
  /// </summary>
  int openedFrame;
  /// <summary>
  /// Unscaled time after which a held direction may step again; 0 lets the next tilt move at once.
  /// </summary>
  float nextNavigation;
  string itemName;
  RectTransform note;
  TMP_Text closeLabel;
  /// <summary>
  /// Slide-in progress from 0 to 1, advanced by AdvanceEntrance.
  /// </summary>
  float entrance;
  const float EntranceDuration = .3f;

  public static HomeEditorItemMenu Create(Transform owner)
  {
    GameObject root = new("Editor item colours and remove", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
    root.transform.SetParent(owner, false);
    Canvas canvas = root.GetComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 2400;
    CanvasScaler scaler = root.GetComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);
    scaler.matchWidthOrHeight = .5f;

    // A full-screen translucent image behind the note, which also catches clicks aimed at anything
    // underneath.
    GameObject shield = new("Modal shield", typeof(RectTransform), typeof(Image));
    shield.transform.SetParent(root.transform, false);
    RectTransform shieldRect = shield.GetComponent<RectTransform>();
    shieldRect.anchorMin = Vector2.zero; shieldRect.anchorMax = Vector2.one;
    shieldRect.offsetMax = shieldRect.offsetMin = Vector2.zero;
    shield.GetComponent<Image>().color = new Color(0, 0, 0, .5f);

    HomeEditorItemMenu menu = root.AddComponent<HomeEditorItemMenu>();
    GameObject note = new("Item options note", typeof(RectTransform), typeof(Image));
    note.transform.SetParent(root.transform, false);
    menu.note = note.GetComponent<RectTransform>();
    // Anchoring and pivoting at the bottom centre makes ApplyEntrance's y the distance of the
    // note's lower edge above the screen bottom.
    menu.note.anchorMin = menu.note.anchorMax = new Vector2(.5f, 0);
    menu.note.pivot = new Vector2(.5f, 0);
    menu.note.sizeDelta = new Vector2(1060, 690);
    // Reuses the pause menu panel's paper sprite when one exists, falling back to a plain cream
    // fill.
    CardenPauseMenu pause = Object.FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
    Image menuImage = pause != null && pause.presentation != null && pause.presentation.menuContent != null
      ? pause.presentation.menuContent.parent.GetComponent<Image>() : null;
    Image paper = note.GetComponent<Image>();
    paper.sprite = menuImage != null ? menuImage.sprite : null;
    paper.type = menuImage != null ? menuImage.type : Image.Type.Simple;
    paper.color = menuImage != null ? menuImage.color : new Color(.98f, .96f, .92f);
    paper.raycastTarget = false;
    PauseNoteStyle.ApplyPaper(paper, menu.note.sizeDelta.y - 80);

    GameObject titleObject = new("Item action caption", typeof(RectTransform), typeof(TextMeshProUGUI));
    titleObject.transform.SetParent(note.transform, false);
    menu.caption = titleObject.GetComponent<TextMeshProUGUI>();
    menu.caption.rectTransform.anchorMin = menu.caption.rectTransform.anchorMax = new Vector2(.5f, 1);
    menu.caption.rectTransform.anchoredPosition = new Vector2(0, -85);
    menu.caption.rectTransform.sizeDelta = new Vector2(900, 90);
    menu.caption.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
    menu.caption.fontSize = 34; menu.caption.color = new Color32(112, 78, 51, 255);
    menu.caption.alignment = TextAlignmentOptions.Center; menu.caption.raycastTarget = false;
    menu.caption.enableAutoSizing = true;
    menu.caption.fontSizeMin = 24; menu.caption.fontSizeMax = 34;

    menu.quick = new("Quick colours and remove", typeof(RectTransform));
    menu.quick.transform.SetParent(note.transform, false);
    menu.grid = new("Twelve colour grid", typeof(RectTransform));
    menu.grid.transform.SetParent(note.transform, false);
    // Both containers share one rect; Refresh activates exactly one of them.
    foreach (GameObject container in new[] { menu.quick, menu.grid })
    {
      RectTransform rect = container.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
      rect.anchoredPosition = new Vector2(0, -25); rect.sizeDelta = new Vector2(850, 440);
    }

    // Quick row x = (i − 2.5) × 130, so -325 … 325. Choices 0–3 are the first four palette
    // colours, 4 is the rainbow "More colours" circle and 5 is the red "X" Remove.
    for (int i = 0; i < 6; i++)
      menu.AddChoice(menu.quick.transform, i, new Vector2((i - 2.5f) * 130, 0),
        i < 4 ? Colours[i] : i == 4 ? Color.white : new Color(.65f, .23f, .2f),
        i == 5 ? "X" : "", i < 4 ? Names[i] : i == 4 ? "More colours" : "Remove");
    // Grid is 4 × 3: x = (i % 4 − 1.5) × 130 and y = 140 − (i / 4) × 140. For example, i = 6 gives
    // column 2 at x 65 and row 1 at y 0.
    for (int i = 0; i < 12; i++)
      menu.AddChoice(menu.grid.transform, i, new Vector2((i % 4 - 1.5f) * 130, 140 - i / 4 * 140), Colours[i], "", Names[i]);

    GameObject close = new("Close note", typeof(RectTransform), typeof(Image), typeof(Button));
    close.transform.SetParent(note.transform, false);
    RectTransform closeRect = close.GetComponent<RectTransform>();
    closeRect.anchorMin = closeRect.anchorMax = new Vector2(.5f, 0); closeRect.anchoredPosition = new Vector2(0, 64); closeRect.sizeDelta = new Vector2(240, 60);
    Image closeImage = close.GetComponent<Image>(); closeImage.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill"); closeImage.type = Image.Type.Sliced; closeImage.color = new Color(.34f, .25f, .16f);
    GameObject closeTextObject = new("Close caption", typeof(RectTransform), typeof(TextMeshProUGUI));
    closeTextObject.transform.SetParent(close.transform, false);
    menu.closeLabel = closeTextObject.GetComponent<TextMeshProUGUI>();
    menu.closeLabel.rectTransform.anchorMin = Vector2.zero; menu.closeLabel.rectTransform.anchorMax = Vector2.one;
    menu.closeLabel.rectTransform.offsetMax = menu.closeLabel.rectTransform.offsetMin = Vector2.zero;
    menu.closeLabel.font = menu.caption.font; menu.closeLabel.fontSize = 28; menu.closeLabel.color = Color.white;
    menu.closeLabel.alignment = TextAlignmentOptions.Center; menu.closeLabel.raycastTarget = false;
    // Close goes through Back, so in the grid it returns to the quick row instead of cancelling.
    close.GetComponent<Button>().onClick.AddListener(() => { if (menu.armed && !CardenPauseMenu.IsPaused) menu.Back(); });
    root.SetActive(false);
    return menu;
  }

  /// <summary>
  /// Each choice is an outer ring, used as the button graphic and recoloured by Refresh as the
  /// highlight, with a 92-px colour disc inside. Because rings and choices grow in call order,
  /// Create must add the quick row before the grid.
  /// </summary>
  void AddChoice(Transform parent, int index, Vector2 position, Color colour, string icon, string name)
  {
    GameObject choice = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(HQEditorColourCircle), typeof(Button));
    choice.transform.SetParent(parent, false);
    RectTransform rect = choice.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = Vector2.one * .5f; rect.anchoredPosition = position; rect.sizeDelta = Vector2.one * 108;
    HQEditorColourCircle ring = choice.GetComponent<HQEditorColourCircle>(); rings.Add(ring);

    GameObject fill = new("Colour", typeof(RectTransform), typeof(CanvasRenderer), typeof(HQEditorColourCircle));
    fill.transform.SetParent(choice.transform, false); fill.GetComponent<RectTransform>().sizeDelta = Vector2.one * 92;
    fill.GetComponent<HQEditorColourCircle>().color = colour; fill.GetComponent<HQEditorColourCircle>().raycastTarget = false;
    fill.GetComponent<HQEditorColourCircle>().Multicoloured = parent == quick.transform && index == 4;

    TextMeshProUGUI name_label = new GameObject("Symbol and name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
    name_label.transform.SetParent(choice.transform, false);
    name_label.rectTransform.sizeDelta = new Vector2(125, 110); name_label.rectTransform.anchoredPosition = new Vector2(0, -25);
    name_label.font = caption.font; name_label.fontSize = 23; name_label.color = new Color32(112, 78, 51, 255);
    name_label.alignment = TextAlignmentOptions.Midline; name_label.text = name; name_label.raycastTarget = false;

    if (!string.IsNullOrEmpty(icon))
    {
      TextMeshProUGUI symbol = new GameObject("Symbol", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
      symbol.transform.SetParent(choice.transform, false);
      symbol.rectTransform.sizeDelta = Vector2.one * 85;
      symbol.font = caption.font; symbol.fontSize = 42; symbol.color = icon == "..." ? Color.black : Color.white;
      symbol.alignment = TextAlignmentOptions.Center; symbol.text = icon; symbol.raycastTarget = false;
    }

    Button button = choice.GetComponent<Button>(); button.targetGraphic = ring; button.transition = Selectable.Transition.None;
    // index is the local position within its row or grid; Choose reads it according to the current
    // palette state.
    button.onClick.AddListener(() => { if (armed && !CardenPauseMenu.IsPaused) Choose(index); }); choices.Add(button);
  }

  public void Show(string itemName, bool canColour, System.Action<Color> colour, System.Action remove, System.Action cancel)
  {
    this.canColour = canColour; chooseColour = colour; this.remove = remove; this.cancel = cancel;
    // Stripping angle brackets keeps the name from opening TextMeshPro rich-text tags in the
    // caption.
    this.itemName = (itemName ?? "Item").Replace("<", "").Replace(">", "");
    // Without colouring, selection starts on Remove (5), the only choice Refresh leaves visible.
    palette = false; selected = canColour ? 0 : 5; armed = false; nextNavigation = 0; openedFrame = Time.frameCount;
    entrance = 0;
    // Positioning at progress 0 before activation keeps the first drawn frame below the screen.
    ApplyEntrance(0);
    gameObject.SetActive(true);
    Refresh();
  }

  void LateUpdate() => AdvanceEntrance(Time.unscaledDeltaTime);

  void AdvanceEntrance(float deltaTime)
  {
    if (entrance >= 1) return;
    // Unscaled time keeps the slide running while paused. Each second adds 1/0.3, so a 0.1 s frame
    // adds a third. Negative deltas are ignored.
    entrance = Mathf.Clamp01(entrance + Mathf.Max(0, deltaTime) / EntranceDuration);
    ApplyEntrance(entrance);
  }

  void ApplyEntrance(float progress)
  {
    // Cubic ease-out: progress 0.5 gives 1 − 0.125 = 0.875.
    float eased = 1 - Mathf.Pow(1 - progress, 3);
    // Moves from a full note height plus 40 below the bottom edge up to 36 above it.
    note.anchoredPosition = new Vector2(0, Mathf.Lerp(-note.rect.height - 40, 36, eased));
  }

  void Refresh()
  {
    quick.SetActive(!palette); grid.SetActive(palette);
    // Grid rings sit after the six quick rings, so grid selection 2 highlights ring 8. The
    // highlight is green, the rest dark brown.
    for (int i = 0; i < rings.Count; i++) rings[i].color = (palette ? i == selected + 6 : i == selected) ? new Color(.2f, .45f, .23f) : new Color(.2f, .17f, .13f);
    // Without colouring only Remove stays, centred at x 0; otherwise it returns to 325, matching
    // (5 − 2.5) × 130.
    for (int i = 0; i < choices.Count; i++) choices[i].interactable = canColour || i == 5;
    for (int i = 0; i < 5; i++) choices[i].gameObject.SetActive(canColour);
    choices[5].GetComponent<RectTransform>().anchoredPosition = new Vector2(canColour ? 325 : 0, 0);
    caption.text = itemName + "\n" + (palette ? "Choose a colour · Back: quick options" : canColour ? "Choose a colour · More colours · Remove" : "Remove item");
    closeLabel.text = palette ? "Back" : "Close";
  }

  void Choose(int index)
  {
    // In the quick row, Remove works even when colouring is off.
    if (!palette && index == 5) { remove?.Invoke(); return; }
    if (!canColour) return;
    // Opening the grid delays navigation by 0.2 s so a held direction doesn't jump straight off
    // the first colour.
    if (!palette && index == 4) { palette = true; selected = 0; nextNavigation = Time.unscaledTime + .2f; Refresh(); return; }
    // Quick 0–3 and grid 0–11 index the same Colours array; the menu stays open afterwards.
    chooseColour?.Invoke(Colours[index]);
  }
  /// <summary>A single Escape could arrive through both the legacy
  /// Input.GetKeyDown path and the new Input System callback in the same
  /// frame, backing the modal out twice. Only accept one back per frame.</summary>
  int lastBackFrame = -1;

  public void Back()
  {
    if (lastBackFrame == Time.frameCount) return;
    lastBackFrame = Time.frameCount;
    // Coming back from the grid highlights "More colours" again.
    if (palette) { palette = false; selected = 4; Refresh(); }
    else cancel?.Invoke();
  }

  public void HandleInput()
  {
    // Skipping the opening frame keeps the press that opened the menu from being read again.
    if (CardenPauseMenu.IsPaused || Time.frameCount == openedFrame) return;
    // Escape is honoured even before the menu is armed.
    if (DemoKeyboardInput.Pressed("CancelPlacement") || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)) { Back(); return; }
    InputAction place = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/PlaceObject", false);
    if (!armed)
    {
      // Arms once the place action is not held, or when the action can't be found.
      if (place == null || !place.IsPressed()) armed = true;
      return;
    }

    Vector2 input = HomeEditorManager.NavigationInput();
    // Releasing the stick clears the delay; holding a direction repeats every 0.22 s.
    if (input.sqrMagnitude < .1f) nextNavigation = 0;
    else if (Time.unscaledTime >= nextNavigation)
    {
      if (canColour)
      {
        if (palette)
        {
          int column = selected % 4, row = selected / 4;
          // +3 is −1 modulo 4, so left wraps from column 0 to 3.
          if (Mathf.Abs(input.x) >= Mathf.Abs(input.y)) column = (column + (input.x > 0 ? 1 : 3)) % 4;
          else row = (row + (input.y > 0 ? 2 : 1)) % 3;
          selected = row * 4 + column;
        }
        else
        {
          // Right or down steps +1, left or up −1. Adding 6 keeps the value positive, so 0 − 1
          // wraps to 5.
          int direction = Mathf.Abs(input.x) >= Mathf.Abs(input.y) ? (input.x > 0 ? 1 : -1) : (input.y < 0 ? 1 : -1);
          selected = (selected + direction + 6) % 6;
        }
      }
      nextNavigation = Time.unscaledTime + .22f; Refresh();
    }

    // Query the action fresh. InputAction.triggered can keep its value from the
    // same already-consumed action-map update, which made one A/South press
    // advance and immediately choose the next item.
    if (place != null && place.controls.OfType<ButtonControl>()
        .Any(b => !(b.device is Mouse) && b.wasPressedThisFrame))
      Choose(selected);
  }

  public void Hide() => gameObject.SetActive(false);

  /// <summary>
  /// Shared palette whose order matches Names; the quick row shows its first four entries.
  /// </summary>
  public static readonly Color[] Colours = {
    new Color32(230,75,65,255), new Color32(65,130,230,255), new Color32(250,208,65,255),
    new Color32(80,180,95,255), new Color32(245,150,65,255), new Color32(170,105,215,255),
    new Color32(240,130,175,255), new Color32(65,190,185,255), new Color32(165,115,75,255),
    new Color32(245,233,200,255), new Color32(165,170,175,255), new Color32(65,65,70,255)
  };
  static readonly string[] Names = { "Red", "Blue", "Yellow", "Green", "Orange", "Purple", "Pink", "Teal", "Brown", "Cream", "Grey", "Black" };
  /// <summary>
  /// Filled by AddChoice: 0–5 are quick choices, 6–17 grid choices. The same layout holds for
  /// choices.
  /// </summary>
  readonly System.Collections.Generic.List<HQEditorColourCircle> rings = new();
  readonly System.Collections.Generic.List<Button> choices = new();
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class HQEditorColourCircle : UnityEngine.UI.MaskableGraphic
{
  [SerializeField] bool multicoloured;
  public bool Multicoloured
  {
    get => multicoloured;
    // Rebuilds the mesh only when the flag actually changes.
    set { if (multicoloured == value) return; multicoloured = value; SetVerticesDirty(); }
  }

  protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
  {
    vh.Clear(); Rect rect = GetPixelAdjustedRect(); Vector2 center = rect.center;
    // Uses half the shorter side, so a non-square rect still yields a circle.
    float radius = Mathf.Min(rect.width, rect.height) * .5f;
    // A triangle fan around the centre covers the whole disc.
    vh.AddVert(center, color, Vector2.one * .5f);
    // Vertex 0 is the centre and rim vertex i has index i + 1. The 49 rim vertices (the first and
    // last coincide) give 48 triangles closing the fan.
    for (int i = 0; i <= 48; i++)
    {
      float angle = i * Mathf.PI * 2 / 48;
      Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle));
      // Hue sweeps once around the rim, tinted by the graphic colour, while the centre vertex
      // keeps the plain colour, so the rainbow blends toward the middle.
      Color fillColour = multicoloured ? Color.HSVToRGB(i / 48f, 1, 1) * color : color;
      vh.AddVert(center + direction * radius, fillColour, (direction + Vector2.one) * .5f);
      if (i > 0) vh.AddTriangle(0, i, i + 1);
    }
  }

  public override bool Raycast(Vector2 position, Camera camera)
  {
    if (!base.Raycast(position, camera) || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, position, camera, out Vector2 local)) return false;
    float radius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * .5f;
    // Hits in the rect's corners outside the disc are rejected.
    return (local - rectTransform.rect.center).sqrMagnitude <= radius * radius;
  }
}
