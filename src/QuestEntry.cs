/*
 * Pairs a quest asset with the ink story file used for it.
 */
using UnityEngine;

[System.Serializable]
public class QuestEntry
{
    public QuestSO quest;
    public TextAsset inkFile;
}
