/*
 * Restyles the guidebook's settings spreads at runtime by renaming, resizing and repositioning
 * existing scene objects and adding new UI objects. Prepare looks up the spread for a section. For
 * Settings, Music, Controls and Language it fills in page text and calls SettingsNote, which
 * builds a paper "receipt" from the pause menu's background sprite using the Rect, Text, Rule and
 * Paragraphs helpers and a shared Block. Objects found again by name ("... invoice note", "Back to
 * settings", "Volume Value") are reused on later calls rather than rebuilt, but label, slider-row
 * and underline layout is reapplied every time. RefreshVolumes is public so the percentage labels
 * can be updated apart from a full Prepare.
 */
using System;
using System.Linq;
using DG.Tweening;
using Ink.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GuidebookSettingsPresentation
{
    /// <summary>
    /// Text colour shared by every label, rule and outline this class creates or restyles; rules
    /// and outlines use it with lower alpha.
    /// </summary>
    static readonly Color Ink=new Color32(112,78,51,255);
    /// <summary>
    /// Carries the paper sheet that new children are parented to and the template text whose font
    /// they copy; it is passed by ref to the builder helpers.
    /// </summary>
    struct Block{public RectTransform sheet;public TMP_Text template;}

    /// <summary>
    /// Does nothing when the guide has no spread book or the book has no spread for the section.
    /// Sections other than the four handled here are left unchanged.
    /// </summary>
    public static void Prepare(FieldGuideNav guide, GuidebookSection section)
    {
        GuidebookSpreadBook.Spread spread=guide.spreadBook?.Find(section);
        if(spread==null)return;

        if(section==GuidebookSection.Settings)
        {
            // The parent object's name chooses the new wording, and any parent that is not matched
            // keeps its current text. Auto sizing between 25 and 30 with wrapping off keeps each
            // label on a single line.
            foreach(TMP_Text label in spread.left.GetComponentsInChildren<TMP_Text>(true).Where(t=>t.name=="Text Label"))
            {
                label.text=label.transform.parent.name switch
                {
                    "Music / Sound"=>"Music & sound",
                    "Controller Config"=>"Controls",
                    "LanguageSupport"=>"Language",
                    "Quit"=>"Save & main menu",
                    "Back"=>"Back to index",
                    _=>label.text
                };
                label.fontStyle=FontStyles.Normal;
                label.fontSize=30;
                label.enableAutoSizing=true;
                label.fontSizeMin=25;
                label.fontSizeMax=30;
                label.textWrappingMode=TextWrappingModes.NoWrap;
            }

            // Collected once and walked in two passes: first the layout groups are frozen, then
            // the labels are placed by hand.
            var settingsLabels=spread.left.GetComponentsInChildren<TMP_Text>(true);
            foreach(TMP_Text label in settingsLabels.Where(t=>t.name=="Text Label"))
            {
                // Each holder gets a LayoutElement that fixes its width at 500 and copies the
                // group's computed heights, and then its HorizontalLayoutGroup is disabled.
                // Without that, the group would override the rect settings made in the next pass.
                // The Calculate calls refresh the group's heights before they are copied. Holders
                // whose group is missing or already disabled, as on a second Prepare, are skipped.
                if(! (label.transform.parent is RectTransform holder)) continue;
                var hg=holder.GetComponent<HorizontalLayoutGroup>();
                if(hg==null||!hg.enabled)continue;
                hg.CalculateLayoutInputHorizontal();
                hg.CalculateLayoutInputVertical();
                var le=holder.GetComponent<LayoutElement>();
                if(le==null)le=holder.gameObject.AddComponent<LayoutElement>();
                le.minWidth=le.preferredWidth=500;le.flexibleWidth=0;
                le.minHeight=hg.minHeight;le.preferredHeight=hg.preferredHeight;le.flexibleHeight=hg.flexibleHeight;
                hg.enabled=false;
            }
            // Runs only after every group is disabled, so the anchors and positions set here stay
            // in place.
            foreach(TMP_Text label in settingsLabels.Where(t=>t.name=="Text Label"))
            {
                label.alignment=TextAlignmentOptions.MidlineLeft;
                label.margin=Vector4.zero;
                RectTransform rt=label.rectTransform;
                rt.anchorMin=rt.anchorMax=rt.pivot=new Vector2(.5f,.5f);
                rt.anchoredPosition=new Vector2(5,0);
                // Forces a mesh rebuild so that textBounds reflects the new text and alignment
                // before the underline is measured against it.
                label.ForceMeshUpdate(true);
                // Only the first underline sprite under the label's holder that has a sprite is
                // reused. Holders without one get no underline.
                var oldLine=((RectTransform)label.transform.parent).GetComponentsInChildren<SpriteRenderer>(true)
                    .FirstOrDefault(r=>r.name.StartsWith("Underline")&&r.sprite!=null);
                if(oldLine!=null)
                {
                    Bounds textBounds=label.textBounds;
                    // Centre of the rendered text in the parent's local space, which is the label
                    // position plus the bounds centre scaled by the label's scale.
                    Vector3 center=rt.localPosition+Vector3.Scale(textBounds.center,rt.localScale);
                    float textWidth=textBounds.size.x*Mathf.Abs(rt.localScale.x);
                    Vector3 scale=oldLine.transform.localScale;
                    // Stretches the sprite to the text width and a fixed 6 units of height. For
                    // example, text 200 units wide and a sprite 2 units wide give an x scale of
                    // 100.
                    scale.x=textWidth/oldLine.sprite.bounds.size.x;
                    scale.y=6/oldLine.sprite.bounds.size.y;
                    oldLine.transform.localRotation=Quaternion.identity;
                    oldLine.transform.localScale=scale;
                    Vector3 p=oldLine.transform.localPosition;
                    // Subtracts the sprite's own scaled centre offset so that its visual centre,
                    // not its pivot, lands under the text centre.
                    p.x=center.x-(oldLine.sprite.bounds.center.x*scale.x);
                    p.y=rt.localPosition.y+(textBounds.min.y*rt.localScale.y)-8f-(oldLine.sprite.bounds.center.y*scale.y);
                    oldLine.transform.localPosition=p;
                }
            }
            // The Settings note goes on the right page. The return keeps the separate section
            // checks below from running.
            SettingsNote(spread.right);
            return;
        }

        if(section==GuidebookSection.Music)
        {
            Information(spread.left,"Find your sound","Day and night have their own music,\nwith quiet breaks between songs.\nIt softens during dialogue and\npauses while your guide is open.\n\nOverall volume: all game audio.\nMusic: background tracks.\nSound effects: actions & world.\n\nDrag sliders or use − / +.\n0% mutes; 100% is normal.\nChanges save automatically.");
            // The three rows sit at y .6, -.32 and -1.24, which is 0.92 apart in the row parent's
            // units.
            MusicRow(guide.MasterMusicSlider,"Master Control-Title","OVERALL VOLUME",.6f);
            MusicRow(guide.BackgroundMusicSlider,"BackGroundMusic-Title","MUSIC",-.32f);
            MusicRow(guide.SFXMusicSlider,"SoundFX-Title","SOUND EFFECTS",-1.24f);

            // First throws if the music panel has no child text named "Title".
            TMP_Text title=guide.SettingsMusicPanel.GetComponentsInChildren<TMP_Text>(true)
                .First(t=>t.name=="Title");
            title.text="MUSIC & SOUND";
            title.fontSize=28;
            title.fontStyle=FontStyles.Bold;
            title.rectTransform.localPosition=new Vector3(-.18f,1.24f,title.rectTransform.localPosition.z);
            Transform oldLine=title.transform.parent.Find("UnderLine");
            if(oldLine!=null)oldLine.localPosition=new Vector3(-.18f,oldLine.localPosition.y,oldLine.localPosition.z);
            Transform header=title.transform.parent.Find("Page iCon");
            // Sets the icon to three quarters of these fixed per-axis scales.
            if(header!=null)header.localScale=new Vector3(.1434228f,.16035905f,-.12600844f)*.75f;
            // Creates or updates the percentage labels. New ones copy font and scale from the row
            // titles renamed just above.
            RefreshVolumes(guide);
            BackButton(guide,spread.left,true);
            // Runs after BackButton because BackButton sets this same text's margin. The margin
            // set here is the one that remains.
            TMP_Text placeholder=spread.left.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(t=>t.name=="Section information");
            if(placeholder!=null)
            {
                placeholder.alignment=TextAlignmentOptions.Center;
                placeholder.margin=new Vector4(18,12,18,100);
            }
            // Must follow BackButton, since the Music note moves the new "Back to settings" button
            // from the template onto the paper.
            SettingsNote(spread.left,GuidebookSection.Music);
        }

        if(section==GuidebookSection.Controls)
        {
            Information(spread.left,"Play your way","Choose Keyboard / Mouse or Controller.\n\nSelect an action, release the button, then press its new button.\n\nYour keyboard, Xbox and PlayStation settings are saved separately.\n\nChanged your mind? Cancel while listening to keep the old button.\n\nRestore defaults only resets the profile you chose.");
            SettingsNote(spread.left,GuidebookSection.Controls);
        }

        if(section==GuidebookSection.Language)
        {
            Information(spread.left,"Language","The Carden demo is written in English.\n\nDialogue, your field guide and button labels all use English.\n\nMore languages are not available in this demo.");
            SettingsNote(spread.left,GuidebookSection.Language);
            // Language fills both pages. Its back button goes on the right page and has no
            // selection highlight.
            Information(spread.right,"English","Current language\n\nEnglish is already selected.\n\nThere is nothing to change here for now.");
            BackButton(guide,spread.right,false);
        }
    }
    /// <summary>
    /// Replaces a page's "Section information" text with a paper note. The note's name depends on
    /// the section, so a later call finds it under the template's parent, shows it, hides the
    /// template and builds nothing. If there is no template, no pause menu or no background sprite,
    /// the method returns early and the template stays visible.
    /// </summary>
    static void SettingsNote(Transform side,GuidebookSection section=GuidebookSection.Settings)
    {
        var block=new Block();
        block.template=side.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.name=="Section information");
        if(block.template==null)return;
        bool controls=section==GuidebookSection.Controls;
        bool music=section==GuidebookSection.Music;
        bool language=section==GuidebookSection.Language;
        string prefix=controls?"Controls":music?"Music":language?"Language":"Settings";
        string invoiceName=prefix+" invoice note";
        Transform existingInvoice=block.template.transform.parent.Find(invoiceName);
        if(existingInvoice!=null)
        {
            existingInvoice.gameObject.SetActive(true);
            block.template.gameObject.SetActive(false);
            return;
        }

        // The pause menu is searched for including inactive objects. The Image on its menu
        // content's parent supplies the paper's sprite, type and colour.
        var pause=UnityEngine.Object.FindAnyObjectByType<CardenPauseMenu>(FindObjectsInactive.Include);
        var source=pause!=null&&pause.presentation!=null&&pause.presentation.menuContent!=null
            ? pause.presentation.menuContent.parent.GetComponent<Image>()
            : null;
        if(source==null||source.sprite==null)return;

        // The 430 by 700 frame starts with the template's transform and is then moved over the
        // page's decorative line when one exists.
        RectTransform frame=Rect(invoiceName,block.template.transform.parent,new Vector2(430,700),Vector2.zero);
        frame.localScale=block.template.transform.localScale;
        frame.localPosition=block.template.transform.localPosition;
        frame.localRotation=block.template.transform.localRotation;
        var selectedLine=side.GetComponentsInChildren<SpriteRenderer>(true)
            .FirstOrDefault(r=>r.name=="Page Line Detailing");
        if(selectedLine!=null)
        {
            // Maps the line's sprite centre, or its origin when it has no sprite, into the frame
            // parent's space. Only x and y are taken, so the frame keeps its own depth.
            Matrix4x4 relative=QuestPagePolish.RelativeLayout(selectedLine.transform,frame.parent);
            Vector3 overLine=relative.MultiplyPoint3x4(selectedLine.sprite!=null
                ? selectedLine.sprite.bounds.center
                : Vector3.zero);
            frame.localPosition=new Vector3(overLine.x,overLine.y,frame.localPosition.z);
        }
        block.sheet=Rect(prefix+" paper",frame,new Vector2(398,660),Vector2.zero);
        Image image=block.sheet.gameObject.AddComponent<Image>();
        image.sprite=source.sprite;
        image.type=source.type;
        image.color=source.color;
        image.raycastTarget=false;
        PauseNoteStyle.ApplyPaper(image,580);

        // The corner tape copies the Image that parents the pause menu's "PAUSED" label. It is
        // skipped when that label or sprite is not found.
        var pausedText=source.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.text=="PAUSED");
        var decal=pausedText!=null?pausedText.transform.parent.GetComponent<Image>():null;
        if(decal!=null&&decal.sprite!=null)
        {
            // Sits near the sheet's top left corner at (-158, 307) and is tilted -32 degrees.
            Image marker=Rect("Settings corner tape",block.sheet,new Vector2(108,30),new Vector2(-158,307)).gameObject.AddComponent<Image>();
            marker.sprite=decal.sprite;
            marker.type=decal.type;
            marker.color=decal.color;
            marker.rectTransform.localRotation=Quaternion.Euler(0,0,-32);
            marker.raycastTarget=false;
        }

        // Panels are added before the text because later siblings draw on top in UGUI, so the
        // tinted boxes stay behind their paragraphs. Each panel shares its description's y, so the
        // panel at 128 with height 88 spans 84 to 172.
        if(language)
        {
            Paragraphs("Current language content container",128,88,ref block);
            Paragraphs("Translation content container",-33,106,ref block);
            Paragraphs("Demo language content container",-202,96,ref block);
            Text("Receipt caption","CARDEN  /  LANGUAGE",276,26,17,false,true,ref block);
            Text("Receipt title","LANGUAGE",239,48,30,true,true,ref block);
            Rule("Header rule",210,ref block);
            Text("Current language heading","01   CURRENT LANGUAGE",194,30,24,true,false,ref block);
            Text("Current language description","The Carden demo is written in\n<b><mark=#F5C65360>English.</mark></b>",128,76,24,false,false,ref block);
            Text("Translation heading","02   THROUGHOUT THE GAME",45,30,24,true,false,ref block);
            Text("Translation description","Dialogue, your field guide and button labels all use English.",-33,94,24,false,false,ref block);
            Text("Demo language heading","03   DEMO AVAILABILITY",-127,30,24,true,false,ref block);
            Text("Demo language description","More languages are not available in this demo.",-202,84,24,false,false,ref block);
            Rule("Footer rule",-281,ref block);
            Text("Receipt footer","CURRENT DEMO  /  ENGLISH",-302,28,17,false,true,ref block);
            block.template.gameObject.SetActive(false);
            return;
        }

        if(music)
        {
            Paragraphs("Listening content container",105,142,ref block);
            Paragraphs("Volume content container",-62,102,ref block);
            Paragraphs("Adjustment content container",-203,90,ref block);
            Text("Receipt caption","CARDEN  /  MUSIC & SOUND",276,26,17,false,true,ref block);
            Text("Receipt title","FIND YOUR SOUND",239,48,30,true,true,ref block);
            Rule("Header rule",210,ref block);
            Text("Listening heading","01   WHILE YOU PLAY",194,30,24,true,false,ref block);
            Text("Listening description","Day and night have their own music and quiet breaks.\nMusic softens in dialogue and pauses while the guide is open.",105,130,22,false,false,ref block);
            Text("Volume heading","02   VOLUME CONTROLS",13,30,24,true,false,ref block);
            Text("Volume description","Overall volume: all audio.\nMusic: background tracks.\nSound effects: actions & world.",-62,90,22,false,false,ref block);
            Text("Adjustment heading","03   MAKE IT YOURS",-135,30,24,true,false,ref block);
            Text("Adjustment description","Drag sliders or use − / +.\n0% mutes; 100% is normal.\nChanges save automatically.",-203,82,22,false,false,ref block);
            // The Music note has no footer. Instead it takes the back button that BackButton
            // parented to the template and places it near the sheet bottom at -282. Making it the
            // last sibling draws it above the panels.
            var back=block.template.transform.Find("Back to settings") as RectTransform;
            if(back!=null)
            {
                back.SetParent(block.sheet,false);
                back.anchorMin=back.anchorMax=new Vector2(.5f,.5f);
                back.anchoredPosition=new Vector2(0,-282);
                back.SetAsLastSibling();
            }
            // Hiding the template does not hide the button, because the button now lives under the
            // sheet.
            block.template.gameObject.SetActive(false);
            return;
        }
        if(controls)
        {
            Paragraphs("Profile content container",120,104,ref block);
            Paragraphs("Rebinding content container",-43,100,ref block);
            Paragraphs("Recovery content container",-213,124,ref block);
            Text("Receipt caption","CARDEN  /  CONTROL SETUP",276,26,17,false,true,ref block);
            Text("Receipt title","PLAY YOUR WAY",239,48,30,true,true,ref block);
            Rule("Header rule",210,ref block);
            Text("Profile heading","01   CHOOSE YOUR PROFILE",194,30,24,true,false,ref block);
            Text("Profile description","Keyboard / Mouse or Controller.\nProfiles save separately for keyboard, Xbox and PlayStation.",120,96,22,false,false,ref block);
            Text("Rebinding heading","02   CHANGE A BUTTON",40,30,24,true,false,ref block);
            Text("Rebinding description","1. Select an action.\n2. Release the button.\n3. Press its new button.",-43,90,24,false,false,ref block);
            Text("Recovery heading","03   CANCEL OR RESTORE",-126,30,24,true,false,ref block);
            Text("Recovery description","Cancel while listening keeps your old button.\nRestore defaults resets only the selected profile.",-213,112,22,false,false,ref block);
            Rule("Footer rule",-281,ref block);
            Text("Receipt footer","YOUR BINDINGS  /  SAVED AUTOMATICALLY",-302,28,17,false,true,ref block);
            block.template.gameObject.SetActive(false);
            return;
        }

        // Default Settings layout, used when the section is none of the three above.
        Paragraphs("Sound content container",60,78,ref block);
        Paragraphs("Controls content container",-71,82,ref block);
        Paragraphs("Saving content container",-232,108,ref block);
        Text("Receipt caption","CARDEN  /  PREFERENCES",276,26,17,false,true,ref block);
        Text("Receipt title","MAKE YOURSELF AT HOME",239,48,28,true,true,ref block);
        Text("Receipt introduction","Choose a page to make Carden feel right for you.",185,55,22,false,true,ref block);
        Rule("Header rule",143,ref block);
        Text("Sound heading","01   MUSIC & SOUND",112,36,25,true,false,ref block);
        Text("Sound description","Set music and sound effects separately.",65,65,24,false,false,ref block);
        Rule("Sound rule",14,ref block);
        Text("Controls heading","02   CONTROLS",-16,36,25,true,false,ref block);
        Text("Controls description","Choose buttons that feel comfortable, on keyboard or controller.",-65,80,24,false,false,ref block);
        Rule("Controls rule",-126,ref block);
        Text("Saving heading","03   SAVING",-157,36,25,true,false,ref block);
        // The mark tag draws a translucent highlight behind the bold word, as in the other notes.
        Text("Automatic save","Preferences ........ <b><mark=#F5C65360>AUTOMATIC</mark></b>",-199,38,22,false,false,ref block);
        Text("Progress description","Save & main menu keeps your progress before you leave.",-245,70,23,false,false,ref block);
        Rule("Footer rule",-291,ref block);
        Text("Receipt footer","Your settings. Your way to play.",-309,25,18,false,true,ref block);
        block.template.gameObject.SetActive(false);
    }

    /// <summary>
    /// Overwrites the page text with a size 32 title, a blank line and the body. The body auto
    /// sizes between 21 and 23. Pages without a "Section information" text are left alone.
    /// </summary>
    static void Information(Transform side,string title,string text)
    {
        TMP_Text t=side.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(x=>x.name=="Section information");
        if(t==null)return;
        t.text="<size=32>"+title+"</size>\n\n"+text;
        t.fontStyle=FontStyles.Normal;
        t.fontSize=23;
        t.enableAutoSizing=true;
        t.fontSizeMin=21;t.fontSizeMax=23;
        t.textWrappingMode=TextWrappingModes.Normal;
        t.paragraphSpacing=5;
        t.color=Ink;
        t.raycastTarget=false;
    }
    /// <summary>
    /// The row is the slider's grandparent and sliderPart is its parent. The method returns early
    /// if the slider is null or the row is not a RectTransform. First throws if the row has no text
    /// with the given title name.
    /// </summary>
    static void MusicRow(Slider slider,string titleName,string title,float y)
    {
        if(slider==null)return;
        RectTransform row=slider.transform.parent.parent as RectTransform;
        if(row==null)return;
        row.localScale=Vector3.one;
        row.localPosition=new Vector3(.04f,y,row.localPosition.z);
        RectTransform sliderPart=slider.transform.parent as RectTransform;
        sliderPart.localPosition=new Vector3(0,-.12f,sliderPart.localPosition.z);

        TMP_Text titleText=row.GetComponentsInChildren<TMP_Text>(true).First(t=>t.name==titleName);
        titleText.text=title;
        titleText.fontSize=24;
        titleText.enableAutoSizing=true;titleText.fontSizeMin=19;titleText.fontSizeMax=24;
        titleText.textWrappingMode=TextWrappingModes.NoWrap;
        titleText.alignment=TextAlignmentOptions.MidlineLeft;
        titleText.margin=Vector4.zero;
        titleText.rectTransform.pivot=new Vector2(0,.5f);
        titleText.rectTransform.localPosition=new Vector3(-.52f,.24f,titleText.rectTransform.localPosition.z);
        // Divides by the text's own scale so that its width is 1.04 in row units. For example, a
        // scale of .01 gives a sizeDelta width of 104.
        titleText.rectTransform.sizeDelta=new Vector2(1.04f/Mathf.Abs(titleText.transform.localScale.x),45);

        slider.GetComponent<RectTransform>().localPosition=Vector3.zero;
        slider.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,1.04f/Mathf.Abs(slider.transform.localScale.x));
        // Children named "-Down" or "-Up" are the step buttons. They are placed at -.75 and .75
        // either side of the slider and scaled to .65.
        foreach(Transform tr in sliderPart.Cast<Transform>())
        {
            bool down=tr.name.EndsWith("-Down");
            if(down||tr.name.EndsWith("-Up"))
            {
                tr.localPosition=new Vector3(down?-.75f:.75f,0,tr.localPosition.z);
                tr.localScale=Vector3.one*.65f;
            }
        }
        // Row underlines are hidden. Icons are moved up to the row and sized so that their larger
        // side is .22 row units.
        foreach(SpriteRenderer sprite in row.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if(sprite.name=="Underline")
                sprite.gameObject.SetActive(false);
            else if(sprite.name.StartsWith("Icon")&&sprite.sprite!=null)
            {
                sprite.transform.SetParent(row,false);
                sprite.transform.localPosition=new Vector3(-.78f,.24f,0); // centre with the text
                Vector3 size=sprite.sprite.bounds.size;
                // For example, sprite bounds of 2 by 1 give a fit of .11. Keeping the old signs
                // keeps a mirrored icon mirrored.
                float fit=.22f/Mathf.Max(size.x,size.y);
                Vector3 old=sprite.transform.localScale;
                sprite.transform.localScale=new Vector3(Mathf.Sign(old.x)*fit,Mathf.Sign(old.y)*fit,old.z);
            }
        }
        if(slider.handleRect!=null)
        {
            RectTransform area=slider.handleRect.parent as RectTransform;
            if(area!=null)
            {
                area.offsetMin=new Vector2(10,0); // inset handle travel
                area.offsetMax=new Vector2(-10,0);
                slider.handleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,20);
            }
        }
        // Step labels written with a hyphen are changed to the minus sign, and "+" stays as it is.
        // Both are then centred on their buttons.
        foreach(TMP_Text t in sliderPart.GetComponentsInChildren<TMP_Text>(true))
        {
            if(t.text=="+"||t.text=="-"||t.text=="−")
            {
                t.text=t.text=="+" ? "+" : "−";
                t.alignment=TextAlignmentOptions.MidlineGeoAligned;
                t.margin=Vector4.zero;
                t.rectTransform.pivot=new Vector2(.5f,.5f);
                t.rectTransform.localPosition=new Vector3(0,0,t.rectTransform.localPosition.z);
            }
        }
    }
    /// <summary>
    /// Updates the three volume rows. It skips null sliders, reuses each row's "Volume Value" text
    /// and creates one when missing. A new label copies font and scale from the first row text
    /// whose name ends in "-Title", and First throws if there is none.
    /// </summary>
    public static void RefreshVolumes(FieldGuideNav guide)
    {
        foreach(Slider slider in new[]{guide.MasterMusicSlider,guide.BackgroundMusicSlider,guide.SFXMusicSlider})
        {
            if(slider==null)continue;
            Transform row=slider.transform.parent.parent;
            Transform numberTransform=row.Find("Volume Value");
            TMP_Text number=numberTransform!=null
                ? numberTransform.GetComponent<TMP_Text>()
                : new GameObject("Volume Value",typeof(RectTransform),typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            if(numberTransform==null)
            {
                number.transform.SetParent(row,false); // outside slider to avoid overlap
                var title=row.GetComponentsInChildren<TMP_Text>(true).First(t=>t.name.EndsWith("-Title"));
                number.font=title.font;
                number.transform.localScale=title.transform.localScale;
                number.rectTransform.sizeDelta=new Vector2(85,45);
                number.rectTransform.localPosition=new Vector3(.73f,.24f,title.transform.localPosition.z);
                number.color=Ink;number.fontSize=21;number.alignment=TextAlignmentOptions.Center;number.raycastTarget=false;
            }
            // Row local scale can vary per slider, so size the value in its own scale.
            number.rectTransform.localPosition=new Vector3(.73f,.24f,number.transform.localPosition.z);
            // Position and width are reapplied on every call. The width is .40 row units whatever
            // the label's own scale.
            number.rectTransform.sizeDelta=new Vector2(.40f/Mathf.Abs(number.transform.localScale.x),45);
            // The slider value is multiplied by ten and rounded, so 7.46 is shown as "75%".
            number.text=Mathf.RoundToInt(slider.value*10f)+"%";
        }
    }
    /// <summary>
    /// When a "Back to settings" object already exists under the page, this only resizes it and
    /// sets its label size, and the listener and highlight from the first call stay in place.
    /// Otherwise it builds a pill button parented to the template, anchored at the bottom centre
    /// and 40 units up.
    /// </summary>
    static void BackButton(FieldGuideNav guide,Transform side,bool music)
    {
        TMP_Text template=side.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.name=="Section information");
        if(template==null)return;
        RectTransform existing=side.GetComponentsInChildren<RectTransform>(true)
            .FirstOrDefault(t=>t.name=="Back to settings");
        if(existing!=null)
        {
            existing.sizeDelta=new Vector2(230,46);
            existing.GetComponentInChildren<TMP_Text>().fontSize=22;
            return;
        }
        GameObject root=new GameObject("Back to settings",typeof(RectTransform),typeof(Image),typeof(Button));
        root.transform.SetParent(template.transform,false);
        RectTransform rt=root.GetComponent<RectTransform>();
        rt.anchorMin=rt.anchorMax=new Vector2(.5f,0);
        rt.sizeDelta=new Vector2(230,46);
        rt.anchoredPosition=new Vector2(0,40);
        Image image=root.GetComponent<Image>();
        image.sprite=Resources.Load<Sprite>("UI/HomeEditorControlPill");
        image.type=Image.Type.Sliced;
        image.color=new Color(.55f,.4f,.25f,.18f);
        Button button=root.GetComponent<Button>();
        button.onClick.AddListener(()=>
        {
            // Clicks are ignored while the book is turning or opening. Otherwise the controls page
            // is closed only when the field guide is open.
            if(guide.spreadBook!=null&&(guide.spreadBook.IsTurning||guide.spreadBook.IsOpening))
                return;
            if(guide.systemManagerScript!=null && guide.systemManagerScript.IsFieldGuideOpen)
                guide.CloseControlsPage();
        });
        if(music)
        {
            // This highlight fills the button and starts inactive. It is handed to
            // MusicSubMenuOptions, and this class never activates it itself.
            GameObject selected=new GameObject("Back to settings selected",typeof(RectTransform),typeof(Image));
            selected.transform.SetParent(root.transform,false);
            Image lamp=selected.GetComponent<Image>();
            lamp.sprite=image.sprite;lamp.type=image.type;
            lamp.color=new Color(.55f,.4f,.25f,.30f);
            lamp.raycastTarget=false;
            lamp.rectTransform.anchorMin=Vector2.zero;lamp.rectTransform.anchorMax=Vector2.one;
            lamp.rectTransform.offsetMin=lamp.rectTransform.offsetMax=Vector2.zero;
            selected.SetActive(false);
            guide.MusicSubMenuOptions.Add(selected);
            template.margin=new Vector4(10,12,10,100);
        }

        // The label stretches over the whole button with raycasting off, so clicks reach the
        // button's Image.
        GameObject textObject=new GameObject("Label",typeof(RectTransform),typeof(TextMeshProUGUI));
        TextMeshProUGUI text=textObject.GetComponent<TextMeshProUGUI>();
        text.transform.SetParent(root.transform,false);
        text.rectTransform.anchorMin=Vector2.zero;text.rectTransform.anchorMax=Vector2.one;
        text.rectTransform.offsetMin=text.rectTransform.offsetMax=Vector2.zero;
        text.font=template.font;text.fontSize=22;text.color=Ink;text.alignment=TextAlignmentOptions.Center;
        text.text="Back to settings";text.raycastTarget=false;
    }

    /// <summary>
    /// Creates an empty child in the parent's space with the given size and anchored position. Here
    /// it backs every paper element, the frame and the sheet.
    /// </summary>
    internal static RectTransform Rect(string name,Transform parent,Vector2 size,Vector2 position)
    {
        RectTransform rt=(RectTransform)new GameObject(name,typeof(RectTransform)).transform;
        rt.SetParent(parent,false);rt.sizeDelta=size;rt.anchoredPosition=position;return rt;
    }
    /// <summary>
    /// Text is 326 wide and auto sizes from two points below the requested size up to that size. It
    /// is top-left aligned for body text and centred for titles, captions and footers.
    /// </summary>
    static TMP_Text Text(string name,string value,float y,float height,float size,bool bold,bool centered,ref Block block)
    {
        TextMeshProUGUI t=Rect(name,block.sheet,new Vector2(326,height),new Vector2(0,y)).gameObject.AddComponent<TextMeshProUGUI>();
        t.font=block.template.font;t.text=value;t.color=Ink;t.fontSize=size;t.fontSizeMax=size;t.fontSizeMin=size-2;
        t.enableAutoSizing=true;t.fontStyle=bold ? FontStyles.Bold : FontStyles.Normal;
        t.alignment=centered ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft;
        t.textWrappingMode=TextWrappingModes.Normal;t.raycastTarget=false;
        return t;
    }
    static void Rule(string name,float y,ref Block block)
    {
        Image line=Rect(name,block.sheet,new Vector2(326,2),new Vector2(0,y)).gameObject.AddComponent<Image>();
        line.sprite=PauseNoteStyle.SelectedQuestMarkerSprite;
        line.color=new Color(Ink.r,Ink.g,Ink.b,.35f);
        line.raycastTarget=false;
    }
    /// <summary>
    /// A tinted pill 342 wide, slightly wider than the 326 wide text, so it frames the paragraph.
    /// The outline, offset by .65, adds a faint edge in the text colour.
    /// </summary>
    static void Paragraphs(string name,float y,float height,ref Block block)
    {
        Image paragraphs=Rect(name,block.sheet,new Vector2(342,height),new Vector2(0,y)).gameObject.AddComponent<Image>();
        paragraphs.sprite=Resources.Load<Sprite>("UI/HomeEditorControlPill");
        paragraphs.type=Image.Type.Sliced;paragraphs.color=new Color(.68f,.55f,.36f,.18f);
        paragraphs.raycastTarget=false;
        Outline outline=paragraphs.gameObject.AddComponent<Outline>();
        outline.effectColor=new Color(Ink.r,Ink.g,Ink.b,.16f);outline.effectDistance=new Vector2(.65f,-.65f);
    }
}
