/*
 * Builds a paged screen at runtime inside the guide book's settings area. It lists the rebindable
 * keyboard/mouse or controller bindings, plus fixed reference controls, and lets the player change
 * them. Create copies placement, canvas and font from the music settings panel and builds every
 * button in a fixed order: device tabs 0–1, binding rows 2–7, Previous/Next 8–9, Restore defaults
 * 10 and Back 11. SetDevice rebuilds the entry list and Refresh repaints the current page from it.
 * Rebinding hands listening to ControlBindingSettings and reports back through a callback. Cursor
 * state is saved on enable or Show and restored in OnDisable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

public sealed class GuidebookControlsPage : MonoBehaviour
{
    /// <summary>
    /// Order matches creation order, so code elsewhere addresses buttons by fixed index.
    /// </summary>
    readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// When action is null the entry is a fixed reference control, and binding is an index into
    /// fixedEntries rather than into action.bindings.
    /// </summary>
    readonly List<(InputAction action,int binding)> entries = new List<(InputAction,int)>();
    readonly List<(string label,string path)> fixedEntries = new List<(string,string)>();
    readonly List<TMP_Text> rowLabels = new List<TMP_Text>();
    readonly List<TMP_Text> bindingLabels = new List<TMP_Text>();
    readonly List<Image> bindingIcons = new List<Image>();
    /// <summary>
    /// lastClickFrame stops a button acting twice in one frame, for example when Select and a
    /// pointer click both invoke it.
    /// </summary>
    int lastClickFrame=-1;FieldGuideNav owner;InputActionAsset asset;TMP_FontAsset font;RectTransform content;TMP_Text status,pageCounter;bool controller,confirmReset;int page,selected;
    /// <summary>
    /// Entry index waiting for a second press to apply a conflict swap with pendingSwapPath; -1
    /// means none.
    /// </summary>
    int pendingSwapEntry=-1;string pendingSwapPath;
    /// <summary>
    /// ownsCursor records that the cursor state before opening has been saved and must be restored;
    /// awaitingRelease is true while capture waits for inputs to be let go.
    /// </summary>
    UnityEngine.CursorLockMode previousCursorLock;bool previousCursorVisible;bool ownsCursor;bool awaitingRelease;const int PageSize=6;
    /// <summary>
    /// Controller profile the page was last refreshed for; LateUpdate compares it each frame.
    /// </summary>
    string displayedProfile;
    static readonly Color Brown=new Color32(112,78,51,255);
    public bool IsOpen=>gameObject.activeInHierarchy;
    public static GuidebookControlsPage Create(FieldGuideNav owner)
    {
        var panelTransform=(RectTransform)owner.SettingsMusicPanel.transform;
        var root=new GameObject("Settings--Control Rebinding",typeof(RectTransform));var rect=(RectTransform)root.transform;
        // Parents under the spread book's controls host when there is one, otherwise beside the
        // music panel, then takes the panel's exact rect.
        rect.SetParent(owner.spreadBook!=null ? owner.spreadBook.controlsHost : panelTransform.parent,false);CopyRect(panelTransform,rect);
        var page=root.AddComponent<GuidebookControlsPage>();page.owner=owner;page.asset=ActionMapManager.Instance.RuntimeActions;
        var sourceCanvas=owner.SettingsMusicPanel.GetComponentInChildren<Canvas>(true);
        var canvasObject=new GameObject("Canvas",typeof(RectTransform),typeof(Canvas),typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(root.transform,false);CopyRect((RectTransform)sourceCanvas.transform,(RectTransform)canvasObject.transform);
        var canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=sourceCanvas.renderMode;canvas.worldCamera=sourceCanvas.worldCamera;canvas.sortingOrder=sourceCanvas.sortingOrder;
        // Requires a TMP_Text named Title under the music panel; Linq First throws if none exists.
        page.font=owner.SettingsMusicPanel.GetComponentsInChildren<TMP_Text>(true).First(t=>t.name=="Title").font;
        page.content=new GameObject("Controls Content",typeof(RectTransform)).GetComponent<RectTransform>();page.content.SetParent(canvas.transform,false);
        page.content.anchorMax=page.content.anchorMin=new Vector2(.5f,.5f);page.content.anchoredPosition=new Vector2(.06f,0);
        page.content.sizeDelta=new Vector2(426,690);page.content.localScale=new Vector3(.005f,.005f,-.005f);
        page.Label("CONTROLS",new Vector2(.06f,.91f),new Vector2(.94f,.99f),36);
        page.AddButton("Keyboard / Mouse",.04f,.77f,.48f,.86f,()=>page.SetDevice(false));
        page.AddButton("Controller",.52f,.77f,.96f,.86f,()=>page.SetDevice(true));
        // Rows are 0.072 tall and step down by 0.077; row 0 spans 0.65–0.722 and row 5 spans
        // 0.265–0.337. capturedRow gives each click lambda its own copy of the row number. The
        // caption label is narrowed to the left 70%.
        for(int row=0;row<PageSize;row++){int capturedRow=row;var b=page.AddButton("",.04f,.65f-row*.077f,.96f,.722f-row*.077f,()=>page.Rebind(capturedRow));page.rowLabels.Add(b.GetComponentInChildren<TMP_Text>());var t=page.rowLabels[row];t.rectTransform.anchorMax=new Vector2(.70f,1);t.alignment=TextAlignmentOptions.MidlineLeft;t.rectTransform.offsetMin=new Vector2(15,2);t.enableAutoSizing=true;t.fontSizeMin=14;t.fontSizeMax=18;t.textWrappingMode=TextWrappingModes.NoWrap;
            // The value label fills the remaining right 30% of the row button.
            var binding=page.Label("",new Vector2(.70f,0),Vector2.one,21,b.transform);binding.name="Binding Value";binding.enableAutoSizing=true;binding.fontSizeMin=14;binding.fontSizeMax=21;binding.textWrappingMode=TextWrappingModes.NoWrap;page.bindingLabels.Add(binding);
            // The icon is centred at 72% across and is hidden until Refresh finds a sprite.
            var icon=new GameObject("Controller Button Icon",typeof(RectTransform),typeof(Image)).GetComponent<Image>();icon.transform.SetParent(b.transform,false);icon.rectTransform.anchorMin=icon.rectTransform.anchorMax=new Vector2(.72f,.5f);icon.rectTransform.sizeDelta=new Vector2(24,24);icon.preserveAspect=true;icon.raycastTarget=false;page.bindingIcons.Add(icon);}
        page.AddButton("Previous",.04f,.19f,.48f,.25f,()=>page.ChangePage(-1));page.AddButton("Next",.52f,.19f,.96f,.25f,()=>page.ChangePage(1));
        page.AddButton("Restore defaults",.04f,.105f,.65f,.17f,page.ResetBindings);page.AddButton("Back",.70f,.105f,.96f,.17f,page.Back);
        var counterPill=new GameObject("Page Counter",typeof(RectTransform),typeof(Image));counterPill.transform.SetParent(page.content,false);var counterRect=(RectTransform)counterPill.transform;counterRect.anchorMin=counterRect.anchorMax=new Vector2(.5f,.073f);counterRect.sizeDelta=new Vector2(70,30);
        var counterImage=counterPill.GetComponent<Image>();counterImage.sprite=Resources.Load<Sprite>("UI/HomeEditorControlPill");counterImage.type=Image.Type.Sliced;counterImage.color=new Color(.35f,.22f,.12f,.10f);counterImage.raycastTarget=false;
        page.pageCounter=page.Label("",Vector2.zero,Vector2.one,16,counterPill.transform);page.pageCounter.textWrappingMode=TextWrappingModes.NoWrap;
        page.status=page.Label("",new Vector2(.04f,.015f),new Vector2(.96f,.05f),17);page.status.enableAutoSizing=true;page.status.fontSizeMin=12;page.status.fontSizeMax=17;
        // Stays hidden until PreparePage or Show activates it.
        root.SetActive(false);
        return page;
    }
    public void PreparePage()
    {
        gameObject.SetActive(true);
        // On first preparation the device comes from the first PlayerInput's scheme; after that
        // the chosen device is kept and only repainted.
        if(entries.Count==0)SetDevice(PlayerInput.all.Count>0 && PlayerInput.all[0].currentControlScheme=="Gamepad");else Refresh();
        // Forces text meshes to rebuild at once so the page is laid out on the frame it appears.
        foreach(var text in GetComponentsInChildren<TMP_Text>(true))text.ForceMeshUpdate(true);
    }
    void OnEnable()
    {
        ControlBindingSettings.Changed+=OnBindingsChanged;
        // Keeps an already saved cursor state from being overwritten by one this page has changed.
        if(ownsCursor)return;
        previousCursorLock=UnityEngine.Cursor.lockState;previousCursorVisible=UnityEngine.Cursor.visible;ownsCursor=true;
    }
    /// <summary>
    /// The status check ignores change events until Create has built its labels; closed pages also
    /// skip repainting.
    /// </summary>
    void OnBindingsChanged(){if(status!=null && IsOpen)Refresh();}
    static void CopyRect(RectTransform from,RectTransform to)
    {
        to.anchorMin=from.anchorMin;to.anchorMax=from.anchorMax;to.pivot=from.pivot;to.sizeDelta=from.sizeDelta;
        to.anchoredPosition3D=from.anchoredPosition3D;to.localRotation=from.localRotation;to.localScale=from.localScale;
    }
    TMP_Text Label(string text,Vector2 min,Vector2 max,float size,Transform parent=null)
    {
        // Labels go under content unless a parent is given.
        var t=new GameObject("Label",typeof(RectTransform),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();t.transform.SetParent(parent!=null ? parent : content,false);
        t.rectTransform.anchorMin=min;t.rectTransform.anchorMax=max;t.rectTransform.offsetMin=new Vector2(6,2);t.rectTransform.offsetMax=new Vector2(-6,-2);t.font=font;t.fontSize=size;t.color=Brown;t.alignment=TextAlignmentOptions.Center;t.fontStyle=FontStyles.Normal;t.overflowMode=TextOverflowModes.Ellipsis;t.textWrappingMode=TextWrappingModes.Normal;t.raycastTarget=false;t.text=text;return t;
    }
    Button AddButton(string text,float left,float bottom,float right,float top,UnityAction action)
    {
        var objectOwner=new GameObject(text.Length==0 ? "Binding" : text,typeof(RectTransform),typeof(Image),typeof(Button));objectOwner.transform.SetParent(content,false);
        var rect=(RectTransform)objectOwner.transform;rect.anchorMin=new Vector2(left,bottom);rect.anchorMax=new Vector2(right,top);rect.offsetMin=rect.offsetMax=Vector2.zero;
        var image=objectOwner.GetComponent<Image>();image.color=new Color(.35f,.22f,.12f,.10f);image.sprite=Resources.Load<Sprite>("UI/HomeEditorControlPill");image.type=Image.Type.Sliced;
        var button=objectOwner.GetComponent<Button>();button.targetGraphic=image;button.navigation=new Navigation{mode=Navigation.Mode.None};
        // The index equals this button's position in buttons; the listener uses it to track
        // selection.
        int index=buttons.Count;
        // Clicks are dropped while closed, while the book is turning, during release waiting or
        // listening, and on a repeated same-frame call. Only the tabs and Previous/Next play the
        // confirm sound here, because the other actions play their own; Back closes the page, so
        // IsOpen stops its sound.
        button.onClick.AddListener(()=>{if(!IsOpen || (owner.spreadBook != null && owner.spreadBook.IsTurning) || awaitingRelease || ControlBindingSettings.IsListening || lastClickFrame==Time.frameCount)return;lastClickFrame=Time.frameCount;selected=index;action();Highlight();if(IsOpen && (index<2 || index==8 || index==9))CardenUiSfx.Confirm();});buttons.Add(button);
        Label(text,Vector2.zero,Vector2.one,21,objectOwner.transform);
        return button;
    }
    public void Show()
    {
        // Same guard as OnEnable, for when Show runs on an already enabled page.
        if(!ownsCursor)
        {
            previousCursorLock=UnityEngine.Cursor.lockState;previousCursorVisible=UnityEngine.Cursor.visible;ownsCursor=true;
        }
        owner.SettingsMusicPanel.SetActive(false);
        if(owner.SettingsControllerConfigPanel!=null)owner.SettingsControllerConfigPanel.SetActive(false);
        owner.SettingsMainSelectPanel.SetActive(true);gameObject.SetActive(true);
        // Unlike PreparePage, Show always re-derives the device from the current scheme and resets
        // selection to the first tab.
        controller=PlayerInput.all.Count>0 && PlayerInput.all[0].currentControlScheme=="Gamepad";selected=0;SetDevice(controller);
    }
    void SetDevice(bool value)
    {
        // Picks the profile matching the connected gamepad before the list is built; with no
        // gamepad the current profile stays.
        if(value && Gamepad.current!=null)
        {
            ControlBindingSettings.SelectControllerProfile(asset,ControlBindingSettings.ProfileForDevice(Gamepad.current));
        }
        // Switching device also clears page, reset confirmation and pending swap, since they refer
        // to the old list.
        controller=value;page=0;confirmReset=false;pendingSwapEntry=-1;entries.Clear();fixedEntries.Clear();
        // Keyboard mode lists both visible <Keyboard> and <Mouse> bindings; controller mode lists
        // only visible <Gamepad> bindings.
        foreach(var action in asset)for(int i=0;i<action.bindings.Count;i++)
        {
            if(ControlBindingSettings.IsVisible(action,i) &&
                action.bindings[i].path.StartsWith(controller?"<Gamepad>":"<Keyboard>"))
                entries.Add((action,i));
            else if(!controller && ControlBindingSettings.IsVisible(action,i) && action.bindings[i].path.StartsWith("<Mouse>"))
                entries.Add((action,i));
        }
        // Fixed entries are appended after all action bindings, so they appear on the last pages.
        void Fixed(string caption,string path){fixedEntries.Add((caption,path));entries.Add((null,fixedEntries.Count-1));}
        // Keyboard mode gets five fixed entries and controller mode three.
        Fixed("Menus · Pause / resume",controller ? "<Gamepad>/start" : "<Keyboard>/f10");
        if(!controller)
        {
            Fixed("Menus · Back / pause","<Keyboard>/escape");
            Fixed("Home editor · Wheel rotate","<Mouse>/scroll/y");
        }
        Fixed("Pause / invoice · Confirm",controller ? "<Gamepad>/buttonSouth" : "<Keyboard>/enter");
        Fixed("Pause / invoice · Cancel",controller ? "<Gamepad>/buttonEast" : "<Keyboard>/escape");
        Refresh();
    }
    void Refresh(string message=null)
    {
        for(int row=0;row<PageSize;row++)
        {
            // Row buttons start at index 2 after the two tabs. Page 2, row 3 maps to entry
            // 2*6+3=15, and rows past the list end are disabled and blanked.
            int index=page*PageSize+row;buttons[row+2].interactable=index<entries.Count;
            if(index>=entries.Count)
            {rowLabels[row].text="";bindingLabels[row].text="";bindingIcons[row].gameObject.SetActive(false);continue;}
            var entry=entries[index];var parsedEditable=entry.action==null || ControlBindingSettings.IsEditable(entry.action,entry.binding);
            // Fixed entries use an empty binding, so the composite check below is false for them.
            var binding=entry.action==null ? new InputBinding() : entry.action.bindings[entry.binding];
            string caption=entry.action!=null ? $"{FriendlyContext(entry.action.actionMap.name)} · {FriendlyAction(entry.action)}" : fixedEntries[entry.binding].label;
            // Composite parts get their part name appended, so each direction of a composite gets
            // its own row.
            if(binding.isPartOfComposite)caption+=" "+binding.name;
            if(!parsedEditable)caption+=" (fixed)";
            if(controller && entry.action!=null && entry.action.actionMap.name=="HomeEditorMap" && entry.action.name=="DeleteObject")
                caption+=" (hold 1s)";
            rowLabels[row].text=caption;
            rowLabels[row].fontSize=18;
            // effectivePath reflects any override the player has applied.
            string path=entry.action!=null ? binding.effectivePath : fixedEntries[entry.binding].path;
            // Controller text comes from ControlPromptIcons for the active profile. Keyboard
            // action bindings use the Input System display string, and fixed keyboard entries use
            // the KeyboardMouse names.
            bindingLabels[row].text=controller ? ControlPromptIcons.DisplayName(path,ControlBindingSettings.ControllerProfile) : entry.action!=null ? entry.action.GetBindingDisplayString(entry.binding) : ControlPromptIcons.DisplayName(path,"KeyboardMouse");
            var icons=Resources.Load<ControlPromptIcons>("UI/ControlPromptIcons");
            // Icons are shown only in controller mode and only when the icon asset loads and has a
            // sprite for the path.
            var icon=controller && icons!=null ? icons.Find(ControlPromptIcons.IconName(path,ControlBindingSettings.ControllerProfile)) : null;
            bindingIcons[row].sprite=icon;bindingIcons[row].gameObject.SetActive(icon!=null);
            // Moves the value text right to 0.77 when an icon sits at 0.72, so they do not
            // overlap.
            bindingLabels[row].rectTransform.anchorMin=new Vector2(icon!=null ? .77f : .70f,0);
        }
        // At least one page. For example, 14 entries give ceil(14/6)=3 pages; Previous needs
        // page>0 and Next needs page+1<3.
        int pages=Mathf.Max(1,Mathf.CeilToInt(entries.Count/(float)PageSize));buttons[8].interactable=page>0;buttons[9].interactable=page+1<pages;
        pageCounter.text=$"{page+1}/{pages}";
        string device=controller ? (ControlBindingSettings.ControllerProfile=="PS4" ? "PlayStation 4" : ControlBindingSettings.ControllerProfile=="PS5" ? "PlayStation 5" : ControlBindingSettings.ControllerProfile=="Xbox" ? "Xbox" : "Controller") : "Keyboard / Mouse";
        buttons[1].GetComponentInChildren<TMP_Text>().text=controller ? device : "Controller";
        // A passed message replaces the default hint. The Restore button shows the pending
        // confirmation state.
        status.text=message ?? device+": select a binding to change it. Fixed controls are labelled.";buttons[10].GetComponentInChildren<TMP_Text>().text=confirmReset?"Confirm reset?":"Restore defaults";
        Highlight();
    }
    /// <summary>
    /// Clamps to the last page; with 14 entries the maximum is 2, and an empty list stays at 0.
    /// Changing page also disarms reset.
    /// </summary>
    void ChangePage(int direction){page=Mathf.Clamp(page+direction,0,Mathf.Max(0,Mathf.CeilToInt(entries.Count/(float)PageSize)-1));confirmReset=false;Refresh();}
    /// <summary>
    /// Any map name not listed is shown as "Exploring".
    /// </summary>
    static string FriendlyContext(string map)=>map switch{"MoveMap"=>"Movement","FieldGuideMap"=>"Guide book","CraftMap"=>"Crafting","CameraMap"=>"Camera","MapMap"=>"Map","DialogueMap"=>"Dialogue","UseToolMap"=>"Tools","UtilityHandMap"=>"Inventory","SleepMap"=>"Sleeping","HomeEditorMap"=>"HQ editor","LetterMap"=>"Letters","SignMap"=>"Signs",_=>"Exploring"};
    static string FriendlyAction(InputAction action)
    {
        string raw=ControlPromptCatalog.Caption(action);
        // A catalog caption equal to the upper-cased action name is replaced by the camelCase name
        // split at lower-to-upper boundaries, such as "DeleteObject" to "Delete Object".
        if(raw==action.name.ToUpperInvariant())raw=System.Text.RegularExpressions.Regex.Replace(action.name,"(?<=[a-z])(?=[A-Z])"," ");
        // Lower-casing first matters because ToTitleCase leaves all-capital words unchanged.
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(raw.ToLowerInvariant());
    }
    void Rebind(int row)
    {
        int index=page*PageSize+row;if(index>=entries.Count)return;confirmReset=false;var (action,binding)=entries[index];
        // Fixed entries and bindings ControlBindingSettings marks as not editable only show a
        // note, and they drop any pending swap.
        if(action==null || !ControlBindingSettings.IsEditable(action,binding)){pendingSwapEntry=-1;Refresh("Fixed control: shown for reference; Restore defaults keeps it unchanged.");return;}
        // Choosing the same row again after a reported conflict applies the swap.
        if(pendingSwapEntry==index)
        {
            // TryApply's message is shown whether or not the swap succeeds.
            if(ControlBindingSettings.TryApply(asset,action,binding,pendingSwapPath,out var message,true)) CardenUiSfx.Success();
            else CardenUiSfx.Denied();
            pendingSwapEntry=-1;Refresh(message);return;
        }
        // Choosing any other row abandons the pending swap.
        pendingSwapEntry=-1;
        CardenUiSfx.Confirm();
        StartCoroutine(CaptureAfterRelease(action,binding,index));
    }
    IEnumerator CaptureAfterRelease(InputAction action,int bindingIndex,int entryIndex)
    {
        // While this flag is set, button clicks and Navigate are ignored.
        awaitingRelease=true;status.text="Release the select button…";
        // Waits one frame so the loop below checks input after the activating press was handled.
        yield return null;
        // Waits until no mouse button, key or gamepad button is held, so the press that chose the
        // row is not captured as the new binding.
        while((Mouse.current!=null && (Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed)) || (Keyboard.current!=null && Keyboard.current.anyKey.isPressed) || (Gamepad.current!=null && Gamepad.current.allControls.OfType<ButtonControl>().Any(b=>b.isPressed)))
        {
            // Pausing or holding Escape during the wait aborts and keeps the old binding.
            if(CardenPauseMenu.IsPaused || (Keyboard.current!=null && Keyboard.current.escapeKey.isPressed)){awaitingRelease=false;Refresh("Cancelled. Previous binding kept.");CardenUiSfx.Cancel();yield break;}
            yield return null;
        }
        awaitingRelease=false;
        string cancelKey=controller ? ControlPromptIcons.DisplayName("<Gamepad>/start",ControlBindingSettings.ControllerProfile) : "Esc";
        status.text="Press the new button… "+cancelKey+" cancels. Times out after 10 seconds.";
        // The callback may arrive after the page is destroyed or closed; Unity's null comparison
        // catches the destroyed case.
        ControlBindingSettings.Begin(asset,action,bindingIndex,message=>{
            if(this==null || !IsOpen)return;
            // The sound is chosen from the message prefix: "Saved." succeeds, "Cancelled."
            // cancels, anything else is denied.
            if(message.StartsWith("Saved."))CardenUiSfx.Success();else if(message.StartsWith("Cancelled."))CardenUiSfx.Cancel();else CardenUiSfx.Denied();
            // A reported conflict arms a swap for this entry; choosing the same row again in
            // Rebind applies it.
            if(!string.IsNullOrEmpty(ControlBindingSettings.ConflictingPath))
            {
                pendingSwapEntry=entryIndex;pendingSwapPath=ControlBindingSettings.ConflictingPath;
            }
            Refresh(message);
        });
    }
    void ResetBindings()
    {
        // Needs two presses. The first only arms it, and a page change, rebind attempt, device
        // switch or Navigate disarms it.
        if(!confirmReset){confirmReset=true;Refresh("Select Restore defaults again to confirm.");CardenUiSfx.Confirm();return;}
        // Resets only the profile for the device being shown.
        ControlBindingSettings.ResetProfile(asset,controller);confirmReset=false;
        Refresh("This profile's defaults restored and saved.");CardenUiSfx.Success();
    }
    public void Navigate(int direction)
    {
        if(ControlBindingSettings.IsListening || awaitingRelease)return;
        pendingSwapEntry=-1;confirmReset=false;
        // Wraps around in either direction and skips disabled buttons, so 11 plus one gives 0. The
        // tabs and Back are never disabled, which ends the loop.
        do selected=(selected+direction+buttons.Count)%buttons.Count; while(!buttons[selected].interactable);Highlight();
    }
    /// <summary>
    /// Goes through the button's listener, so all its guards still apply.
    /// </summary>
    public void Select(){if(!ControlBindingSettings.IsListening)buttons[selected].onClick.Invoke();}
    /// <summary>
    /// Hit-tests the mouse position against interactable buttons using the canvas camera, or the
    /// main camera if unset, and clicks only the first hit.
    /// </summary>
    public void SelectPointer()
    {
        if(ControlBindingSettings.IsListening || Mouse.current==null)return;
        var canvas=GetComponentInChildren<Canvas>();
        var camera=canvas.worldCamera!=null ? canvas.worldCamera : Camera.main;
        foreach(var button in buttons)
        {
            if(button.interactable && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform,Mouse.current.position.ReadValue(),camera))
            {button.onClick.Invoke();return;}
        }
    }
    void LateUpdate()
    {
        if(!IsOpen || CardenPauseMenu.IsPaused)return;
        // A controller profile change, such as plugging in another gamepad, clears pending actions
        // and repaints names and icons.
        if(displayedProfile!=ControlBindingSettings.ControllerProfile)
        {
            displayedProfile=ControlBindingSettings.ControllerProfile;
            pendingSwapEntry=-1;confirmReset=false;
            Refresh();
        }
        // Unlocks and shows the cursor every frame while open and not paused, overriding other
        // code that hides it.
        UnityEngine.Cursor.lockState=UnityEngine.CursorLockMode.None;
        UnityEngine.Cursor.visible=true;
    }
    /// <summary>
    /// Button alpha is 0.035 when disabled, 0.32 when selected, 0.20 for the active device tab and
    /// 0.08 otherwise.
    /// </summary>
    void Highlight(){for(int i=0;i<buttons.Count;i++){bool activeDevice=i==0&&!controller || i==1&&controller;buttons[i].GetComponent<Image>().color=new Color(.55f,.40f,.25f,!buttons[i].interactable ? .035f : i==selected ? .32f : activeDevice?.20f:.08f);}}
    /// <summary>
    /// Hides first, then lets the owner close the controls page.
    /// </summary>
    public void Back(){CardenUiSfx.Cancel();Hide();owner.CloseControlsPage();}
    /// <summary>
    /// Stops any listen in progress before deactivating.
    /// </summary>
    public void Hide(){ControlBindingSettings.Cancel();gameObject.SetActive(false);}
    void OnDisable()
    {
        ControlBindingSettings.Changed-=OnBindingsChanged;
        // Stops a release wait, clears its flag and cancels listening, so no capture outlives the
        // page.
        StopAllCoroutines();awaitingRelease=false;ControlBindingSettings.Cancel();
        // Restores the cursor state saved on opening, then clears ownership so the next opening
        // saves afresh.
        if(ownsCursor){UnityEngine.Cursor.lockState=previousCursorLock;UnityEngine.Cursor.visible=previousCursorVisible;ownsCursor=false;}
    }
}
