using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

/// <summary>Paper note asking to confirm an item's return. Keyboard/gamepad: navigate between
/// Confirm and Cancel, the place action chooses, CancelPlacement or Escape cancels; mouse clicks.</summary>
public sealed class HomeEditorDeleteNotice : MonoBehaviour
{
  TMP_Text caption;
  readonly Button[] buttons = new Button[2];
  readonly Image[] plates = new Image[2];
  System.Action confirm;
  System.Action cancel;
  int selected;
  int openedFrame;
  float nextNavigation;

  public static HomeEditorDeleteNotice Create(Transform owner)
  {
    // Built in code on its own overlay canvas, like the item menu, so it needs no prefab.
    GameObject root = new("Editor return confirmation", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
    root.transform.SetParent(owner, false);
    Canvas canvas = root.GetComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 2400;
    CanvasScaler scaler = root.GetComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);
    scaler.matchWidthOrHeight = .5f;

    HomeEditorDeleteNotice notice = root.AddComponent<HomeEditorDeleteNotice>();
    GameObject note = new("Return note", typeof(RectTransform), typeof(Image));
    note.transform.SetParent(root.transform, false);
    RectTransform noteRect = note.GetComponent<RectTransform>();
    noteRect.anchorMin = noteRect.anchorMax = new Vector2(.5f, .5f);
    noteRect.sizeDelta = new Vector2(760, 380);
    Image paper = note.GetComponent<Image>();
    paper.color = new Color(.98f, .96f, .92f);
    paper.raycastTarget = false;

    notice.caption = new GameObject("Return caption", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
    notice.caption.transform.SetParent(note.transform, false);
    notice.caption.rectTransform.anchoredPosition = new Vector2(0, 60);
    notice.caption.rectTransform.sizeDelta = new Vector2(680, 200);
    notice.caption.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
    notice.caption.fontSize = 34; notice.caption.color = new Color32(112, 78, 51, 255);
    notice.caption.alignment = TextAlignmentOptions.Center; notice.caption.raycastTarget = false;

    // Index 0 confirms and index 1 cancels; Choose and the highlight rely on this order.
    string[] labels = { "Confirm", "Cancel" };
    for (int i = 0; i < 2; i++)
    {
      int index = i;
      GameObject button = new(labels[i], typeof(RectTransform), typeof(Image), typeof(Button));
      button.transform.SetParent(note.transform, false);
      RectTransform rect = button.GetComponent<RectTransform>();
      rect.anchoredPosition = new Vector2(i == 0 ? -150 : 150, -110); rect.sizeDelta = new Vector2(240, 64);
      notice.plates[i] = button.GetComponent<Image>();
      notice.plates[i].sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill"); notice.plates[i].type = Image.Type.Sliced;
      TextMeshProUGUI label = new GameObject("Caption", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
      label.transform.SetParent(button.transform, false);
      label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
      label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
      label.font = notice.caption.font; label.fontSize = 28; label.color = Color.white;
      label.alignment = TextAlignmentOptions.Center; label.text = labels[i]; label.raycastTarget = false;
      notice.buttons[i] = button.GetComponent<Button>();
      notice.buttons[i].onClick.AddListener(() => { if (!CardenPauseMenu.IsPaused) notice.Choose(index); });
    }
    // The notice starts hidden. Show activates it.
    root.SetActive(false);
    return notice;
  }

  /// <summary>
  /// itemName names the item; selectedInRoom says the item was picked in the room rather than
  /// from its card; returnsCard says a card comes back; tabletop and photo pick the wording for a
  /// table with its accessories and for a pinned photo.
  /// </summary>
  public void Show(string itemName, bool selectedInRoom, bool returnsCard, System.Action confirm, System.Action cancel, bool tabletop, bool photo = false)
  {
    this.confirm = confirm; this.cancel = cancel;
    string name = (itemName ?? "Item").Replace("<", "").Replace(">", "");
    string result = photo ? "It goes back to your photo book."
      : tabletop ? "The table and its tabletop accessories return to your cards."
      : returnsCard ? "It returns to your cards." : "It is taken out of the room.";
    caption.text = (selectedInRoom ? "Return the selected " : "Return ") + name + "?\n" + result;
    // Selection starts on Cancel so a stray confirm press never removes anything.
    selected = 1; nextNavigation = 0; openedFrame = Time.frameCount;
    gameObject.SetActive(true);
    Refresh();
  }

  public void Hide() => gameObject.SetActive(false);

  void Refresh()
  {
    for (int i = 0; i < plates.Length; i++)
      plates[i].color = i == selected ? new Color(.2f, .45f, .23f) : new Color(.34f, .25f, .16f);
  }

  void Choose(int index)
  {
    if (index == 0) confirm?.Invoke(); else cancel?.Invoke();
  }

  public void HandleInput()
  {
    // The opening frame is skipped so the press that asked for removal is not read again.
    if (CardenPauseMenu.IsPaused || Time.frameCount == openedFrame) return;
    if (DemoKeyboardInput.Pressed("CancelPlacement") || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)) { cancel?.Invoke(); return; }
    float x = HomeEditorManager.NavigationInput().x;
    // Releasing the stick clears the repeat delay; a held direction repeats every 0.22 s.
    if (Mathf.Abs(x) < .5f) nextNavigation = 0;
    else if (Time.unscaledTime >= nextNavigation)
    {
      selected = x > 0 ? 1 : 0;
      nextNavigation = Time.unscaledTime + .22f; Refresh();
    }
    // Mouse presses of the place action are left to the buttons' clicks.
    InputAction place = ActionMapManager.Instance?.RuntimeActions?.FindAction("HomeEditorMap/PlaceObject", false);
    if (place != null && place.controls.OfType<ButtonControl>().Any(b => !(b.device is Mouse) && b.wasPressedThisFrame))
      Choose(selected);
  }
}
