/*
 * Inspector asset holding a hunger cap and the seconds of walking or sprinting per lost point.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HungerSettings", menuName = "Systems/HungerSettings")]
public class hungerData : ScriptableObject
{
    public float maxHunger = 100f;
    public float hungerDecayRateWalking = 30f; //seconds
    public float hungerDecayRateSprinting = 20f; // seconds


}
