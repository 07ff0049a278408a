/*
 * Each time it is enabled, styles its Image as paper, using 88% of the Receipt Holder child's
 * height, or 73% of its own height without that child.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public sealed class SleepRecapPaperStack : MonoBehaviour
{
    void OnEnable()
    {
        Image panel = GetComponent<Image>();
        RectTransform holder = transform.Find("Receipt Holder") as RectTransform;
        PauseNoteStyle.ApplyPaper(panel, holder != null
            ? holder.rect.height * 0.88f
            : panel.rectTransform.rect.height * 0.73f, null);
    }
}
