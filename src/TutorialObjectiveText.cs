/*
 * Rewrites known tutorial objective sentences into newline-separated single tasks, splits them
 * into an array, and checks some of those task lines against progress values. Tasks relies on
 * Separate's output, and IsComplete matches the exact lines Separate returns.
 */
using System;

/// <summary>
/// One line on screen should be one objective. Keep checklist strings
/// comma-separated (easy to diff) and render them as stacked lines.
/// </summary>
public static class TutorialObjectiveText
{
    public static string Separate(string message)
    {
        // A null message passes through, so Tasks turns null input into an empty array.
        if (string.IsNullOrWhiteSpace(message)) return message;
        // Matching ignores case and outer spaces, so " Collect 4 logs and 6 branches. " still
        // becomes two lines; any other wording is returned unchanged.
        switch (message.Trim().ToLowerInvariant())
        {
            case "place your crafting table and try crafting. visit cecil when you are ready.":
                return "Place your Crafting Table.\nCraft an item.\nVisit Cecil when you are ready.";
            case "unpack your suitcase and explore the island.":
                return "Unpack your suitcase.\nExplore the island.";
            case "collect 4 logs and 6 branches.":
                return "Collect 4 Logs.\nCollect 6 Branches.";
            case "jump off the planks, talk to cecil.":
                return "Jump off the planks.\nTalk to Cecil.";
            case "place loose items in the suitcase, then return upstairs.":
            // Both phrasings produce the same two-task text.
            case "pack all four loose items in the suitcase before returning upstairs.":
                return "Pack all four loose items in the suitcase.\nReturn upstairs.";
        }
        return message;
    }

    public static string[] Tasks(string message)
    {
        return Separate(message)?.Split('\n',
            StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
    }

    /// <summary>Known beach line already tied to authoritative progress.</summary>
    public static bool IsComplete(string task, int unpackStep,
        bool tablePlaced, int crafts)
    {
        // Comparison is exact and case-sensitive, so only the lines Separate writes match; every
        // other task reports false.
        switch (task)
        {
            // For example, unpackStep 6 is incomplete and 7 or above is complete.
            case "Unpack your suitcase.": return unpackStep >= 7;
            case "Place your Crafting Table.": return tablePlaced;
            case "Craft an item.": return crafts > 0;
        }
        return false;
    }
}
