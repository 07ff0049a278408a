/*
 * Records an already placed wall map in the saved layout under a key, doing so once per key
 * through a "<key>.MapCardMigrated" flag. If the save parses and lacks the map's card id, an entry
 * is appended at the map's current transform, mounted on the back wall. The flag is set even when
 * no save exists.
 */
using System.Linq;
using UnityEngine;

public static class HQEditorMap
{
    public static bool IsMap(CardID card)
    {
        return card != null && card.editorPrefab != null && card.editorPrefab.name == "EditorWallMap";
    }

    public static void MigrateLayout(ZoneEditor zone, string key)
    {
        string migrationKey = key + ".MapCardMigrated";
        if (CardenSave.HasKey(migrationKey))
        {
            return;
        }
        // Only the first placed map is migrated.
        GameObject existing = zone.placedObjects.FirstOrDefault(o => o != null && IsMap(o.GetComponent<PlacedObject>()?.cardID));
        if (existing == null)
        {
            return;
        }
        if (CardenSave.HasKey(key))
        {
            HomeEditorSaveData data;
            try
            {
                data = JsonUtility.FromJson<HomeEditorSaveData>(CardenSave.GetString(key, ""));
            }
            catch (System.ArgumentException)
            {
                // Unparsable JSON returns before the flag is set, so a later call retries.
                return;
            }
            if (data?.placedObjects == null)
            {
                return;
            }
            CardID card = existing.GetComponent<PlacedObject>().cardID;
            if (!data.placedObjects.Any(p => p != null && p.cardID == card.idNumber))
            {
                data.placedObjects.Add(new PlacedObjectData
                {
                    cardID = card.idNumber,
                    position = existing.transform.position,
                    rotation = existing.transform.eulerAngles,
                    scale = existing.transform.lossyScale,
                    wallMounted = true,
                    wallView = HomeEditorManager.WallView.Back,
                });
                CardenSave.SetString(key, JsonUtility.ToJson(data));
            }
        }
        CardenSave.SetInt(migrationKey, 1);
        CardenSave.RequestCheckpoint();
    }
}
