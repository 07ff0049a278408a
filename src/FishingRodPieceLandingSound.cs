using UnityEngine;

/// <summary>
/// Plays one clear thud when a broken fishing-rod piece first lands. Rolling
/// and sliding contacts are deliberately ignored so it never becomes loop audio.
/// </summary>
public sealed class FishingRodPieceLandingSound : MonoBehaviour
{
    /// <summary>
    /// Stays false until Arm is called, so contacts before then make no sound.
    /// </summary>
    private bool armed;
    private bool landed;

    public void Arm() => armed = true;

    private void OnCollisionEnter(Collision collision)
    {
        if (!armed || landed || collision == null || Time.timeScale <= 0f)
            return;

        // Other rod pieces, the player and water points never trigger the sound.
        if (collision.collider.GetComponentInParent<FishingRodPieceLandingSound>() != null ||
            collision.collider.GetComponentInParent<playerMovement>() != null ||
            collision.collider.CompareTag("WaterPoint"))
            return;

        for (int i = 0; i < collision.contactCount; i++)
        {
            ContactPoint contact = collision.GetContact(i);
            // Contacts whose normal is less than about 75 degrees from straight up are walls or
            // undersides, not a landing.
            if (Vector3.Dot(contact.normal, Vector3.up) < 0.25f)
                continue;

            // Set before playing so later contacts, rolling or sliding, never replay the thud.
            landed = true;
            // Volume scales with impact speed: 0 gives 0.45, 2 gives about 0.73, 4 or more gives
            // 1.
            float volume = Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(collision.relativeVelocity.magnitude / 4f));
            CardenSfx.PlayGroup("RodPieceLand", contact.point, volume, Random.Range(0.95f, 1.05f));
            return;
        }
    }
}
