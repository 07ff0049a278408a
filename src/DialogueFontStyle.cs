/*
 * Sets dialogue text in bold Patrick Hand, enlarged by 1.2, and lays out the dialogue bubble by
 * hand. FitBubble first points the parent ResponsivePanelFit at the paper and at the portrait or
 * radio visuals. It then sizes the text and choices from a fixed 594 × 146 design box. It shrinks
 * the font until the full line fits, and places the text, choices, paper and name tag at fixed
 * design offsets. These offsets are converted to local units by dividing by Scale and by each
 * rect's scale.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class DialogueFontStyle
{
	/// <summary>
	/// Cached after the first successful load and shared by every Apply call.
	/// </summary>
	private static TMP_FontAsset font;

	public static void Apply(TMP_Text text)
	{
		if(text==null)return;
		if(font==null)font=Resources.Load<TMP_FontAsset>("Fonts/PatrickHand SDF");
		if(font==null){Debug.LogError("Patrick Hand dialogue font is missing.");return;}
		// Bold is always added, but the 1.2 enlargement below is applied only when the font
		// actually changes. Calling Apply again on the same text therefore does not keep growing
		// it; for example, size 20 becomes 24 once.
		text.fontStyle|=FontStyles.Bold;
		if(text.font==font)return;
		text.fontSize*=1.2f;
		text.fontSizeMin*=1.2f;
		text.fontSizeMax*=1.2f;
		text.font=font;
		text.fontSharedMaterial=font.material;
	}

	public static void ApplyToChildren(GameObject root)
	{
		if(root==null)return;
		// Passing true includes inactive children, so hidden panels are styled too.
		foreach(TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))Apply(text);
	}

	public static void FitBubble(DialogueManager dialogue,string completeLine)
	{
		if(dialogue.DialogHUDAnimator==null||dialogue.dialogueText==null)return;
		Transform root=dialogue.DialogHUDAnimator.transform;
		ResponsivePanelFit fit=root.GetComponentInParent<ResponsivePanelFit>();
		// The content offset is reset before any early return.
		if(fit!=null)fit.contentOffset=Vector2.zero;
		RectTransform background=root.Find("Background") as RectTransform;
		if(background==null)return;
		if(fit!=null&&dialogue.IsDialogueActive)
		{
			fit.horizontalCenterTarget=background;
			// The panel is centered using the radio visuals, the four portrait parts, or no extra
			// targets. Portrait parts that are hidden or have no sprite come through as null
			// entries.
			fit.horizontalAdditionalTargets=dialogue.IsRadioDialogue
				?dialogue.RadioVisualRects
				:dialogue.HasConversationPortrait
					?new[]{PortraitRect(dialogue.NPCHead),PortraitRect(dialogue.NPCBody),
						PortraitRect(dialogue.NPCArm),PortraitRect(dialogue.NPCArmBack)}
					:null;
		}

		const float Scale=.88f;
		const float bubbleCenterY=45f,bubbleHeight=146f;
		const float paperX=31f,paperBottomWeight=.625f,paperSize=198.39142f,paperTop=205.12822f;
		RectTransform textRect=dialogue.dialogueText.rectTransform;
		TMP_Text text=dialogue.dialogueText;
		float choiceHeight=0f;RectTransform choices=null;
		if(dialogue.choicesContainer!=null&&dialogue.choicesContainer.gameObject.activeSelf)
		{
			choices=dialogue.choicesContainer as RectTransform;
			// The choice width is 594 design units; at scale 1 that is 594 / 0.88 ≈ 675 local
			// units.
			choices.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
				594f/(Mathf.Abs(choices.localScale.x)*Scale));
			// The layout is rebuilt right away so rect.height reflects the new width before it is
			// measured.
			LayoutRebuilder.ForceRebuildLayoutImmediate(choices);
			choiceHeight=choices.rect.height*Mathf.Abs(choices.localScale.y)*Scale;
		}
		// Choices and a 20-unit gap come out of the 146-unit bubble; for example, 60-unit choices
		// leave 66 for the text.
		float height=bubbleHeight-(choices!=null?choiceHeight+20f:0f);
		float sourceWidth=594f/(Mathf.Abs(textRect.localScale.x)*Scale);
		// The height is held at 1 or more, so very tall choices cannot make the text rect zero or
		// negative.
		float sourceHeight=Mathf.Max(1f,height/(Mathf.Abs(textRect.localScale.y)*Scale));
		textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,sourceWidth);
		textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,sourceHeight);
		// Auto-sizing is turned off so this loop alone sets the size. It starts at the maximum,
		// drops 0.5 per step until the whole line fits within 8 units under the height, and stops
		// at the minimum.
		text.enableAutoSizing=false;text.fontSize=text.fontSizeMax;
		while(text.fontSize>text.fontSizeMin&&
			text.GetPreferredValues(completeLine??"",sourceWidth,float.PositiveInfinity).y>
				sourceHeight-8f)
			text.fontSize=Mathf.Max(text.fontSizeMin,text.fontSize-.5f);
		// With no choices, height is 146, so textBottom = 45 - 62 - 73 = -90.
		float textLeft=-104f,textBottom=bubbleCenterY-62f-height*.5f;
		textRect.localPosition=new Vector3((textLeft+19f)/Scale,(textBottom+19f)/Scale,
			textRect.localPosition.z);
		if(choices!=null)
		{
			float choiceTop=-195f;
			// The pivot term moves the rect so the choices land at the same place whatever their
			// vertical pivot is.
			choices.localPosition=new Vector3((textLeft+19f)/Scale,
				(choiceTop+19f+(choices.pivot.y-.5f)*choiceHeight)/Scale,
				choices.localPosition.z);
		}
		// The paper always gets the same size and pivot; only its x position is set, and its y is
		// kept.
		background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,paperSize);
		background.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,paperTop);
		background.pivot=new Vector2(.5f,paperBottomWeight);
		background.localPosition=new Vector3(paperX,background.localPosition.y,background.localPosition.z);
		RectTransform identity=root.Find("DialogBody/Name Tag") as RectTransform;
		if(identity!=null)
		{
			float halfWidth=identity.rect.width*Mathf.Abs(identity.localScale.x)*Scale*.5f;
			float halfHeight=identity.rect.height*Mathf.Abs(identity.localScale.y)*Scale*.5f;
			float left=-289f;
			float bottom=bubbleCenterY;
			const float centerX=-141f,lift=18;const float bubbleElevation=19f;
			// The name tag's left edge lands at -289 - 141 = -430, and its top edge at 45 + 18 +
			// 19 = 82 design units.
			identity.localPosition=new Vector3((left+halfWidth+centerX)/Scale,
				(bottom-halfHeight+lift+bubbleElevation)/Scale,identity.localPosition.z);
		}
	}

	private static RectTransform PortraitRect(Image image)
	{
		// Yields null unless the image is enabled and has a sprite, so hidden portrait parts are
		// left out of centering.
		return image != null && image.enabled && image.sprite != null
			? image.rectTransform : null;
	}
}
