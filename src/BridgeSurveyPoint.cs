using UnityEngine;

/// <summary>
/// One of the bridge survey's marked viewpoints: a dashed circle the player stands in to take
/// that view's photo. Its marker shows while the survey still needs this view.
/// </summary>
public sealed class BridgeSurveyPoint : MonoBehaviour
{
    public BridgeSurveyQuest.View view;
    public float radius = 2.5f;
    public float height = 3f;
    public GameObject marker;
    float nextRefresh;

    void Update()
    {
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.5f;
        Refresh();
    }

    public bool Contains(Vector3 feet)
    {
        Vector3 offset = feet - transform.position;
        return new Vector2(offset.x, offset.z).sqrMagnitude <= radius * radius && Mathf.Abs(offset.y) <= height;
    }

    public void Refresh()
    {
        if (marker == null) return;
        bool needed = QuestUnlockProgress.Received(BridgeSurveyQuest.Quest) && !BridgeSurveyQuest.Complete
            && (BridgeSurveyQuest.Mask & (int)view) == 0;
        if (marker.activeSelf != needed) marker.SetActive(needed);
    }
}
