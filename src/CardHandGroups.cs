/*
 * Keeps named groups of card id numbers, stored as JSON under one save key and loaded on the first
 * lookup. On top of the stored groups it tracks two transient modes: one expanded group, and a
 * grouping session that drafts a selection from the current hand. Layout maps each hand view to a
 * slot. Later members of a non-expanded group stack under the slot of the group's first active
 * member, with rising depth, and views outside an expanded group get slot -1. Changes that alter
 * that mapping increment layoutVersion, which invalidates the cached arrays.
 */
using System.Collections.Generic;
using UnityEngine;

// Organisational hand groups do not own cards.  Members of a collapsed group
// share their leader's layout slot; while a group is expanded only its own
// members are laid out.  The layout projection is cached per layout version.
public sealed class CardHandGroups
{
    public const int MaxCardsPerGroup = 10;

    [System.Serializable] sealed class Group
    {
        public string name = "Group";
        public List<int> ids = new List<int>();
    }

    [System.Serializable] sealed class SaveData { public List<Group> groups = new List<Group>(); }
    public static readonly CardHandGroups Shared = new CardHandGroups();
    /// <summary>
    /// The whole SaveData is serialized and written again under this key after each stored change.
    /// </summary>
    const string SaveKey = "CardHandGroups.v1";
    SaveData data;
    Group expanded;
    /// <summary>
    /// cachedVersion starts at -1 while layoutVersion starts at 0, so the first Layout call never
    /// hits the cache.
    /// </summary>
    int layoutVersion;
    int cachedVersion = -1;
    RectTransform[] cachedViews;
    int[] cachedSlots;
    int[] cachedDepths;
    int cachedCount;
    List<RectTransform> groupingHand;

    /// <summary>
    /// Begin clears expanded, and this check also hides any expanded group while grouping is
    /// active.
    /// </summary>
    public bool HasExpandedGroup { get { return expanded != null && !IsGrouping; } }

    public bool ReturnFocused { get; set; }
    public bool NameFocused { get; set; }

    public bool IsEditing { get; private set; }

    public void BeginEditing()
    {
        // Editing needs an expanded group, and a repeated call does not replay the stamp sound.
        if (!HasExpandedGroup || IsEditing) return;
        IsEditing = true; CardenSfx.PlayLetterStampSelection();
    }

    public void EndEditing()
    {
        if (IsEditing) CardenSfx.PlayLetterStampSelection();
        IsEditing = false; NameFocused = false;
    }

    // Removing a card that leaves fewer than two members dissolves the group.
    public bool RemoveFromExpanded(CardID card)
    {
        // Remove returns false for a non-member, so nothing is played or saved in that case.
        if (!HasExpandedGroup || card == null || !expanded.ids.Remove(card.idNumber)) return false;
        CardenQueuedSfx.Play("LetterSlide");
        // For example, a two-member group that loses one card is dropped and collapsed; a larger
        // group stays and only its layout is refreshed.
        if (expanded.ids.Count < 2) { data.groups.Remove(expanded); Collapse(); }
        else { layoutVersion++; }
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data)); CardenSave.Save();
        return true;
    }

    public bool DissolveExpandedIfTooSmall(List<RectTransform> cards)
    {
        if (!HasExpandedGroup || cards == null) return false;
        // live holds the first qualifying id, and -1 means none has been seen. A second distinct
        // live id keeps the group. Zero or one distinct id dissolves it, so two views of the same
        // id still count as one.
        int live = -1;
        foreach (RectTransform view in cards)
        {
            if (view == null || !view.gameObject.activeSelf) continue;
            CardID card = Card(view);
            // Skips views that are inactive, have id 24, have no quantity left or are not members.
            if (card == null || card.idNumber == 24 || card.quantity <= 0 || !expanded.ids.Contains(card.idNumber)) continue;
            if (live < 0) live = card.idNumber;
            else if (card.idNumber != live) return false;
        }
        data.groups.Remove(expanded); Collapse();
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data)); CardenSave.Save();
        return true;
    }

    public void Collapse()
    {
        // Increments the version so members that were spread out stack again on the next Layout.
        expanded = null; ReturnFocused = false; NameFocused = false; IsEditing = false; layoutVersion++;
    }

    public bool InExpandedGroup(RectTransform view)
    {
        CardID card = Card(view);
        // && binds tighter than ||, so with no expanded group every view counts as inside and
        // Layout places them all.
        return !HasExpandedGroup || card != null && expanded.ids.Contains(card.idNumber);
    }

    public string ExpandedName
    {
        get { return expanded != null && !string.IsNullOrWhiteSpace(expanded.name) ? expanded.name : "Group"; }
    }

    public void RenameExpanded(string name)
    {
        if (expanded == null) return;
        // Null becomes empty, the text is trimmed and line breaks become spaces. A blank result is
        // rejected and the name is cut to 24 characters; an unchanged name skips both the save and
        // the sound.
        name = (name ?? "").Trim().Replace("\n", " ").Replace("\r", " ");
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Length > 24 ? name.Substring(0, 24) : name;
        if (expanded.name == name) return;
        expanded.name = name;
        CardenSave.SetString(SaveKey, JsonUtility.ToJson(data)); CardenSave.Save();
        CardenSfx.PlayLetterStampSelection();
    }

    public string CollapsedName(RectTransform view)
    {
        if (HasExpandedGroup) return null;
        CardID card = Card(view);
        Group group = card != null ? Find(card.idNumber) : null;
        // Returns the group's name, "Group" for a member of a group whose name is blank, and null
        // for an ungrouped card or while a group is expanded.
        return group != null && !string.IsNullOrWhiteSpace(group.name) ? group.name : group != null ? "Group" : null;
    }

    public int ExistingGroupPreviewCount(RectTransform view, List<RectTransform> hand)
    {
        CardID card = Card(view);
        Group group = card != null ? Find(card.idNumber) : null;
        // Counts active, in-stock views of the same group in hand order and remembers the first
        // one.
        if (group == null) return 0;
        int visible = 0; RectTransform first = null;
        foreach (RectTransform candidate in hand)
        {
            if (candidate == null || !candidate.gameObject.activeSelf) continue;
            CardID candidateCard = Card(candidate);
            if (candidateCard == null || candidateCard.quantity <= 0 || !group.ids.Contains(candidateCard.idNumber)) continue;
            if (first == null) first = candidate;
            visible++;
        }
        // Only the current top member carries this group's badge.
        if (first != view || visible < 2) return 0;
        // Only the first member reports a count. For example, five visible members make it report
        // min(4, 3) = 3.
        return Mathf.Min(visible - 1, 3);
    }

    public bool IsGrouping { get; private set; }
    readonly HashSet<int> eligible = new HashSet<int>(), draft = new HashSet<int>();
    string draftName = "Group";

    void Load()
    {
        // Later calls return here because data is already set.
        if (data != null) return;
        // A parse that throws ArgumentException or yields null ends with an empty SaveData.
        try { data = JsonUtility.FromJson<SaveData>(CardenSave.GetString(SaveKey, "")); }
        catch (System.ArgumentException) { }
        if (data == null) data = new SaveData();
        if (data.groups == null) data.groups = new List<Group>();
        // A group needs at least two members to be kept.
        data.groups.RemoveAll(g => g == null || g.ids == null || g.ids.Count < 2);
        // Trim groups that exceed the member limit and save the result.
        bool compacted = false;
        foreach (Group group in data.groups)
            if (group.ids.Count > MaxCardsPerGroup) { group.ids.RemoveRange(MaxCardsPerGroup, group.ids.Count - MaxCardsPerGroup); compacted = true; }
        if (compacted) { CardenSave.SetString(SaveKey, JsonUtility.ToJson(data)); CardenSave.Save(); }
    }

    static CardID Card(RectTransform view)
    {
        // Searches inactive children too. Unity's implicit bool conversion treats a destroyed view
        // or component as missing.
        cardInfo info = view ? view.GetComponentInChildren<cardInfo>(true) : null;
        return info ? info.cardID : null;
    }

    /// <summary>
    /// Returns the first group whose ids contain the card, loading the saved data first if needed.
    /// </summary>
    Group Find(int id) { Load(); return data.groups.Find(g => g.ids.Contains(id)); }

    void RefreshEligible()
    {
        // Rebuilt from the grouping hand on each Begin and Toggle: the ids of active, in-stock
        // cards other than id 24.
        eligible.Clear(); if (groupingHand == null) return;
        foreach (RectTransform view in groupingHand)
        {
            CardID card = Card(view);
            if (card != null && card.idNumber != 24 && card.quantity > 0 && view.gameObject.activeSelf) eligible.Add(card.idNumber);
        }
    }

    readonly List<int> selectionUnit = new List<int>();
    /// <summary>
    /// A grouped card brings its group's eligible members without duplicates; an ungrouped card
    /// brings only itself, and only when it is eligible. As a result, grouped cards are marked and
    /// unmarked together.
    /// </summary>
    void GetSelectionUnit(CardID card)
    {
        selectionUnit.Clear(); Group group = Find(card.idNumber);
        if (group != null)
        {
            foreach (int id in group.ids)
                if (eligible.Contains(id) && !selectionUnit.Contains(id)) selectionUnit.Add(id);
        }
        else if (eligible.Contains(card.idNumber)) selectionUnit.Add(card.idNumber);
    }

    public void Begin(CardID card, List<RectTransform> hand)
    {
        if (card == null) return;
        groupingHand = hand;
        // A session needs at least two eligible ids, including the card that starts it; otherwise
        // the hand reference is released and nothing starts.
        RefreshEligible(); if (eligible.Count < 2 || !eligible.Contains(card.idNumber)) { groupingHand = null; return; }
        // A unit above the member limit cannot start a draft.
        GetSelectionUnit(card); if (selectionUnit.Count > MaxCardsPerGroup) { groupingHand = null; return; }
        draft.Clear();
        foreach (int id in selectionUnit) draft.Add(id);
        // The draft takes the existing group's name, so regrouping keeps it.
        draftName = Find(card.idNumber)?.name ?? "Group";
        // With expanded cleared, Layout stacks every group while grouping runs.
        expanded = null; IsGrouping = true; layoutVersion++;
    }

    public bool IsMarked(RectTransform view)
    {
        CardID card = Card(view);
        return card != null && draft.Contains(card.idNumber);
    }

    /// <summary>
    /// Marks or unmarks the card's selection unit. Unmarking the last unit cancels grouping; a
    /// draft that reaches the member limit, or marks every eligible card, finishes at once.
    /// </summary>
    public void Toggle(CardID card)
    {
        if (!IsGrouping || card == null) return;
        RefreshEligible(); GetSelectionUnit(card);
        if (selectionUnit.Count == 0) return;
        // Units are always added and removed whole, so the first id stands for the whole unit.
        if (draft.Contains(selectionUnit[0]))
        {
            foreach (int id in selectionUnit) draft.Remove(id);
            layoutVersion++;
            if (draft.Count == 0) Cancel();
            return;
        }
        // An addition that would pass the limit is ignored; for example, a draft of 8 plus a unit
        // of 3 would make 11.
        if (draft.Count + selectionUnit.Count > MaxCardsPerGroup) return;
        foreach (int id in selectionUnit) draft.Add(id);
        layoutVersion++; CardenQueuedSfx.Play("LetterSlide");
        // Finishes at once when the draft reaches ten or when every eligible id is marked.
        if (draft.Count == MaxCardsPerGroup || draft.IsSupersetOf(eligible)) Finish();
    }

    /// <summary>
    /// Merges the marked cards into one group, in hand order, under the draft's name. Their old
    /// groups lose them and are dropped when fewer than two members remain. A draft of one card
    /// only ends grouping.
    /// </summary>
    public void Finish()
    {
        if (!IsGrouping) return;
        if (draft.Count >= 2)
        {
            Load();
            // Drafted ids are stripped from every group first, then groups left below two are
            // dropped. For example, {1,2,3} with 3 drafted keeps {1,2}, while {4,5} with 5 drafted
            // is removed.
            foreach (Group old in data.groups) old.ids.RemoveAll(draft.Contains);
            data.groups.RemoveAll(g => g.ids.Count < 2);
            Group merged = new Group { name = draftName };
            // Members follow the order of the grouping hand, and duplicate ids are added once.
            foreach (RectTransform view in groupingHand)
            {
                CardID card = Card(view);
                if (card != null && draft.Contains(card.idNumber) && !merged.ids.Contains(card.idNumber)) merged.ids.Add(card.idNumber);
            }
            data.groups.Add(merged);
            CardenSave.SetString(SaveKey, JsonUtility.ToJson(data)); CardenSave.Save();
            CardenSfx.PlayLetterStampPress();
        }
        // Both branches end the session through Cancel, which also increments the layout version.
        Cancel();
    }

    public void Cancel()
    {
        // The version only changes when a session was actually running.
        if (IsGrouping) layoutVersion++;
        IsGrouping = false; draft.Clear(); groupingHand = null;
    }

    public void Close()
    {
        Cancel();
        if (expanded != null) layoutVersion++;
        expanded = null; ReturnFocused = false; NameFocused = false; IsEditing = false;
    }

    public bool Expand(CardID card)
    {
        if (card == null) return false;
        Group group = Find(card.idNumber);
        // Expanding the group that is already expanded returns false and leaves the layout
        // untouched.
        if (group == null || group == expanded) return false;
        expanded = group; ReturnFocused = false; NameFocused = false; IsEditing = false; layoutVersion++; return true;
    }

    /// <summary>
    /// A card's leader is the first earlier active view whose card is in the same group. Ungrouped
    /// cards and members of the expanded group lead themselves.
    /// </summary>
    int Leader(int index, List<RectTransform> cards)
    {
        CardID card = Card(cards[index]);
        Group group = card != null ? Find(card.idNumber) : null;
        if (group == null || group == expanded) return index;
        for (int i = 0; i < index; i++)
        {
            CardID previous = Card(cards[i]);
            if (previous != null && cards[i].gameObject.activeSelf && group.ids.Contains(previous.idNumber)) return i;
        }
        return index;
    }

    public bool Navigable(int index, List<RectTransform> cards)
    {
        // Inside an expanded group only leaders are navigable, so members stacked under a leader
        // are skipped.
        return InExpandedGroup(cards[index]) && Leader(index, cards) == index;
    }

    public bool Layout(List<RectTransform> cards, out int[] slots, out int[] depths, out int count)
    {
        // The cache is hit only when the version matches and the same view references appear in
        // the same order. A hit returns false and hands back the same arrays.
        bool cached = cachedVersion == layoutVersion && cachedViews != null && cachedViews.Length == cards.Count;
        if (cached)
            for (int i = 0; i < cards.Count; i++)
                if (cachedViews[i] != cards[i]) { cached = false; break; }
        if (cached) { slots = cachedSlots; depths = cachedDepths; count = cachedCount; return false; }
        slots = new int[cards.Count]; depths = new int[cards.Count]; count = 0;
        Dictionary<int, int> memberCounts = new Dictionary<int, int>();
        for (int i = 0; i < cards.Count; i++)
        {
            // Views outside the expanded group get slot -1 and depth 0 and do not take up a slot.
            if (!InExpandedGroup(cards[i])) { slots[i] = -1; continue; }
            int leader = Leader(i, cards);
            // Example with no group expanded: for hand [A(g), B, C(g), D(g)], A gets slot 0, B
            // slot 1, C slot 0 at depth 1 and D slot 0 at depth 2, so count is 2. A leader always
            // has a lower index, so its slot is set before its members read it.
            if (leader == i) { slots[i] = count++; memberCounts[i] = 0; }
            else { slots[i] = slots[leader]; depths[i] = ++memberCounts[leader]; }
        }
        // The list is copied so that later changes to the caller's list show up in the reference
        // comparison.
        cachedViews = cards.ToArray(); cachedVersion = layoutVersion;
        cachedSlots = slots; cachedDepths = depths; cachedCount = count; return true;
    }
}
