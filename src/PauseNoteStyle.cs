/*
 * Builds procedural textures and sprites for a notebook-style pause screen and restyles the pause
 * menu with them. Each texture or sprite is made on first use, cached in a static field and
 * flagged DontSave, so callers share one instance. Apply lays the four main buttons on the paper's
 * ruled lines, has ConfigurePaper and ApplyPaper draw blue ruling clipped to the card's shape, and
 * gives each button a marker highlight through StyleButton. The button layout and the ruling both
 * come from 88% of the content height and the 58/754 rule ratio, which keeps them aligned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class PauseNoteStyle
{
    /// <summary>
    /// Cached textures built by CreatePaper and CreateMarker; marker is the wobbly swipe shared by
    /// styled buttons, cellMarker the straight variant behind MarkerCellSprite.
    /// </summary>
    static Texture2D ruledPaper, marker, cellMarker;
    static Sprite markerSprite, questPill, bannerPill, selectedQuestMarker;
    public static Sprite SelectedQuestMarkerSprite
    {
        get
        {
            if(selectedQuestMarker != null) return selectedQuestMarker;
            // The alpha is a soft-edged band about 50 rows tall centred on row 32, with a faint
            // ripple along x; the ends fade in over 2 pixels with a slight slant by row.
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy.
            var texture=new Texture2D(512,64,TextureFormat.RGBA32,false){name="Straight quest highlighter",hideFlags=HideFlags.DontSave};
            var pixels=new Color[512*64];
            for(int y=0;y<64;y++)for(int x=0;x<512;x++)
            {
                float stroke=Mathf.Clamp01(26f-Mathf.Abs(y+.5f-32f)+Mathf.Sin(x*.12f)*.25f);
                float edges=Mathf.Clamp01((x-3f-y*.08f)/2f)*Mathf.Clamp01((508f-x+y*.04f)/2f);
                pixels[y*512+x]=new Color(1,1,1,stroke*edges*(.98f+.02f*Mathf.Sin(y*1.7f)));
            }
            texture.SetPixels(pixels);texture.Apply(false,true);
            selectedQuestMarker=Sprite.Create(texture,new Rect(0,0,512,64),new Vector2(.5f,.5f),100);
            selectedQuestMarker.name="Straight quest highlighter";selectedQuestMarker.hideFlags=HideFlags.DontSave;
            return selectedQuestMarker;
        }
    }
    /// <summary>
    /// Builds a capsule 512 pixels wide whose height follows the aspect of size. Only the first
    /// call's size counts; later calls return the cached sprite whatever size they pass.
    /// </summary>
    public static Sprite BannerPillSprite(Vector2 size)
    {
        if(bannerPill!=null)return bannerPill;
        // Example: size 400x50 gives 512*50/400 = 64 rows and a radius of 32; the 0.01 floor stops
        // a zero width from dividing by zero, and the 8-row floor keeps very flat sizes drawable.
        int height=Mathf.Max(8,Mathf.RoundToInt(512f*size.y/Mathf.Max(.01f,size.x)));
        var texture=new Texture2D(512,height,TextureFormat.RGBA32,false){hideFlags=HideFlags.DontSave};
        var pixels=new Color[512*height];float radius=height*.5f;
        for(int y=0;y<height;y++)for(int x=0;x<512;x++)
        {
            Vector2 center=new Vector2(x+.5f,y+.5f);
            // Distance to the nearest point on the middle-row segment from x=radius to
            // x=512-radius; radius minus that distance gives a capsule with a 1-pixel soft edge.
            float distance=Vector2.Distance(center,new Vector2(Mathf.Clamp(center.x,radius,512-radius),radius));
            pixels[y*512+x]=new Color(1,1,1,Mathf.Clamp01(radius-distance));
        }
        texture.SetPixels(pixels);texture.Apply(false,true);
        // 512/size.x pixels per unit makes the sprite size.x units wide: with 400 that is 1.28, so
        // 512 pixels span 400 units.
        bannerPill=Sprite.Create(texture,new Rect(0,0,512,height),new Vector2(.5f,.5f),512f/Mathf.Max(.01f,size.x));
        bannerPill.name="Quest banner pill";bannerPill.hideFlags=HideFlags.DontSave;
        return bannerPill;
    }
    public static Sprite QuestPillSprite
    {
        get
        {
            if(questPill!=null) return questPill;
            var texture=new Texture2D(128,64,TextureFormat.RGBA32,false){name="Quest tan pill",hideFlags=HideFlags.DontSave};
            var pixels=new Color[128*64];
            for(int y=0;y<64;y++)for(int x=0;x<128;x++)
            {
                Vector2 point=new Vector2(x+.5f,y+.5f);
                // A radius-32 capsule around the segment x 32..96, so the 128x64 texture is two
                // round caps joined by a flat middle.
                float distance=Vector2.Distance(point,new Vector2(Mathf.Clamp(point.x,32,96),32));
                pixels[y*128+x]=new Color(1,1,1,Mathf.Clamp01(32-distance));
            }
            texture.SetPixels(pixels);texture.Apply(false,true);
            // A 32-pixel left and right border lets a sliced Image stretch the flat middle while
            // the caps keep their shape.
            questPill=Sprite.Create(texture,new Rect(0,0,128,64),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect,new Vector4(32,0,32,0));
            questPill.name="Quest pill";questPill.hideFlags=HideFlags.DontSave;
            return questPill;
        }
    }
    public static Sprite MarkerCellSprite
    {
        get
        {
            // Uses the straight marker texture, kept apart from the wobbly one Apply stores in
            // marker.
            if(cellMarker==null) cellMarker=CreateMarker(true);
            if(markerSprite==null) markerSprite=Sprite.Create(cellMarker,new Rect(0,0,cellMarker.width,cellMarker.height),new Vector2(.5f,.5f),100);
            markerSprite.name="Quest marker cell";markerSprite.hideFlags=HideFlags.DontSave;
            return markerSprite;
        }
    }

    public static void Apply(CardenPauseMenu menu)
    {
        // Does nothing unless the menu has a presentation whose menuContent is a RectTransform.
        if (menu.presentation == null || menu.presentation.menuContent == null) return;
        var content = menu.presentation.menuContent as RectTransform;
        if (content == null) return;
        if (ruledPaper == null) ruledPaper = CreatePaper();
        if (marker == null) marker = CreateMarker();
        ConfigurePaper(content);
        var buttons = new[] { menu.resumeButton, menu.settingsButton, menu.saveButton, menu.quitButton };
        // buttonHeight is one rule gap (58 of the texture's 754 rows) scaled to the same 88%
        // reference height ConfigurePaper gives the ruling.
        float drawingHeight = content.rect.height * .88f;
        float buttonHeight = drawingHeight * 58f / 754f;
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] == null) continue;
            var rect = (RectTransform)buttons[i].transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.sizeDelta = new Vector2(content.rect.width * .76f, buttonHeight * 2f);
            // -0.44 of the height is the bottom of the centred drawing area, and the buttons sit
            // 10.5, 7.5, 4.5 and 1.5 gaps above it. Example: content 1000 tall gives buttonHeight
            // about 67.7 and the first button at y about 271. A null button keeps its empty slot.
            rect.anchoredPosition = new Vector2(0, -content.rect.height * .44f + buttonHeight * (10.5f - i * 3f));
            StyleButton(buttons[i], new Color(.96f, .69f, .22f, .6f));
        }
        PauseMusicSettingsPresentation.Apply(menu, content);
        if (menu.backButton != null) StyleButton(menu.backButton, new Color(.32f, .66f, .88f, .48f));
        // Includes inactive labels; those inside buttons are kept, and only the title texts and
        // any text containing F10 are switched off.
        foreach (var label in content.GetComponentsInChildren<TMP_Text>(true))
        {
            if (label.GetComponentInParent<Button>() != null) continue;
            if (label.text == "Paused" || label.text == "Take a breather." || label.text.Contains("F10"))
                label.gameObject.SetActive(false);
        }
    }
    static void ConfigurePaper(RectTransform content)
    {
        // The content's parent is the card whose Image gets the ruling; if it is not a
        // RectTransform, the cast throws.
        var card = (RectTransform)content.parent;
        ApplyPaper(card.GetComponent<Image>(), content.rect.height * .88f, content);
    }
    public static void ApplyPaper(Image original, float rulingReferenceHeight, Transform legacyContent = null)
    {
        if (original == null || original.sprite == null) return;
        if (ruledPaper == null) ruledPaper = CreatePaper();
        // Reusing an existing clip child means later calls update the same objects instead of
        // stacking new ones.
        var clip = original.transform.Find("Notebook ruling clip") as RectTransform;
        if (clip == null)
        {
            var go = new GameObject("Notebook ruling clip", typeof(RectTransform), typeof(Image), typeof(Mask));
            // As first sibling the clip draws before the card's other children, keeping the ruling
            // behind the menu content.
            go.transform.SetParent(original.transform, false); go.transform.SetAsFirstSibling();
            clip = (RectTransform)go.transform;
        }
        clip.anchorMin = Vector2.zero; clip.anchorMax = Vector2.one; clip.offsetMin = clip.offsetMax = Vector2.zero;
        var clone = clip.GetComponent<Image>();
        // The clone copies the card's sprite and slicing so the Mask clips the ruling to the
        // card's outline; showMaskGraphic false keeps the copy itself invisible.
        clone.sprite = original.sprite; clone.type = original.type; clone.preserveAspect = original.preserveAspect;
        clone.raycastTarget = false; clip.GetComponent<Mask>().showMaskGraphic = false;

        var ruling = clip.Find("Blue notebook ruling") as RectTransform;
        // A ruling left under the legacy content is moved into the clip rather than duplicated.
        if (ruling == null && legacyContent != null) ruling = legacyContent.Find("Blue notebook ruling") as RectTransform;
        if (ruling == null) ruling = new GameObject("Blue notebook ruling", typeof(RectTransform), typeof(RawImage)).transform as RectTransform;
        ruling.SetParent(clip, false);
        ruling.anchorMin = new Vector2(.06f, 0); ruling.anchorMax = new Vector2(.94f, 1); ruling.offsetMin = ruling.offsetMax = Vector2.zero;
        var raw = ruling.GetComponent<RawImage>(); raw.texture = ruledPaper; raw.raycastTarget = false;
        // With Repeat wrapping, a UV height of card height over reference height tiles the texture
        // once per reference height. Example: card 1000 and reference 880 give 1.136, so each rule
        // gap covers about 67.7 units, matching Apply's buttonHeight.
        raw.uvRect = new Rect(0, 0, 1, original.rectTransform.rect.height / Mathf.Max(1, rulingReferenceHeight));
    }
    /// <summary>
    /// Apply repeats these values as 58f and 754f. 754 is exactly 13 gaps of 58, so the rules stay
    /// evenly spaced across the repeat seam.
    /// </summary>
    const int RuleSpacing = 58, PaperTextureHeight = 754;

    static void StyleButton(Button button, Color color)
    {
        // With no transition and a transparent Image, the marker highlight is the button's only
        // visible background.
        button.transition = Selectable.Transition.None;
        var art = button.GetComponent<Image>(); if (art != null) art.color = Color.clear;
        var label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) { label.gameObject.SetActive(true); var rect=label.rectTransform;rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=new Vector2(12,0);rect.offsetMax=new Vector2(-12,0);rect.localScale=Vector3.one;rect.localRotation=Quaternion.identity;label.alignment=TextAlignmentOptions.Center; label.fontStyle=FontStyles.Bold|FontStyles.UpperCase;label.color=new Color(.26f,.2f,.14f);label.raycastTarget=false;
            label.enableAutoSizing = true; label.fontSizeMin = 18f;
            // Auto-sizing caps the font at 68% of the button height, within 18 to 96.
            label.fontSizeMax = Mathf.Min(96f, ((RectTransform)button.transform).rect.height * .68f); }
        var pauseMarker = button.GetComponent<PauseMarkerHighlight>();
        // Reusing an existing PauseMarkerHighlight stops repeated styling from adding a second
        // one.
        if (pauseMarker == null) pauseMarker = button.gameObject.AddComponent<PauseMarkerHighlight>();
        pauseMarker.Configure(marker, color);
    }

    public static void StyleNoteButton(Button button)
    {
        // This can run before Apply, so it builds the shared marker itself rather than passing
        // Configure a null texture.
        if (marker == null) marker = CreateMarker();
        StyleButton(button, new Color(.32f, .66f, .88f, .48f));
        var label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) { label.color = Color.black; label.outlineWidth = 0; }
    }

    static Texture2D CreatePaper()
    {
        var texture = new Texture2D(512, PaperTextureHeight, TextureFormat.RGBA32, false) { name = "Pause blue ruled paper", hideFlags = HideFlags.DontSave };
        texture.wrapMode = TextureWrapMode.Repeat;
        var pixels = new Color[512 * PaperTextureHeight];
        for (int y = 0; y < PaperTextureHeight; y++) for (int x = 0; x < 512; x++)
        {
            // Two-row lines every 58 rows at 30% alpha form the horizontal rules.
            float a = y % RuleSpacing < 2 ? .3f : 0;
            // Columns 36 and 37 form the margin line; where it crosses a rule, its 22% alpha
            // replaces the rule's 30%.
            if (x >= 36 && x <= 37) a = .22f;
            pixels[y * 512 + x] = new Color(.29f, .53f, .76f, a);
        }
        texture.SetPixels(pixels); texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Unless straight, each column's band centre and half-height wobble by up to 2 pixels.
    /// </summary>
    static Texture2D CreateMarker(bool straight = false)
    {
        var texture = new Texture2D(512, 64, TextureFormat.RGBA32, false) { name = "Pause marker swipe", hideFlags = HideFlags.DontSave };
        var pixels = new Color[512 * 64];
        for (int x = 0; x < 512; x++)
        {
            float center = straight ? 32 : 32 + Mathf.Sin(x * .036f) * 2;
            float radius = straight ? 22 : 22 + Mathf.Sin(x * .09f) * 2;
            for (int y = 0; y < 64; y++)
            {
                float stroke = Mathf.Clamp01(radius - Mathf.Abs(y - center));
                // The ends fade over 8 pixels from offsets that vary with y%9 and y%7, making
                // ragged brush edges.
                float edges = Mathf.Clamp01((x - 5 - y % 9) / 8f) * Mathf.Clamp01((505 - x - y % 7) / 8f);
                // Streaks vary the stroke's alpha between 0.7 and 1 across rows.
                pixels[y * 512 + x] = new Color(1, 1, 1, stroke * edges * (.85f + .15f * Mathf.Sin(y * 2.3f)));
            }
        }
        texture.SetPixels(pixels); texture.Apply(false, true);
        return texture;
    }
}
