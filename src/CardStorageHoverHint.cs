using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The prompt over a storage box the player aims at: a press opens it, a hold carries it. Drawn on
/// its own overlay canvas just above the box's top on screen; built lazily on first show.
/// </summary>
public sealed class CardStorageHoverHint : IDisposable
{
    GameObject root;
    TextMeshProUGUI label;

    public bool Visible => root != null && root.activeSelf;

    public void Show(CardStorageBox owner, bool visible)
    {
        Camera camera = Camera.main;
        // The prompt hides when the box is behind the camera.
        Vector3 top = Vector3.zero;
        if (visible && camera != null)
        {
            Bounds bounds = owner.GetComponent<CardStorageLid>()?.BodyBounds
                ?? (owner.TryGetComponent(out Renderer renderer) ? renderer.bounds : new Bounds(owner.transform.position, Vector3.one * .65f));
            top = camera.WorldToScreenPoint(new Vector3(bounds.center.x, bounds.max.y + .12f, bounds.center.z));
        }
        visible &= camera != null && top.z > 0f;
        if (visible && root == null) Build();
        if (root == null) return;
        if (root.activeSelf != visible) root.SetActive(visible);
        if (!visible) return;
        bool gamepad = PlayerInput.all.Count > 0 && PlayerInput.all[0].currentControlScheme == "Gamepad";
        string open = DemoKeyboardInput.Hint("DefaultMap/Interact", "OPEN", gamepad);
        label.text = owner.IsPickupHoldInProgress ? "CARRYING..." : open + "\nHOLD   CARRY";
        label.rectTransform.position = new Vector3(top.x, top.y, 0f);
    }

    public void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    public void Dispose()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
    }

    void Build()
    {
        root = new GameObject("Card storage hover hint", typeof(RectTransform), typeof(Canvas));
        var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 100;
        label = new GameObject("Prompt", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(root.transform, false);
        label.rectTransform.pivot = new Vector2(.5f, 0f);
        label.rectTransform.sizeDelta = new Vector2(420, 110);
        label.fontSize = 30; label.alignment = TextAlignmentOptions.Bottom;
        label.color = Color.white; label.raycastTarget = false;
        var existing = UnityEngine.Object.FindAnyObjectByType<TMP_Text>(); if (existing != null && existing != label) label.font = existing.font;
    }
}
