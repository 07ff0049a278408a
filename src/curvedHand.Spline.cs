/*
 * Lays out the cards in handCards along a spline, centring them around the spline's midpoint (0.5)
 * with a fixed step of 1 / maxHandSize. Each card tweens over 0.25 s to the spline position and to
 * a rotation built from the spline's up vector and tangent. The early exit checks the child count
 * of CardHandsLogicScript, not handCards.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

public class curvedHand : MonoBehaviour
{
    public CardHandsLogic CardHandsLogicScript;
    [SerializeField] private int maxHandSize;
    [SerializeField] private GameObject cardPrefab;
    [SerializeField] private SplineContainer splineContainer;
    [SerializeField] private Transform spawnPoint;
    private List<GameObject> handCards = new List<GameObject>();



    public void UpdateCardPositions()
    {
        if (CardHandsLogicScript.childObjects.Length == 0)
        {
            return;
        }
        // Example: maxHandSize 10 and 3 cards gives a spacing of 0.1 and a first position of 0.5 -
        // 2 * 0.1 / 2 = 0.4, so cards sit at 0.4, 0.5 and 0.6.
        float cardSpacing = 1f / maxHandSize;
        float firstCardPosition = 0.5f - (handCards.Count - 1) * cardSpacing / 2;
        Spline spline = splineContainer.Spline;
        for (int i = 0; i < handCards.Count; i++)
        {
            float cardPosition = firstCardPosition + i * cardSpacing;
            Vector3 splinePosition = spline.EvaluatePosition(cardPosition);
            Vector3 forward = spline.EvaluateTangent(cardPosition);
            Vector3 up = spline.EvaluateUpVector(cardPosition);
            Vector3 right = Vector3.Cross(up, forward).normalized;

            // The card's forward axis points along the spline's up vector and its own up along the
            // computed right, so cards lie flat and turn with the curve.
            Quaternion rotation = Quaternion.LookRotation(up, right);

            handCards[i].transform.DOMove(splinePosition, 0.25f);
            handCards[i].transform.DOLocalRotateQuaternion(rotation, 0.25f);
        }
    }
}
