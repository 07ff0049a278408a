/*
 * Keeps a tree's chop progress display hidden: the canvas, bubble sprite and slider components are
 * switched off on Awake, on each enable, and whenever Configure assigns new references.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class TreeChopProgress : MonoBehaviour
{
    [SerializeField] breakableLogic tree; [SerializeField] SpriteRenderer bubble; [SerializeField] Slider slider;
    public void Configure(breakableLogic owner, SpriteRenderer icon, Slider bar) { tree = owner; bubble = icon; slider = bar; HidePresentation(); }
    void Awake() { HidePresentation(); }
    void OnEnable() { HidePresentation(); }
    public void HidePresentation()
    {
        var canvas = GetComponent<Canvas>(); if (canvas != null) canvas.enabled = false;
        if (bubble != null) bubble.enabled = false;
        if (slider != null) slider.enabled = false;
    }
}
