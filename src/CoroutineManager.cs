/*
 * Lazily creates one persistent host object that runs coroutines for callers that are not
 * MonoBehaviours.
 */
using UnityEngine;

public class CoroutineManager : MonoBehaviour
{
    private static CoroutineManager instance;

    public static CoroutineManager Instance
    {
        get
        {
            // Unity's null check is also true for a destroyed host, so a new one is built.
            if (instance == null)
            {
                GameObject obj = new GameObject("CoroutineManager");
                instance = obj.AddComponent<CoroutineManager>();
                DontDestroyOnLoad(obj);
            }

            return instance;
        }
    }

    public void RunCoroutine(System.Collections.IEnumerator coroutine)
    {
        StartCoroutine(coroutine);
    }
}
