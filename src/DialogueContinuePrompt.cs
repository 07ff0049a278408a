/*
 * Builds a "Tap … Continue" pill at runtime under the dialogue HUD and keeps it pinned to the
 * lower right of the HUD's "Background" paper. Initialize creates the pill once, with two labels,
 * a controller icon, a keycap with text and a mouse glyph, and leaves it hidden. LateUpdate then
 * decides each frame whether the pill shows and moves it into place. At most every 0.1 s of
 * unscaled time, it also works out which glyph slot shows the ContinueStory binding. Every field
 * LateUpdate relies on is filled only by Initialize, so nothing happens until Initialize succeeds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>Continue prompt pill anchored to the lower right of the dialogue paper.</summary>
public sealed class DialogueContinuePrompt : MonoBehaviour
{
	/// <summary>
	/// Reused buffer for GetWorldCorners so the per-frame repositioning allocates nothing.
	/// </summary>
	readonly Vector3[] corners = new Vector3[4];
	DialogueManager dialogue;
	RectTransform pill,paper;
	Image icon;MouseClickGlyph mouseGlyph;GameObject mouse;
	TMP_Text key;ControlPromptIcons icons;
	/// <summary>
	/// Unscaled time at which the binding glyph is rebuilt next.
	/// </summary>
	float nextRefresh;
	public void Initialize(DialogueManager owner)
	{
		// A non-null pill means the pill is already built, so repeat calls add no second copy. If
		// "Background" is missing below, pill stays null, LateUpdate stays idle, and a later call
		// can try again.
		if(pill!=null||owner.DialogHUDAnimator==null)return;
		dialogue=owner;Transform root=owner.DialogHUDAnimator.transform;
		paper=root.Find("Background") as RectTransform;if(paper==null)return;
		Sprite pillSprite=Resources.Load<Sprite>("UI/HomeEditorControlPill");
		Image p=Image("Conversation Continue",root,new Vector2(184f,32f),pillSprite);
		p.color=new Color(.18f,.11f,.07f,.96f);
		pill=p.rectTransform;
		Label("Tap",pill,new Vector2(-65f,0f),new Vector2(40f,30f));
		Label("Continue",pill,new Vector2(35f,0f),new Vector2(104f,30f));
		// The controller icon, keycap and mouse glyph share the slot at x = -29, and LateUpdate
		// toggles which of them is visible.
		icon=Image("Controller Icon",pill,new Vector2(27f,27f),null);icon.rectTransform.anchoredPosition=new Vector2(-29f,0f);icon.preserveAspect=true;
		Image cap=Image("Keycap",pill,new Vector2(40f,26f),pillSprite);cap.rectTransform.anchoredPosition=new Vector2(-29f,0f);cap.color=new Color(.94f,.89f,.78f);
		// The key text is a child of the keycap, so LateUpdate hides both by deactivating
		// key.transform.parent.
		key=Label("",cap.transform,Vector2.zero,new Vector2(38f,24f));key.color=new Color(.2f,.12f,.07f);key.fontSize=12f;
		mouse=new GameObject("Mouse Icon",typeof(RectTransform),typeof(MouseClickGlyph));
		mouse.transform.SetParent(pill,false);mouseGlyph=mouse.GetComponent<MouseClickGlyph>();
		mouseGlyph.rectTransform.sizeDelta=new Vector2(21f,27f);mouseGlyph.rectTransform.anchoredPosition=new Vector2(-29f,0f);
		mouseGlyph.color=new Color(.94f,.89f,.78f);mouseGlyph.raycastTarget=false;
		icons=Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
		pill.gameObject.SetActive(false);
	}
	/// <summary>
	/// Builds a sliced image with raycasts off, so no part of the pill catches pointer input meant
	/// for the dialogue.
	/// </summary>
	static Image Image(string name,Transform parent,Vector2 size,Sprite sprite)
	{
		GameObject o=new GameObject(name,typeof(RectTransform),typeof(Image));
		o.transform.SetParent(parent,false);Image i=o.GetComponent<Image>();
		i.rectTransform.sizeDelta=size;i.sprite=sprite;i.type=UnityEngine.UI.Image.Type.Sliced;i.raycastTarget=false;
		return i;
	}
	/// <summary>
	/// Builds a centered, bold, size-22 Patrick Hand label; the object name is the text plus "
	/// Label".
	/// </summary>
	static TMP_Text Label(string value,Transform parent,Vector2 position,Vector2 size)
	{
		GameObject o=new GameObject(value+" Label",typeof(RectTransform),typeof(TextMeshProUGUI));
		o.transform.SetParent(parent,false);TextMeshProUGUI t=o.GetComponent<TextMeshProUGUI>();
		t.font=Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");t.fontSize=22f;t.fontStyle=FontStyles.Bold;
		t.text=value;t.color=new Color(.96f,.92f,.82f);t.alignment=TextAlignmentOptions.Center;t.raycastTarget=false;
		t.rectTransform.sizeDelta=size;t.rectTransform.anchoredPosition=position;return t;
	}
	void LateUpdate()
	{
		if(pill==null||dialogue==null||paper==null)return;
		// The pill shows only during dialogue with no response choices, and only when no tutorial
		// pack, pause menu or wake-up intro is blocking.
		bool show=dialogue.IsDialogueActive&&!dialogue.HasResponseChoices&&!TutorialDialogueManager.HQStarterPackPending&&!CardenPauseMenu.IsPaused&&!BoatWakeUpIntro.BlocksConversation;
		// Checking activeSelf first avoids calling SetActive every frame.
		if(pill.gameObject.activeSelf!=show) pill.gameObject.SetActive(show);
		if(!show)return;
		// Converts the paper's world corners into the pill parent's space and takes the largest x
		// and smallest y. This keeps the anchor point correct whatever the paper's rotation or
		// scale.
		paper.GetWorldCorners(corners);float right=float.NegativeInfinity,bottom=float.PositiveInfinity;
		for(int i=0;i<corners.Length;i++)
		{
			Vector3 p=pill.parent.InverseTransformPoint(corners[i]);right=Mathf.Max(right,p.x);bottom=Mathf.Min(bottom,p.y);
		}
		// Example: corners give right = 100 and bottom = -80, and the pill is 184 wide. Then x =
		// 100 - 92 - 22 = -14 and y = -80, so the pill's center sits on the paper's bottom edge,
		// 22 units in from the right.
		pill.localPosition=new Vector3(right-pill.rect.width*.5f-22f,bottom,0f);
		// Moving the pill to the last sibling makes it draw above the rest of the HUD.
		pill.SetAsLastSibling();
		if(Time.unscaledTime<nextRefresh)return;nextRefresh=Time.unscaledTime+.1f;
		PlayerInput player=PlayerInput.all.Count>0?PlayerInput.all[0]:null;
		// Actions come from the first PlayerInput, or from ActionMapManager's runtime actions when
		// there is no player.
		InputActionAsset actions=player!=null?player.actions:ActionMapManager.Instance?.RuntimeActions;
		InputAction action=actions?.FindAction("DialogueMap/ContinueStory");
		if(action==null){pill.gameObject.SetActive(false);return;}
		// Only the "Gamepad" control scheme counts as a controller.
		bool controller=player!=null&&player.currentControlScheme=="Gamepad";
		int binding=LiveControlPrompt.FindBinding(action,controller);
		string path=binding>=0?action.bindings[binding].effectivePath:"";
		// A sprite is looked up only for a controller binding with a loaded icon set; otherwise
		// the keycap or mouse glyph is used.
		Sprite sprite=controller&&binding>=0&&icons!=null?icons.Find(ControlPromptIcons.IconName(path,ControlBindingSettings.ControllerProfile)):null;
		bool clicked=path=="<Mouse>/leftButton"||path=="<Mouse>/rightButton";
		icon.sprite=sprite;icon.gameObject.SetActive(sprite!=null);
		mouse.SetActive(clicked);mouseGlyph.RightButton=path=="<Mouse>/rightButton";
		key.transform.parent.gameObject.SetActive(sprite==null&&!clicked);
		// "—" marks an action that has no binding.
		key.text=binding>=0?action.GetBindingDisplayString(binding):"—";
	}
	void OnDisable(){if(pill!=null)pill.gameObject.SetActive(false);}
	/// <summary>
	/// The pill is parented under the HUD and not under this component, so it has to be destroyed
	/// here or it would outlive the component.
	/// </summary>
	void OnDestroy(){if(pill!=null)Destroy(pill.gameObject);}
}
