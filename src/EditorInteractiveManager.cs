/*
 * A singleton that reacts to a picked editor bush by swapping two of its child models for two
 * seconds, and that can hide every zone outline. HandleEditorBush claims any object tagged
 * Editor-Bush. When the object has at least three children, it starts a coroutine that shows child
 * 2, hides child 1 and plays the pick reaction, then swaps them back after the delay.
 */
using System.Collections;
using UnityEngine;

public class EditorInteractiveManager : MonoBehaviour
{
    public static EditorInteractiveManager Instance { get; private set; }

    private void Awake()
    {
        // A duplicate instance destroys its whole GameObject, not just this component.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
    }

    public bool HandleEditorBush(GameObject obj)
    {
        if (!obj.CompareTag("Editor-Bush")) return false;
        // Still returns true, so the caller treats a tagged bush as handled even when there are no
        // children to swap.
        if (obj.transform.childCount < 3) return true;

        GameObject child1 = obj.transform.GetChild(1).gameObject;
        GameObject child2 = obj.transform.GetChild(2).gameObject;
        // Starting only while child 1 is active means a pick during a running swap does not start
        // another one.
        if (child1 != null && child2 != null && child1.activeSelf)
            StartCoroutine(HideThenShow(child1, child2, 2f));
        return true;
    }

    private IEnumerator HideThenShow(GameObject child1, GameObject child2, float delay)
    {
        if (child1 == null || child2 == null) yield break;

        child2.SetActive(true);
        child1.SetActive(false);
        BushPickReaction.Play(child2.transform.parent.gameObject, child2.transform);

        yield return new WaitForSeconds(delay);

        // Either child may be destroyed during the wait, so both are checked again before
        // restoring.
        if (child1 != null && child2 != null)
        {
            child2.SetActive(false);
            child1.SetActive(true);
        }
    }

    public void HideAllZoneOutlines()
    {
        foreach (ZoneEditor zone in HomeEditorManager.Instance.allZones)
        {
            if (zone.Outline != null)
            {
                zone.Outline.SetActive(false);
            }
        }
    }
}
