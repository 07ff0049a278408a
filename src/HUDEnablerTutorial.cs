using UnityEngine;

public class HUDEnablerTutorial : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("NPC"))
        {
            Debug.Log("NPC entered trigger zone: " + other.name);

            // HUDLogic.Instance is used without a null check, so it must exist when an NPC enters.
            HUDLogic.Instance.LeftMenu.SetActive(true);
            HUDLogic.Instance.MoveLeftSideHUD(false);

            // Now that the tutorial HUD is open, enable the berry area greeting (only when Cecil enters).
            TutorialDialogueManager _tut = TutorialDialogueManager.Instance;
            NPCMoveTest _npc = other.GetComponentInParent<NPCMoveTest>();
            if (_tut != null && _npc != null && _tut.NPCCecil == _npc.transform)
                _npc.EnableBerryAreaGreeting();

            // The trigger removes itself so the HUD opening runs only once.
            Destroy(gameObject);
        }
    }
}
