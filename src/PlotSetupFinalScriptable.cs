/*
 * Holds one plot's planting state as a shared asset, so every component referencing the same asset
 * sees the same slots and flags. GetNextFreeSlot finds the first empty slot, and RegisterCrop
 * fills a chosen slot and bumps filledAmount. Reaching maxFill sets isLocked, which blocks further
 * planting until ClearAllCrops resets the slots and flags. GetHarvestCard maps each crop type to
 * its reward card.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PlotSetupFinal", menuName = "ScriptableObjects/Plot/Final Setup")]
public class PlotSetupFinalScriptable : ScriptableObject
{
    [Header("Harvest Rewards")]
    public CardID carrotHarvest;
    public CardID mushroomHarvest;
    public CardID pepperHarvest;

    [Header("Timing")]
    public float lockDuration = 60f;

    [Header("State")]
    public bool isLocked;

    public int filledAmount;
    [Header("Capacity")]
    public int maxFill = 6;

    public bool canHarvest;
    public bool isDry;

    [Header("Water")]
    public float currentWaterLevel = 100f;

    [Header("Planted Crops (Runtime)")]
    public CropType[] plantedCrops = new CropType[6];

    public CardID GetHarvestCard(CropType crop)
    {
        switch (crop)
        {
            case CropType.Carrot: return carrotHarvest;
            case CropType.Mushroom: return mushroomHarvest;
            case CropType.Pepper: return pepperHarvest;
            // CropType.None or any unmapped crop yields no reward card.
            default: return null;
        }
    }
    public bool HasFreeSlot()
    {
        return GetNextFreeSlot() != -1;
    }
    public int GetNextFreeSlot()
    {
        // Locked, awaiting harvest or already full plots report -1, which makes HasFreeSlot false.
        if (isLocked || canHarvest || plantedCrops == null || filledAmount >= maxFill)
            return -1;
        // Bounding by both values avoids indexing past the array; with maxFill 8 and six slots,
        // only indices 0–5 are scanned.
        int slotsToCheck = Mathf.Min(maxFill, plantedCrops.Length);
        for (int i = 0; i < slotsToCheck; i++)
        {
            if (plantedCrops[i] == CropType.None)
                return i;
        }

        return -1;
    }
    public void RegisterCrop(int slotIndex, CropType crop)
    {
        if (isLocked || canHarvest || crop == CropType.None || plantedCrops == null)
            return;
        int slotsToCheck = Mathf.Min(maxFill, plantedCrops.Length);

        if (slotIndex < 0 || slotIndex >= slotsToCheck)
            return;
        // Occupied slots are refused, so filledAmount counts only distinct filled slots.
        if (plantedCrops[slotIndex] != CropType.None)
            return;
        if (filledAmount >= maxFill)
            return;
        plantedCrops[slotIndex] = crop;
        filledAmount++;
        // With maxFill 6, the sixth crop raises filledAmount to 6 and locks the plot.
        if (filledAmount >= maxFill)
        {
            isLocked = true;
        }
    }

    public CropType GetCropAtSlot(int index)
    {
        // Out-of-range indices return None instead of throwing.
        if (index < 0 || index >= plantedCrops.Length)
            return CropType.None;

        return plantedCrops[index];
    }

    public void ClearAllCrops()
    {
        for (int i = 0; i < plantedCrops.Length; i++)
            plantedCrops[i] = CropType.None;

        filledAmount = 0;
        isLocked = false;
        canHarvest = false;
    }
}
