/*
 * Provides an on-screen keyboard that lets a gamepad type into a TMP_InputField. Open takes over
 * the field: it makes it read-only, turns off EventSystem navigation, moves named siblings,
 * enlarges the parent panel and builds the key grid on first use. Close undoes each of these
 * changes. While the keyboard is open, Update polls the pad every unpaused frame. It ignores the
 * select press still held from opening, maps exit to the cancel callback, and turns D-pad or stick
 * input into row and column moves with key repeat. A select press then goes through PressKey,
 * which appends a letter, capped at 40 characters, or runs Shift, Space, Back, Save or Cancel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>Large floating D-pad/stick keyboard for the Photo Journal's text field.</summary>
public sealed class PhotoTitleControllerKeyboard : MonoBehaviour
{
    /// <summary>
    /// Rows 0 to 3 are letter rows of 10 characters each, and row 4 holds the commands, so r &lt; 4
    /// separates typing keys from command keys throughout.
    /// </summary>
    private readonly string[] rows = { "QWERTYUIOP", "ASDFGHJKL'", "ZXCVBNM,.?", "1234567890" };
    private readonly string[] commands = { "Shift", "Space", "Back", "Save", "Cancel" };
    /// <summary>
    /// keys[r][c] matches rows[r][c] and commands[c]; the grid is filled once by CreateKeyboard.
    /// </summary>
    private readonly List<List<Button>> keys = new List<List<Button>>();
    /// <summary>
    /// This holds each moved child's anchoredPosition from before Open, so Close can put it back.
    /// </summary>
    private readonly Dictionary<RectTransform, Vector2> positions = new Dictionary<RectTransform, Vector2>();
    private TMP_InputField input;
    private System.Action save;
    private System.Action cancel;
    private RectTransform panel;
    private GameObject keyboard;
    private EventSystem eventSystem;
    private bool originalNavigation;
    private bool originalReadOnly;
    private bool upper;
    /// <summary>
    /// This stays false until select is released after Open, so the press that opened the keyboard
    /// doesn't also type a key.
    /// </summary>
    private bool armed;
    private int row;
    private int column;
    /// <summary>
    /// heldDirection and nextMove drive auto-repeat while a direction is held.
    /// </summary>
    private Vector2Int heldDirection;
    private float nextMove;
    private Vector2 panelSize;

    public bool IsOpen => keyboard != null && keyboard.activeSelf;

    /// <summary>Finds the pad family (or its player focus) instead of caring which slot HID uses.</summary>
    public static Gamepad ConnectedController
    {
        get
        {
            // A gamepad assigned to a PlayerInput wins; otherwise any added, enabled pad is used,
            // and null means no pad is available.
            foreach (PlayerInput player in PlayerInput.all)
            {
                foreach (InputDevice device in player.devices)
                {
                    if (device is Gamepad pad && pad.added && pad.enabled)
                    {
                        return pad;
                    }
                }
            }
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad.added && pad.enabled)
                {
                    return pad;
                }
            }
            return null;
        }
    }

    /// <summary>Opens only while the Photo Journal has a visible controller.</summary>
    public void Open(TMP_InputField field, System.Action saveTitle, System.Action cancelTitle)
    {
        // A second Open is ignored, so the saved originals are never overwritten by
        // already-changed values.
        if (IsOpen)
        {
            return;
        }
        input = field;
        save = saveTitle;
        cancel = cancelTitle;
        // The field's parent must be a RectTransform, because its size is read and replaced below;
        // every name lookup is relative to it.
        panel = field.transform.parent as RectTransform;
        originalReadOnly = input.readOnly;
        // The controller owns input while open. This also stops photo-reveal shakes from mutating text.
        input.DeactivateInputField();
        input.readOnly = true;
        eventSystem = EventSystem.current;
        if (eventSystem != null)
        {
            originalNavigation = eventSystem.sendNavigationEvents;
            // EventSystem has no modal mode: prevent UI navigation from stealing A/B/D-pad from the keyboard.
            eventSystem.sendNavigationEvents = false;
            eventSystem.SetSelectedGameObject(null);
        }
        // The panel size is saved before the resize at the end of Open, so Close can restore it.
        panelSize = panel.sizeDelta;
        // Only this session's original positions are kept.
        positions.Clear();
        // Keep the field and caret visible: move title chrome above the keyboard instead of replacing it.
        Move("Heading", 240f);
        Move("Title Input", 180f);
        Move("Keyboard Typing Hint", 130f);
        Move("Save", -190f);
        Move("Cancel", -190f);
        Move("Hint", -250f);
        panel.sizeDelta = new Vector2(620f, 580f);
        TMP_Text prompt = panel.Find("Keyboard Typing Hint/Typing Prompt")?.GetComponent<TMP_Text>();
        if (prompt != null)
        {
            prompt.text = "Choose letters to type";
        }
        // The keyboard is built once, and later opens reuse it.
        if (keyboard == null)
        {
            CreateKeyboard();
        }
        keyboard.SetActive(true);
        // Each open starts on lowercase 'q' with repeat state cleared and waits for select to be
        // released.
        upper = false;
        row = column = 0;
        armed = false;
        heldDirection = Vector2Int.zero;
        nextMove = 0f;
        RefreshKeys();
    }

    private void Move(string name, float y)
    {
        // A child that isn't found is skipped, and nothing is stored for it.
        if (!(panel.Find(name) is RectTransform target))
        {
            return;
        }
        positions[target] = target.anchoredPosition;
        target.anchoredPosition = new Vector2(target.anchoredPosition.x, y);
    }

    /// <summary>Restores the mouse keyboard, panel, and handed-in input state.</summary>
    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        // Hiding the keyboard first makes IsOpen false, which PressKey checks after a save
        // callback.
        keyboard.SetActive(false);
        if (input != null)
        {
            input.readOnly = originalReadOnly;
        }
        if (panel != null)
        {
            panel.sizeDelta = panelSize;
        }
        foreach (KeyValuePair<RectTransform, Vector2> original in positions)
        {
            if (original.Key != null)
            {
                original.Key.anchoredPosition = original.Value;
            }
        }
        positions.Clear();
        // The placeholder prompt text goes back to its normal wording.
        TMP_Text prompt = panel != null ? panel.Find("Keyboard Typing Hint/Typing Prompt")?.GetComponent<TMP_Text>() : null;
        if (prompt != null)
        {
            prompt.text = "Type your title";
        }
        if (eventSystem != null)
        {
            eventSystem.sendNavigationEvents = originalNavigation;
        }
        eventSystem = null;
    }

    private void CreateKeyboard()
    {
        keyboard = new GameObject("Controller Title Keyboard", typeof(RectTransform));
        keys.Clear();
        keyboard.transform.SetParent(panel, false);
        // Rows sit at y 88, 44, 0, -44 and -88. Letter keys are 48 wide on a 54 step, so 10 keys
        // have centres from -243 to 243. Command keys are 102 wide on a 110 step, from -220 to
        // 220.
        keyboard.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, 224f);
        for (int r = 0; r < 5; r++)
        {
            List<Button> buttons = new List<Button>();
            keys.Add(buttons);
            int count = r < 4 ? rows[r].Length : commands.Length;
            float width = r < 4 ? 48f : 102f;
            float spacing = r < 4 ? 54f : 110f;
            for (int c = 0; c < count; c++)
            {
                // These per-iteration copies give each click listener its own row and column.
                int keyRow = r;
                int keyColumn = c;
                GameObject holder = new GameObject(
                    $"Key {r}-{c}", typeof(RectTransform), typeof(Image), typeof(Button));
                holder.transform.SetParent(keyboard.transform, false);
                RectTransform rect = holder.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(width, 38f);
                rect.anchoredPosition = new Vector2((c - (count - 1) * 0.5f) * spacing, 88f - r * 44f);
                Image image = holder.GetComponent<Image>();
                image.sprite = Resources.Load<Sprite>("UI/HomeEditorControlPill");
                image.type = Image.Type.Sliced;
                Button button = holder.GetComponent<Button>();
                // Built-in navigation and transitions are off, so the highlight comes only from
                // the colors set in RefreshKeys.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() => PressKey(keyRow, keyColumn));
                buttons.Add(button);
                TextMeshProUGUI label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI))
                    .GetComponent<TextMeshProUGUI>();
                label.transform.SetParent(holder.transform, false);
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
                label.font = Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
                label.fontSize = 24f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
            }
        }
    }

    /// <summary>Tests/D-pad navigation without overruning empty keys on the short Save row.</summary>
    public void Navigate(int horizontal, int vertical)
    {
        if (!IsOpen)
        {
            return;
        }
        if (vertical != 0)
        {
            // Vertical moves wrap; for example, pressing up on row 0 gives (0-1+5)%5 = 4, the
            // command row. The column is clamped, so column 9 becomes 4 (Cancel).
            row = (row + vertical + keys.Count) % keys.Count;
            column = Mathf.Min(column, keys[row].Count - 1);
        }
        if (horizontal != 0)
        {
            // Horizontal moves wrap within the current row's length.
            column = (column + horizontal + keys[row].Count) % keys[row].Count;
        }
        RefreshKeys();
    }

    /// <summary>Activates the highlighted key as a clicked control would.</summary>
    public void PressSelected()
    {
        PressKey(row, column);
    }

    private void PressKey(int r, int c)
    {
        if (!IsOpen)
        {
            return;
        }
        // A key clicked with the mouse also moves the highlight onto it.
        row = r;
        column = c;
        if (r < 4)
        {
            char letter = rows[r][c];
            // Letters are stored in uppercase and lowered unless Shift is on; digits and
            // punctuation don't change.
            Append(upper ? letter.ToString() : char.ToLowerInvariant(letter).ToString());
        }
        else
        {
            switch (commands[c])
            {
                case "Shift": upper = !upper; break;
                case "Space": Append(" "); break;
                // Back deletes one character and does nothing on empty text.
                case "Back": if (input.text.Length > 0) input.text = input.text.Substring(0, input.text.Length - 1); break;
                case "Save": save?.Invoke(); break; // Bank/Close may destroy this keyboard.
                case "Cancel": cancel?.Invoke(); break; // Closes through this component.
            }
        }
        // A save callback can close the whole modal, destroying the keyboard we are about to restyle.
        if (IsOpen)
        {
            RefreshKeys();
        }
    }

    private void Append(string text)
    {
        // Appending stops at 40 characters, and Back is the only way to shorten the text.
        if (input.text.Length < 40)
        {
            input.text += text;
        }
    }

    private void RefreshKeys()
    {
        for (int r = 0; r < keys.Count; r++)
        {
            for (int c = 0; c < keys[r].Count; c++)
            {
                Button button = keys[r][c];
                // The highlighted key is blue, and every other key is dark brown.
                button.GetComponent<Image>().color = r == row && c == column
                    ? new Color(0.2549f, 0.4117f, 0.8824f)
                    : new Color(0.24f, 0.21f, 0.18f);
                // Labels are rewritten on every refresh, so toggling Shift changes the case shown
                // on every letter key.
                button.GetComponentInChildren<TMP_Text>().text = r < 4
                    ? (upper ? rows[r][c].ToString() : char.ToLowerInvariant(rows[r][c]).ToString())
                    : commands[c];
            }
        }
    }

    private void Update()
    {
        // While paused, the keyboard stays open but ignores all input.
        if (!IsOpen || CardenPauseMenu.IsPaused)
        {
            return;
        }
        Gamepad pad = ConnectedController;
        if (pad == null)
        {
            // Losing the pad closes the keyboard, which restores the field's read-only state, and
            // then gives the field focus for ordinary typing.
            Close();
            input.ActivateInputField();
            input.Select();
            return;
        }

        // Bound Accessibility keys, while retaining hard-coded pad South/East and D-pad fallback.
        InputActionAsset runtime = ActionMapManager.Instance?.RuntimeActions;
        InputAction selectAction = runtime?.FindAction("FieldGuideMap/Select", false);
        InputAction exitAction = runtime?.FindAction("FieldGuideMap/Exit", false);
        // The bound Select action is used when it exists and is enabled; otherwise the pad's South
        // button is read directly.
        bool holdingSelect = selectAction != null && selectAction.enabled
            ? selectAction.IsPressed()
            : pad.buttonSouth.isPressed;
        if (!armed)
        {
            // Swallow the A that opened the keyboard; intentionally not D-pad, whose direction chooses S.
            if (!holdingSelect)
            {
                armed = true;
            }
            return;
        }
        // Exit triggers the cancel callback and returns at once, so no navigation or press follows
        // in that frame.
        if (exitAction != null && exitAction.enabled
            ? exitAction.WasPressedThisFrame()
            : pad.buttonEast.wasPressedThisFrame)
        {
            cancel?.Invoke();
            return;
        }
        // The D-pad wins; the left stick is read only when the D-pad is near zero (squared length
        // under 0.1).
        Vector2 digital = pad.dpad.ReadValue();
        if (digital.sqrMagnitude < 0.1f)
        {
            digital = pad.leftStick.ReadValue();
        }
        // The dominant axis wins, with a 0.55 threshold, and y is negated because a higher row
        // index sits lower on screen. For example, stick (0.3, 0.7) gives (0, -1), one row up;
        // equal axes fall to the vertical branch.
        Vector2Int direction = Mathf.Abs(digital.x) > Mathf.Abs(digital.y)
            ? new Vector2Int(Mathf.Abs(digital.x) >= 0.55f ? (int)Mathf.Sign(digital.x) : 0, 0)
            : new Vector2Int(0, Mathf.Abs(digital.y) >= 0.55f ? -(int)Mathf.Sign(digital.y) : 0);
        // Releasing the input resets the hold, so the next push moves at once.
        if (direction == Vector2Int.zero)
        {
            heldDirection = Vector2Int.zero;
        }
        else if (direction != heldDirection || Time.unscaledTime >= nextMove)
        {
            // A new direction moves at once, then repeats after 0.30 s and every 0.11 s after
            // that.
            bool first = direction != heldDirection;
            Navigate(direction.x, direction.y);
            heldDirection = direction;
            nextMove = Time.unscaledTime + (first ? 0.30f : 0.11f);
        }
        // This component polls the device directly, so bound/hard-coded South must stay mutually exclusive too.
        if (selectAction != null && selectAction.enabled
            ? selectAction.WasPressedThisFrame()
            : pad.buttonSouth.wasPressedThisFrame)
        {
            PressSelected();
        }
    }

    private void OnDisable()
    {
        // Disabling the component restores the field, the panel and EventSystem navigation through
        // Close.
        Close();
    }
}
