using DG.Tweening;
using UnityEngine;

/// <summary>
/// Pops the target in from zero scale to 0.8 over half a second.
/// </summary>
public class dialogAnim : MonoBehaviour
{
    public GameObject targetObject;

    void Start()
    {
        
    }

    public void dialogAnimationStart()
    { 
        if (targetObject != null)
        {
            //scale target object to 0, to simulate - on playing animation
            targetObject.transform.localScale = Vector3.zero;
            
            // DOTween Sequence to animate dialog Panel
            Sequence sq1 = DOTween.Sequence();

            //target object = targetObject, go to vector3 .8 over half a second
            Tween myTween1 = targetObject.transform.DOScale(new Vector3(0.8f, 0.8f, .8f), 0.5f);

            sq1.Append(myTween1);
            Debug.Log("Animation started");

        }
        else
        {
            Debug.LogWarning("Target Object not assigned.");
        }

    }


}
