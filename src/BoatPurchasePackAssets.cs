/*
 * Holds the sprites, card-back template and wrapper material for purchase packs, plus the mystery
 * pack price and the coin reward for each new card.
 */
using UnityEngine;

/// <summary>Artwork and tuning for the Boat's purchase packs.</summary>
public sealed class BoatPurchasePackAssets : ScriptableObject
{
    public Sprite cardBack;
    public CardID cardBackTemplate;
    public Sprite newCardStar;
    public Sprite whitePack;
    public Sprite packDetails;
    public Sprite packLogo;
    public Material holographicWrapper;
    [Min(1)]
    public int mysteryPackPrice = 20;
    [Min(0)]
    public int newCardCoinReward = 3;
}
