/*
 * Asset holding one mailbox's letter count, its cap, a ready flag and the day mail was last
 * generated.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "NewMailBox", menuName = "Mail System/MailBox")]
public class MailBoxSO : ScriptableObject
{
    [Header("Mailbox State")]
    public int letterCount = 0;
    public int maxLetters = 10;
    public bool isMailReady = false;
    public bool hasLetters => letterCount > 0;
    public int lastGeneratedDay = 0;
}
