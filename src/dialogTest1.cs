/*
 * When an object tagged Player enters the trigger, plays the dialog scale animation, shows the
 * panel and switches to the dialogue action map.
 */
using DG.Tweening;
using UnityEngine;

public class dialogTest1 : MonoBehaviour
{
    [SerializeField] private TextAsset inkJSON;
    [SerializeField] public DialogManager dialogMangerScript;
    public ActionMapManager ActionMapManagerScript;
    public dialogAnim dialogAnimScript;



    // The dialog panel GameObject from your hierarchy
    [SerializeField] private GameObject DialogPanel;

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            // Only dialogMangerScript is checked here; dialogAnimScript, DialogPanel and
            // ActionMapManagerScript are used directly, so they must all be assigned.
            if (dialogMangerScript != null)
            {
                dialogAnimScript.dialogAnimationStart();
                DialogPanel.SetActive(true);
                ActionMapManagerScript.DialogueMapActive();
            }
            else
            {
                Debug.LogError("DialogueManager reference is missing!");
            }
        }

    }
    void Start()
    {
        
    }

    
    void Update()
    {
        
    }
}
