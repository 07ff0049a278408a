/// <summary>
/// Numbered cue ids for CardenSfx.Play: each id plays the soundManager group "SFX" + id padded to
/// three digits (id 21 is group "SFX021").
/// </summary>
public static class CardenSfxId
{
    public const int AxeImpact = 21, FishingNibble = 33, FishingEscape = 39, Error = 65, GrillCookingLoop = 74, GrillTimerComplete = 76;
    public const int BambooWoodChop = 101, RockHit = 102, RockBreak = 103, NetMiss = 104, HandGrabGrass = 105,
        Gather = 106, Pickup = 107, CabinItemPickup = 108, WormCollect = 109, CardSwitchToHand = 110,
        CardSwitchToTool = 111, CardCollected = 112, PlantSeed = 113, PlantCropHalfway = 114,
        PlantCropFinished = 115, CropDryDeath = 116, CropDryWindGust = 117, WateringCanStart = 118,
        PlacementBlocked = 119, PortableStationOpen = 120, QuestUpdateMonetary = 121, TerminalClose = 122,
        FurniturePlace = 123, HQUpgradeComplete = 124, DockConstructionComplete = 125, BugEscapeSnap = 126,
        UIClick = 127, UIConfirm = 128;
}
