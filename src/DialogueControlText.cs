/*
 * Swaps each <control:Map/Action> token in dialogue text for a readable name of that action's
 * current binding. The name comes from the first player's actions and control scheme unless the
 * caller passes them in. Keyboard and mouse bindings get a few fixed names; gamepad buttons are
 * named in Xbox or PlayStation terms depending on the profile. Other bindings fall back to the
 * Input System's display string.
 */
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

public static class DialogueControlText
{
	/// <summary>
	/// Captures everything after "control:" up to the first '&gt;', for example
	/// "DialogueMap/ContinueStory".
	/// </summary>
	static readonly Regex Token=new Regex(@"<control:([^>]+)>");

	public static string Resolve(string text,InputActionAsset actions=null,string profile=null)
	{
		// Text with no token is returned unchanged, with no input lookup.
		if(string.IsNullOrEmpty(text)||!text.Contains("<control:")) return text;
		PlayerInput player=PlayerInput.all.Count>0?PlayerInput.all[0]:null;
		if(actions==null) actions=player!=null?player.actions:ActionMapManager.Instance?.RuntimeActions;
		// Any profile other than "KeyboardMouse" is treated as a controller in the matching below.
		if(profile==null) profile=player!=null&&player.currentControlScheme=="Gamepad"?ControlBindingSettings.ControllerProfile:"KeyboardMouse";
		bool controller=profile!="KeyboardMouse";
		return Token.Replace(text,match=>
		{
			string reference=match.Groups[1].Value;
			InputAction action=actions?.FindAction(reference);
			// An unknown action is named by its last path segment, so "<control:Player/Jump>"
			// becomes "the Jump control".
			if(action==null) return "the "+reference.Substring(reference.LastIndexOf('/')+1)+" control";
			int binding=LiveControlPrompt.FindBinding(action,controller);
			if(binding<0) return "Unbound — set "+ControlPromptCatalog.Caption(action)+" in Controls";
			string path=action.bindings[binding].effectivePath;
			if(!controller) switch(path)
			{
				case "<Mouse>/leftButton": return "Left Mouse Button";
				case "<Mouse>/rightButton": return "Right Mouse Button";
				case "<Mouse>/delta": return "Mouse";
				case "<Keyboard>/leftArrow": return "Left Arrow";
				case "<Keyboard>/rightArrow": return "Right Arrow";
				case "<Keyboard>/upArrow": return "Up Arrow";
				case "<Keyboard>/downArrow": return "Down Arrow";
				default: return action.GetBindingDisplayString(binding);
			}
			// Only the "PS4" and "PS5" profiles get PlayStation names; any other controller
			// profile gets Xbox names.
			bool playStation=profile=="PS4"||profile=="PS5";
			// Skips the '>' and the '/' after it, so "<Gamepad>/dpad/up" becomes "dpad/up".
			string control=path.Substring(path.IndexOf('>') + 2);
			switch(control)
			{
				case "buttonSouth": return playStation?"Cross":"A";
				case "buttonEast": return playStation?"Circle":"B";
				case "buttonWest": return playStation?"Square":"X";
				case "buttonNorth": return playStation?"Triangle":"Y";
				case "leftShoulder": return playStation?"L1":"LB";
				case "rightShoulder": return playStation?"R1":"RB";
				case "leftTrigger": return playStation?"L2":"LT";
				case "rightTrigger": return playStation?"R2":"RT";
				case "leftStick": return "Left Stick";
				case "rightStick": return "Right Stick";
				case "leftStickPress": return "Left Stick Press";
				case "rightStickPress": return "Right Stick Press";
				case "dpad/up": return "D-pad Up";
				case "dpad/down": return "D-pad Down";
				case "dpad/left": return "D-pad Left";
				case "dpad/right": return "D-pad Right";
				case "start": return playStation?"Options":"Menu";
				// The View button is called Create on PS5 and Share on PS4.
				case "select": return profile=="PS5"?"Create":playStation?"Share":"View";
				default: return action.GetBindingDisplayString(binding);
			}
		});
	}
}
