using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the receipt as a fixed-size document, then scales the whole document
/// to fit the pause-screen area. This avoids reflowing the rendered invoice when resized.
/// </summary>
public sealed class PauseSettingsInvoiceFit : MonoBehaviour
{
    /// <summary>
    /// Guards against re-entry, since changing the scale can raise another dimensions-change
    /// callback while a fit is running.
    /// </summary>
    private bool fitting;

    private void OnEnable() => Fit();

    private void OnRectTransformDimensionsChange() => Fit();

    public void Fit()
    {
        if (fitting || transform.parent is not RectTransform parent)
            return;

        fitting = true;

        // Fits the fixed 600x940 page into 92% of the parent, e.g. a 1000x800 parent gives
        // min(1.53, 0.78) = 0.78.
        float fitScale = Mathf.Min(
            parent.rect.width * 0.92f / 600f,
            parent.rect.height * 0.92f / 940f);

        // The floor keeps the scale positive when the parent has zero size.
        transform.localScale = Vector3.one * Mathf.Max(0.01f, fitScale);

        fitting = false;
    }
}
