using UnityEngine;

/// <summary>Artwork of the card that floats on the water at the end of the boat departure shot.</summary>
public sealed class BoatDepartureEndCardAssets : ScriptableObject
{
    public Sprite card;
}
