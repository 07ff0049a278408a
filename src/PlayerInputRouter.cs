using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInputRouter : MonoBehaviour
{
    [SerializeField] private ToolSystem toolSystem;

    public void UseAnyTool(InputAction.CallbackContext context)
    {
        if (CardenPauseMenu.IsPaused)
            return;

        if (toolSystem == null)
        {
            toolSystem = ToolSystem.Instance;
        }

        if (toolSystem == null)
            return;

        // Block tool usage while testing idol dialogue zone is available
        if (!context.canceled && TestingHand.Instance != null &&
            (TestingHand.Instance.IsTransitioning || TestingHand.Instance.CurrentState != TestingHand.HandState.Closed))
        {
            return;
        }

        // Block tool interactions while dialogue is active
        if (DialogueManager.Instance != null && DialogueManager.Instance.IsDialogueActive)
            return;

        // Only the currently held tool decides the route: map navigation or the tool's own use.
        ToolSystem.ToolType currentTool = toolSystem.currentTool;
			switch (currentTool)
			{
				case ToolSystem.ToolType.Hand:
				case ToolSystem.ToolType.SlingShot:
					// The hand is the map-navigation tool - holding it over a location
					// icon and clicking visits that Defaultmap. The slingshot's pull and
					// release are handled there too.
					if (defaultMapNav.Instance != null)
						defaultMapNav.Instance.OnSelect(context);
					break;

				default:   // Axe, PickAxe, Shovel, FishingRod, Idol, ...
					// Every tool that is not map navigation, including any added later, falls
					// through to ToolSystem.
					toolSystem.OnUseAnyTool(context);

					break;
			}

	}
    }
