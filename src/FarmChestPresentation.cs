/*
 * Builds a floating row of circular meters, one per resource the chest still requires, and keeps
 * the chest animation in step with hand interaction on the plot. Start measures the chest, creates
 * a world-space canvas in the plot's scene and asks AddResource for each meter. LateUpdate then
 * shows the overlay only while the outline object is active, opens or closes the chest, and, while
 * visible, repositions, bobs and refills the meters from the container's current counts.
 * PlayCompletion hides the overlay for good, and OnDestroy removes the canvas, which is not a
 * child of the plot.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

// Shows the farm build chest's outstanding resources as a world-space overlay of
// circular resource meters, and opens the chest while the plot is being used.
[RequireComponent(typeof(farmPlotBuildStats))]
public sealed class FarmChestPresentation : MonoBehaviour
{
    static readonly int OpenChest = Animator.StringToHash("OpenChest");
    /// <summary>
    /// sliders, roots and resources are parallel lists: index i in each describes the same meter,
    /// and all three are appended together at the end of AddResource.
    /// </summary>
    readonly List<Slider> sliders = new List<Slider>();
    readonly List<RectTransform> roots = new List<RectTransform>();
    readonly List<int> resources = new List<int>();
    public Transform chestRoot; public GameObject outlineRoot, legacyProgress;
    public Animator chestAnimator;
    public Sprite circleSprite, dirtIcon, clayIcon, branchIcon, logIcon;
    public GameObject completionSmoke;

    farmPlotBuildStats stats;
    GameObject display;
    Vector3 localAnchor;
    /// <summary>
    /// Set only by PlayCompletion and never cleared, so after completion the overlay stays hidden
    /// and the chest is held shut.
    /// </summary>
    bool completed;

    void Start()
    {
        stats = GetComponent<farmPlotBuildStats>();
        // Without container data or a chest root, display stays null and LateUpdate returns at its
        // first check.
        if (stats.containerData == null || chestRoot == null) return;
        if (legacyProgress != null) legacyProgress.SetActive(false);
        Bounds b = new Bounds(chestRoot.position, Vector3.zero); bool first = true;
        // Encapsulates every chest renderer, inactive ones included; with none, the bounds stay a
        // zero-size box at the chest root's position.
        foreach (Renderer r in chestRoot.GetComponentsInChildren<Renderer>(true)) { if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds); }
        // The anchor sits 1.6 units above the chest's top and is stored in plot-local space, so
        // the overlay follows the plot if it moves or turns.
        localAnchor = transform.InverseTransformPoint(new Vector3(b.center.x, b.max.y + 1.6f, b.center.z));

        display = new GameObject("Farm Chest Progress", typeof(RectTransform), typeof(Canvas));
        // The canvas is a separate root object rather than a child of the plot, so it is moved
        // into the plot's scene here and destroyed explicitly in OnDestroy.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(display, gameObject.scene);
        display.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        FarmPlotConstructionScriptable c = stats.containerData;
        AddResource(0, c.RequiredDirt, dirtIcon);
        AddResource(1, c.RequiredClay, clayIcon);
        AddResource(2, c.RequiredBranch, branchIcon);
        AddResource(3, c.RequiredLog, logIcon);
        display.SetActive(false);
    }

    void AddResource(int resource, int required, Sprite icon)
    {
        // Resources with no requirement get no meter, so there are between zero and four meters
        // and the list index need not equal the resource number.
        if (required <= 0) return;
        // The resource number (0 dirt, 1 clay, 2 branches, 3 logs) indexes both the name array
        // here and the ring color array below.
        GameObject root = new GameObject(new[] { "Dirt", "Clay", "Branches", "Logs" }[resource], typeof(RectTransform), typeof(Slider));
        root.transform.SetParent(display.transform, false);
        RectTransform rt = (RectTransform)root.transform; rt.sizeDelta = new Vector2(64, 64); rt.localScale = Vector3.one * 0.02f;
        Slider slider = root.GetComponent<Slider>(); slider.interactable = false; slider.navigation = new Navigation { mode = Navigation.Mode.None };
        slider.maxValue = required; slider.wholeNumbers = true;
        Image bg = Graphic<Image>("Background", rt, 64); bg.sprite = circleSprite; bg.color = new Color(.160f, .120f, .080f, .72f);
        HQResourceProgressRing ring = Graphic<HQResourceProgressRing>("Progress", rt, 60); ring.source = slider;
        ring.color = new[] { new Color(.44f, .76f, .36f), new Color(.48f, .68f, .84f), new Color(.93f, .72f, .34f), new Color(.76f, .49f, .28f) }[resource];
        Image icon2 = Graphic<Image>("Icon", rt, 36); icon2.sprite = icon; icon2.preserveAspect = true; icon2.enabled = icon != null;
        resources.Add(resource); sliders.Add(slider); roots.Add(rt);
    }

    static T Graphic<T>(string name,Transform parent,float size)where T:Graphic{GameObject o=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer));o.transform.SetParent(parent,false);((RectTransform)o.transform).sizeDelta=new Vector2(size,size);T g=o.AddComponent<T>();g.raycastTarget=false;g.material=Resources.Load<Material>("UI/HQProgressOverlay");o.AddComponent<DialogueArtworkNightTint>();return g;}

    void LateUpdate()
    {
        if (display == null || stats == null || stats.containerData == null) return;
        bool visible = !completed && outlineRoot != null && outlineRoot.activeInHierarchy;
        display.SetActive(visible);
        ToolSystem tools = ToolSystem.Instance;
        // Open only when this plot owns the active hand-interaction, and close
        // through the same clip.
        if (chestAnimator!=null)
        {
            bool open=!completed&&tools!=null&&tools.isInteractingWithObject&&(Object)tools.collidingObj==(Object)gameObject;
            // GetBool is read before SetBool below, so the open and close sounds are set up only
            // on a change of state, not every frame.
            if(open&&!chestAnimator.GetBool(OpenChest))
                CardenAnimationSfx.AtClip(chestAnimator,"constructionChestOpen",0,
                    ()=>CardenSfx.PlayChestOpen((Object)chestRoot!=null?chestRoot.position:transform.position),
                    ()=>(Object)chestAnimator!=null&&chestAnimator.GetBool(OpenChest));
            else if(!open&&chestAnimator.GetBool(OpenChest))
                CardenAnimationSfx.WhenClosed(chestAnimator,"OpenChest",()=>CardenSfx.PlayChestClose(
                    (Object)chestRoot!=null?chestRoot.position:transform.position));
            chestAnimator.SetBool(OpenChest,open);
        }
        if (!visible) return;
        display.transform.position = transform.TransformPoint(localAnchor);
        if (Camera.main != null) display.transform.rotation = Camera.main.transform.rotation;
        FarmPlotConstructionScriptable c = stats.containerData;
        for (int i = 0; i < roots.Count; i++)
        {
            // Meters are spaced 1.5 units apart around the centre: with three meters, i = 0, 1, 2
            // gives x = -1.5, 0, 1.5. Each bobs 0.065 units with its own period of 2.8 + 0.4i
            // seconds and a phase offset of a third of a turn.
            roots[i].localPosition = new Vector3((i - (roots.Count - 1) * .5f) * 1.5f,
                Mathf.Sin(Time.time * Mathf.PI * 2f / (2.8f + i * .4f) + i * Mathf.PI * 2f / 3f) * .065f, 0);
            int resource = resources[i];
            sliders[i].value = resource == 0 ? c.Dirt : resource == 1 ? c.Clay : resource == 2 ? c.Branch : c.Log;
        }
    }

    public void PlayCompletion()
    {
        if (completed) return; completed = true;
        if (display != null) display.SetActive(false);
        if (completionSmoke != null)
        {
            GameObject s = Instantiate(completionSmoke, chestRoot != null ? chestRoot.position : transform.position, Quaternion.identity);
            CardenSfx.PlayPlacementPoof(s.transform.position);
            Destroy(s, 10f);
        }
    }

    void OnDisable()            { if(display!=null)display.SetActive(false);
        // Deselecting the plot without a final tap must still close.
        if(chestAnimator!=null&&chestAnimator.isActiveAndEnabled)
            chestAnimator.SetBool(OpenChest,false);
    }
    /// <summary>
    /// Needed because the canvas has no parent here and would otherwise outlive the plot.
    /// </summary>
    void OnDestroy() { if(display!=null) Destroy(display); }
}
