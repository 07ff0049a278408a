/*
 * Tracks a water can's fill level from zero to Capacity. Each successful refill or use is written
 * under SaveKey through CardenSave, and RestoreContents reads it back.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WaterCanStorage", menuName = "Scriptable Objects/WaterCanStorage")]
public class WaterCanStorage : ScriptableObject
{
    public const int Capacity = 3;
    public const string SaveKey = "WaterCan.v1.Contents";

    [Range(0, Capacity)]
    public int currentWaterLevel = 0;

    public bool TryRefillOne()
    {
        // Clamping first keeps a level edited out of range from slipping past the full or empty
        // checks below.
        Normalize();
        if (currentWaterLevel >= Capacity) return false;
        currentWaterLevel++;
        DemoSystemTrials.Record("refill");
        SaveContents();
        return true;
    }

    public bool TryConsumeOne()
    {
        Normalize();
        if (currentWaterLevel == 0) return false;
        currentWaterLevel--;
        SaveContents();
        return true;
    }

    public void RestoreContents()
    {
        // A missing key yields 0, an empty can, and a stored 7 loads as 3.
        currentWaterLevel = Mathf.Clamp(CardenSave.GetInt(SaveKey, 0), 0, Capacity);
    }

    void SaveContents()
    {
        CardenSave.SetInt(SaveKey, currentWaterLevel);
        CardenSave.Save();
    }

    public void Normalize() { currentWaterLevel = Mathf.Clamp(currentWaterLevel, 0, Capacity); }
    void OnEnable() { Normalize(); }
    void OnValidate() { Normalize(); }
}
