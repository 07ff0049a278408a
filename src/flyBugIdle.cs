/*
 * Declares an empty component with no fields or behaviour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening;  

public class flyBugIdle : MonoBehaviour
{
    
}
