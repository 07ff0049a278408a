/*
 * Hides each listed object on start, then a coroutine reveals them one at a time in list order
 * after an initial wait, pausing after each reveal; null entries are skipped but still take their
 * pause.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CamSwitcher : MonoBehaviour
{
    [SerializeField]
    private List<GameObject> objectsToShow = new List<GameObject>();

    [SerializeField]
    private float startDelay = 30f;
    [SerializeField]
    private float normalDelay = 9f;
    [SerializeField]
    private float specialDelay = 15f;

    private void Start()
    {
        for (int i = 0; i < objectsToShow.Count; i++)
        {
            if (objectsToShow[i] != null)
            {
                objectsToShow[i].SetActive(false);
            }
        }
        StartCoroutine(ShowSequence());
    }

    private IEnumerator ShowSequence()
    {
        yield return new WaitForSeconds(startDelay);

        for (int i = 0; i < objectsToShow.Count; i++)
        {
            if (objectsToShow[i] != null)
            {
                objectsToShow[i].SetActive(true);
            }

            // With the default delays the objects appear at 30, 39, 48, 57 and 66 seconds, then
            // the pause after the fifth object (index 4) is 15 s, so the sixth appears at 81 s.
            if (i == 4)
            {
                yield return new WaitForSeconds(specialDelay);
            }
            else
            {
                yield return new WaitForSeconds(normalDelay);
            }
        }
    }
}
