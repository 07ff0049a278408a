/*
 * Asset holding the list of help-sign entries. Lookups by ID or by name scan the array linearly
 * and return the first match. When nothing matches, they log a warning and return null;
 * GetMessageById substitutes a placeholder string instead.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HelpSignsData", menuName = "HelpSigns")]
public class HelpSignsSO : ScriptableObject
{
    [System.Serializable]
    public class HelpSignEntry
    {
        public string SignName;
        public int id;
        public Sprite DialogSignImage; //Image that appears in the dialog. 
        public Sprite DialogSignCard; //Image that appears in the learning card
        [TextArea]
        public string message;

    }

    public HelpSignEntry[] signs;

    public HelpSignEntry GetEntryById(int id)
    {
        // signs must be assigned. A duplicate ID resolves to its earliest entry.
        foreach (var entry in signs)
        {
            if (entry.id == id) return entry;
        }

        Debug.LogWarning("Missing HelpSignEntry for ID " + id);
        return null;
    }

    public string GetMessageById(int id)
    {
        var entry = GetEntryById(id);
        // Callers always get a string here, never null.
        return entry != null ? entry.message : "[Missing message]";
    }

    public HelpSignEntry GetEntryByName(string signName)
    {

        for (int i = 0; i < signs.Length; i++)
        {
            // The name comparison is exact and case-sensitive, and the first match wins.
            if (signs[i].SignName == signName) return signs[i];
        }

        Debug.LogWarning("Missing HelpSignEntry for name " + signName);
        return null;
    }
}
