/*
 * Fans the children of a hand container into an arc by tweening each card's anchored position and
 * z rotation with DOTween; each tween is linked to its card and is killed when the card is
 * destroyed.
 */
using UnityEngine;
using DG.Tweening;

public class CurvedHand : MonoBehaviour
{
    public float radius = 300f;
    public float angleSpread = 30f;
    public float animationDuration = 0.5f;

    public void AnimateHand(RectTransform handParent)
    {
        int cardCount = handParent.childCount;
        if (cardCount == 0)
        {
            Debug.Log("No cards found under hand parent.");
            return;
        }

        Debug.Log($"Animating {cardCount} cards...");

        // Angles are spread evenly from -angleSpread/2: with 4 cards and a spread of 30 the step
        // is 10, giving -15, -5, 5 and 15 degrees.
        float step = (cardCount > 1) ? angleSpread / (cardCount - 1) : 0f;
        float startAngle = -angleSpread / 2f;

        for (int i = 0; i < cardCount; i++)
        {
            RectTransform card = handParent.GetChild(i).GetComponent<RectTransform>();
            if (card == null)
                continue;

            float angle = startAngle + step * i;
            float rad = angle * Mathf.Deg2Rad;

            // Cards lie on a circle of the given radius; angle 0 lands at (0, -300) with the
            // default radius, and a card at -15 degrees gets a z rotation of 15.
            Vector2 targetPos = new Vector2(
                Mathf.Sin(rad) * radius,
                Mathf.Cos(rad) * -radius
            );

            float targetRotationZ = -angle;

            Debug.Log($"Card {i}: Pos {targetPos}, Rot Z {targetRotationZ}");

            card.DOAnchorPos(targetPos, animationDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy);

            card.DORotate(new Vector3(0f, 0f, targetRotationZ), animationDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(card.gameObject, LinkBehaviour.KillOnDestroy);
        }
    }
}
