/*
 * Exposes, read-only, which item kind this object was assigned in the inspector.
 */
using UnityEngine;

public class SuitCaseTutObjLogic : MonoBehaviour
{
    public enum SuitCaseItem
    {
        None = 0,
        Camera = 1,
        Glasses = 2,
        Game = 3,
        Book = 4
    }


    [SerializeField]
    SuitCaseItem SUitCaseType;

    public SuitCaseItem Type => SUitCaseType;
}
