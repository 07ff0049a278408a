/*
 * Stores one letter's sender, two logo sprites, body text, sign-off and required level as an asset
 * created from the editor menu.
 */
using UnityEngine;
[CreateAssetMenu(fileName = "NewLetter", menuName = "Mail System/Letter")]
public class LetterSO : ScriptableObject
{
    [Header("Letter Info")]
    public string senderName;
    public Sprite logoImage1;
    public Sprite logoImage2;
    [TextArea(5, 10)]
    public string bodyText;
    public string signOff;

    [Header("Unlock Conditions")]
    public int requiredLevel;
}
