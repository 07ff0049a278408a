/*
 * Shows a small two-button panel, Hide quest or Skip quest, for a quest that
 * CecilQuestSkip.CanSkip accepts, and takes over input while it is visible. Show first records the
 * selected object, time scale, cursor state, the player's move and look flags, whether
 * ActionMapManager is enabled, every enabled InputAction and every other enabled input module,
 * then turns them off and pauses time. A button, Escape, J or the gamepad east button leads to
 * Close. Close hides the panel and starts a coroutine that waits for the confirm and cancel inputs
 * to be released, then Restore puts every recorded value back. OnDisable and OnDestroy also call
 * Restore.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

// A tiny, deliberately finite accessibility panel for Cecil's actionable first
// personal quest. It owns time and normal inputs while open; opening and closing
// write no save data, because the panel is UI scale rather than story progress.
public sealed class CecilQuestOptions : MonoBehaviour
{
	private GameObject panel;
	private QuestSO quest;
	private PinnedQuestTracker owner;
	private InputSystemUIInputModule pointer;
	private EventSystem events;
	private GameObject previousSelection;
	private float previousScale;
	private bool previousMove;
	private bool previousLook;
	private bool previousCursor;
	private bool previousMapEnabled;
	private CursorLockMode previousLock;
	/// <summary>
	/// True from Show until Restore runs. Restore returns early while it is false, so a second
	/// Restore does nothing.
	/// </summary>
	private bool acquired;
	private bool closing;
	/// <summary>
	/// Update ignores this frame, so a key read in the same frame as Show cannot close the panel at
	/// once.
	/// </summary>
	private int openedFrame;
	private readonly List<InputAction> previousActions = new List<InputAction>();
	private readonly List<BaseInputModule> previousModules = new List<BaseInputModule>();

	public static bool IsOpen { get; private set; }

	public void Show(PinnedQuestTracker tracker, QuestSO selected, RectTransform anchor, TMP_FontAsset font)
	{
		// If the panel is already open, the quest cannot be skipped, or there is no current
		// EventSystem, nothing is recorded or changed.
		if (IsOpen || !CecilQuestSkip.CanSkip(selected) || EventSystem.current == null)
		{
			return;
		}

		owner = tracker;
		quest = selected;
		// The panel is built once and reused; later calls only reattach the owner and quest.
		if (panel == null)
		{
			Build(anchor, font);
		}

		events = EventSystem.current;
		previousSelection = events.currentSelectedGameObject;
		previousScale = Time.timeScale;
		previousLock = Cursor.lockState;
		previousCursor = Cursor.visible;
		playerMovement move = playerMovement.Instance;
		previousMove = move != null && move.CanMove;
		previousLook = move != null && move.CanLook;
		previousMapEnabled = ActionMapManager.Instance != null && ActionMapManager.Instance.enabled;
		previousActions.Clear();
		// Only actions enabled at this moment are listed, so Restore enables exactly these and no
		// others.
		previousActions.AddRange(InputSystem.ListEnabledActions());
		foreach (InputAction action in previousActions)
		{
			action.Disable();
		}

		// A trusted local prompt must respond from the mouse or controller even
		// if the player last used a keyboard over the world map. Its ordinary
		// EventSystem and InputActions are reversibly hidden; the option scene
		// still owns no persistent origin/action asset.
		previousModules.Clear();
		if (pointer == null)
		{
			// Added to the EventSystem's object on first use and kept disabled except while the
			// panel is visible.
			pointer = events.gameObject.AddComponent<InputSystemUIInputModule>();
			pointer.enabled = false;
			pointer.AssignDefaultActions();
			pointer.deselectOnBackgroundClick = false;
		}
		foreach (BaseInputModule module in events.GetComponents<BaseInputModule>())
		{
			// The pointer module is left out, so Restore never turns it back on with the other
			// modules.
			if (module != pointer && module.enabled)
			{
				previousModules.Add(module);
				module.enabled = false;
			}
		}
		if (ActionMapManager.Instance != null)
		{
			ActionMapManager.Instance.enabled = false;
		}

		if (move != null)
		{
			move.CanMove = false;
			move.CanLook = false;
		}

		// IsOpen is static and is shared by every instance, so only one panel can hold input at a
		// time.
		IsOpen = acquired = true;
		closing = false;
		openedFrame = Time.frameCount;
		Time.timeScale = 0f;
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
		panel.SetActive(true);
		panel.transform.SetAsLastSibling();
		pointer.enabled = true;
		// Picks the first Button child, which is Hide quest because Build creates it first, giving
		// controller navigation a starting point.
		events.SetSelectedGameObject(panel.GetComponentInChildren<Button>().gameObject);
		CardenUiSfx.OpenDialog();
	}

	private void Build(RectTransform anchor, TMP_FontAsset font)
	{
		panel = new GameObject("Quest options", typeof(RectTransform), typeof(Image));
		panel.layer = anchor.gameObject.layer;
		panel.transform.SetParent(anchor, false);
		RectTransform root = (RectTransform)panel.transform;
		root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
		root.anchoredPosition = new Vector2(12f, -44f);
		// Width is capped at 252. For example, an anchor 200 wide gives 176; an anchor 300 wide
		// gives 252.
		root.sizeDelta = new Vector2(Mathf.Min(252f, anchor.rect.width - 24f), 100f);
		panel.GetComponent<Image>().color = new Color(0.94f, 0.91f, 0.82f);
		Button(root, "Hide quest", font, 0, () => Choose(false));
		Button(root, "Skip quest", font, 1, () => Choose(true));
		panel.SetActive(false);
	}

	private void Button(RectTransform parent, string caption, TMP_FontAsset font, int index, UnityEngine.Events.UnityAction action)
	{
		GameObject button = new GameObject(caption, typeof(RectTransform), typeof(Image), typeof(Button));
		button.layer = parent.gameObject.layer;
		button.transform.SetParent(parent, false);
		RectTransform r = (RectTransform)button.transform;
		r.anchorMin = new Vector2(0f, 1f);
		r.anchorMax = Vector2.one;
		r.pivot = new Vector2(0.5f, 1f);
		// Index 0 spans from 6 to 48 below the top edge and index 1 from 52 to 94, so each button
		// is 42 tall with a 4-unit gap and both fit in the 100-unit panel.
		r.offsetMin = new Vector2(6f, -48f - index * 46f);
		r.offsetMax = new Vector2(-6f, -6f - index * 46f);
		Image image = button.GetComponent<Image>();
		image.color = new Color(0.98f, 0.96f, 0.9f);
		Button b = button.GetComponent<Button>();
		b.targetGraphic = image;
		ColorBlock colors = b.colors;
		colors.selectedColor = colors.highlightedColor = new Color(0.79f, 0.85f, 0.65f);
		b.colors = colors;
		b.onClick.AddListener(action);

		GameObject label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = button.layer };
		label.transform.SetParent(button.transform, false);
		TMP_Text text = label.GetComponent<TMP_Text>();
		text.font = font;
		text.text = caption;
		text.fontSize = 24f;
		text.color = new Color(0.32f, 0.23f, 0.16f);
		text.alignment = TextAlignmentOptions.Center;
		text.raycastTarget = false;
		text.enableAutoSizing = true;
		text.fontSizeMin = 16f;
		text.fontSizeMax = 24f;
		text.rectTransform.anchorMin = Vector2.zero;
		text.rectTransform.anchorMax = Vector2.one;
		text.rectTransform.offsetMin = new Vector2(8f, 2f);
		text.rectTransform.offsetMax = new Vector2(-8f, -2f);
	}

	private void Update()
	{
		if (!acquired || closing || Time.frameCount == openedFrame)
		{
			return;
		}
		Keyboard keyboard = Keyboard.current;
		Gamepad gamepad = Gamepad.current;
		// The panel also closes itself if the quest stops being skippable while it is open.
		if (!CecilQuestSkip.CanSkip(quest) || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
			|| (keyboard != null && keyboard.jKey.wasPressedThisFrame)
			|| (gamepad != null && gamepad.buttonEast.wasPressedThisFrame))
		{
			Close();
		}
	}

	private void Choose(bool skip)
	{
		// Ignores a second click that arrives after closing has begun.
		if (closing)
		{
			return;
		}
		if (skip)
		{
			// A refused skip plays the denied sound and closes without the confirm sound.
			if (!CecilQuestSkip.Skip(quest))
			{
				CardenUiSfx.Denied();
				Close();
				return;
			}
			CardenUiSfx.Confirm();
		}
		else
		{
			owner.CollapseDirect();
		}
		Close();
	}

	// A common command may press Confirm on this same frame. Apply its natural
	// result beneath the closing panel and release only after that release ends.
	public void Close()
	{
		if (!acquired || closing)
		{
			return;
		}
		closing = true;
		// Time stays paused and input stays disabled here; only the coroutine's Restore gives them
		// back.
		panel.SetActive(false);
		pointer.enabled = false;
		StartCoroutine(ReleaseAfterInput());
	}

	private IEnumerator ReleaseAfterInput()
	{
		// Skips the current frame first, so the press that triggered Close is still seen as held.
		yield return null;
		// Waits while Enter, Escape, J, gamepad south or east, or the left mouse button is held,
		// so that press does not reach the input restored afterwards.
		while ((Keyboard.current != null && (Keyboard.current.enterKey.isPressed || Keyboard.current.escapeKey.isPressed || Keyboard.current.jKey.isPressed))
			|| (Gamepad.current != null && (Gamepad.current.buttonSouth.isPressed || Gamepad.current.buttonEast.isPressed))
			|| (Mouse.current != null && Mouse.current.leftButton.isPressed))
		{
			yield return null;
		}
		Restore();
	}

	private void Restore()
	{
		if (!acquired)
		{
			return;
		}
		// Both flags are cleared before anything else is restored, so a nested call returns early.
		acquired = IsOpen = false;
		if (pointer != null)
		{
			pointer.enabled = false;
		}
		foreach (BaseInputModule module in previousModules)
		{
			if (module != null)
			{
				module.enabled = true;
			}
		}
		if (ActionMapManager.Instance != null)
		{
			ActionMapManager.Instance.enabled = previousMapEnabled;
		}
		foreach (InputAction action in previousActions)
		{
			action.Enable();
		}
		playerMovement move = playerMovement.Instance;
		if (move != null)
		{
			move.CanMove = previousMove;
			move.CanLook = previousLook;
		}
		Cursor.lockState = previousLock;
		Cursor.visible = previousCursor;
		Time.timeScale = previousScale;
		if (events != null)
		{
			// Selection is put back last, after the original input modules are enabled again.
			events.SetSelectedGameObject(previousSelection);
		}
	}

	private void OnDisable()
	{
		// Disabling the component stops a running release coroutine, so the panel is hidden and
		// input is restored here directly.
		if (panel != null)
		{
			panel.SetActive(false);
		}
		Restore();
	}

	private void OnDestroy()
	{
		Restore();
		if (pointer != null)
		{
			// Removes the pointer module that Show added to the EventSystem's object.
			Destroy(pointer);
		}
		if (panel != null)
		{
			Destroy(panel);
		}
	}
}
