/*
 * A Unity asset, made from the Dialogue menu, that holds one NPC's ink story, dialogue sprites and
 * conversation state such as progress and current knot.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NPCData", menuName = "Dialogue/NPC Data")]
public class NPCDialogueData : ScriptableObject
{
    /// <summary>
    /// Hidden from the Inspector but still serialized, because the field stays public.
    /// </summary>
    [HideInInspector]
    public string saveId;
    public string npcName;
    public NPCJob npcJob;
    public TextAsset NPCInkStoryJson;
    public int storyProgress = 0;
    public bool hasMetPlayer = false;
    public bool activeQuest = false;
    public bool canInteract;
    public string currentKnot = "start";
    public Sprite NPCDialogHead;
    public  Sprite NPCDialogArm;
    public Sprite NPCDialogBody;

    public enum NPCJob
    {
        MainScientist,
        FishingCaptain
    }
}
