/*
 * Builds a mystery-pack shop display once and reuses it, then stocks a barrel with it. The Catalog
 * getter lazily makes three hidden objects that are cached in static fields: an inactive template
 * object with a quad cut from the white pack sprite, a foil material, and a runtime catalog with
 * one item that points at the template. These are rebuilt only when the catalog or the template
 * has been lost. Restock reads that catalog, clears the barrel's "Produce Spot" children and fills
 * four stacked holders. TintDisplay gives each placed copy its own hue while the foil material
 * stays shared.
 */
using UnityEngine;
using UnityEngine.Sprites;
/// <summary>
/// The boat's purchasable mystery pack. Built from its sprites on first use.
/// </summary>
public static class BoatMysteryPackStock
{
    /// <summary>
    /// Vertical step between stacked holders in Restock.
    /// </summary>
    public const float StackSpacing = 0.11f;
    /// <summary>
    /// Restock uses this as the sideways offset along boat.right for odd slots, not as a height.
    /// </summary>
    public const float StackHoverLift = 0.06f;
    /// <summary>
    /// Cached catalog, template and foil material, shared by every call for the rest of the
    /// session.
    /// </summary>
    static BoatShopCatalog catalog;
    static GameObject template;
    static Material worldFoil;
    /// <summary>
    /// Loads the asset on each read, and falls back to 20 when the asset or its field is missing.
    /// Max clamps a configured 0 or negative price to 1.
    /// </summary>
    public static int Price => Mathf.Max(1, Resources.Load<BoatPurchasePackAssets>("UI/BoatPurchasePackAssets")?.mysteryPackPrice ?? 20);
    public static Color BaseColor(int variant)
    {
        // Steps the hue by the golden-ratio fraction so neighbouring variants land far apart, then
        // wraps it into 0..1. For example, variant 1 gives 0.08 + 0.618 = 0.698, and variant 2
        // gives 1.316, which wraps to 0.316. The low saturation of 0.18 keeps the tints pale.
        return Color.HSVToRGB(Mathf.Repeat(0.08f + variant * 0.618034f, 1f), 0.18f, 1f);
    }
    public static void TintDisplay(GameObject display, int variant)
    {
        // Looks for the child created in Catalog. A display without that child is left untinted.
        MeshRenderer artwork = display.transform.Find("Pack Artwork")?
            .GetComponent<MeshRenderer>();
        if (artwork == null) { return; }
        // A property block reads the existing per-renderer values, then overrides only _BaseTint.
        // This changes the colour of one copy without instancing the shared worldFoil material.
        MaterialPropertyBlock properties = new MaterialPropertyBlock();
        artwork.GetPropertyBlock(properties);
        properties.SetColor("_BaseTint", BaseColor(variant));
        artwork.SetPropertyBlock(properties);
    }
    public static BoatShopCatalog Catalog
    {
        get
        {
            // Both objects are checked, so a destroyed template (Unity-null) forces a full rebuild
            // even when the catalog survives.
            if (catalog != null && template != null) { return catalog; }
            var assets = Resources.Load<BoatPurchasePackAssets>(
                "UI/BoatPurchasePackAssets");
            // Returns null when either sprite is missing; Restock treats null as nothing to stock.
            if (assets?.whitePack == null || assets.packDetails == null)
            { return null; }
            // HideAndDontSave keeps the template out of the hierarchy and out of saved scenes. It
            // stays inactive because it is only the displayPrefab that copies are made from.
            template = new GameObject("Mystery Pack Display")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            template.SetActive(false);
            // The quad is built in local XY, and turning 90 degrees about X lays it flat and
            // horizontal.
            template.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            GameObject artwork = new GameObject(
                "Pack Artwork",
                typeof(MeshFilter),
                typeof(MeshRenderer));
            artwork.transform.SetParent(template.transform, false);
            artwork.layer = 0;
            MeshRenderer renderer = artwork.GetComponent<MeshRenderer>();
            Mesh surface = new Mesh
            {
                name = "Mystery pack artwork surface",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The quad matches the sprite's local bounds, so the pack keeps the sprite's size and
            // aspect.
            Bounds bounds = assets.whitePack.bounds;
            // Outer UV is (xMin, yMin, xMax, yMax) of the sprite inside its texture or atlas. The
            // four UVs below follow the same corner order as the vertices: bottom-left,
            // bottom-right, top-right, top-left.
            Vector4 uv = DataUtility.GetOuterUV(assets.whitePack);
            surface.vertices = new[]
            {
                new Vector3(bounds.min.x, bounds.min.y, 0f),
                new Vector3(bounds.max.x, bounds.min.y, 0f),
                new Vector3(bounds.max.x, bounds.max.y, 0f),
                new Vector3(bounds.min.x, bounds.max.y, 0f)
            };
            surface.uv = new[]
            {
                new Vector2(uv.x, uv.y),
                new Vector2(uv.z, uv.y),
                new Vector2(uv.z, uv.w),
                new Vector2(uv.x, uv.w)
            };
            surface.colors = new[]
            {
                Color.white,
                Color.white,
                Color.white,
                Color.white
            };
            // Two triangles share the 0–2 diagonal to cover the quad.
            surface.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            surface.RecalculateBounds();
            artwork.GetComponent<MeshFilter>().sharedMesh = surface;
            Shader worldShader = Resources.Load<Shader>(
                "UI/BoatStockPack");
            // Without the shader, no material is assigned here and the catalog is still built.
            if (worldShader != null)
            {
                // The foil is made once and kept across template rebuilds.
                if (worldFoil == null)
                {
                    worldFoil = new Material(worldShader)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    Material referenceMaterial = assets.holographicWrapper;
                    // Copies only the three foil parameters that the wrapper material actually
                    // has; anything missing keeps the shader default.
                    foreach (string name in new[] { "_RainbowStrength", "_SheenStrength", "_Speed" })
                    {
                        if (referenceMaterial != null && referenceMaterial.HasProperty(name))
                        { worldFoil.SetFloat(name, referenceMaterial.GetFloat(name)); }
                    }
                    // 2450 is Unity's AlphaTest queue.
                    worldFoil.renderQueue = 2450;
                    worldFoil.SetTexture("_MainTex", assets.whitePack.texture);
                    worldFoil.SetFloat("_FoilEnabled", 1f);
                    Vector4 sprite = DataUtility.GetOuterUV(assets.whitePack);
                    // Packs the rect as offset plus size: outer UV (0.25, 0.5, 0.75, 1) becomes
                    // (0.25, 0.5, 0.5, 0.5).
                    worldFoil.SetVector("_SpriteUV", new Vector4(
                        sprite.x, sprite.y, sprite.z - sprite.x, sprite.w - sprite.y));
                    Vector4 print = DataUtility.GetOuterUV(assets.packDetails);
                    worldFoil.SetTexture("_PrintTex", assets.packDetails.texture);
                    worldFoil.SetVector("_PrintUV", new Vector4(
                        print.x, print.y, print.z - print.x, print.w - print.y));
                    // This factor sizes the print to 94% of the pack width, and Max guards against
                    // a zero width. For example, a pack 2 wide with a print 1 wide gives 1.88. The
                    // y scale then keeps the print's aspect: a print 1.5 high becomes 2.82, which
                    // on a pack 3 high is 0.94.
                    float wrapperScale = assets.whitePack.bounds.size.x * .94f
                        / Mathf.Max(.001f, assets.packDetails.bounds.size.x);
                    worldFoil.SetVector("_PrintScale", new Vector4(
                        .94f,
                        assets.packDetails.bounds.size.y * wrapperScale
                        / Mathf.Max(.001f, assets.whitePack.bounds.size.y),
                        0f, 0f));
                    worldFoil.SetFloat("_PrintEnabled", 1f);
                }
                renderer.sharedMaterial = worldFoil;
            }
            // The item's coin price is copied from Price now, so a later asset change only takes
            // effect after a rebuild.
            catalog = ScriptableObject.CreateInstance<BoatShopCatalog>();
            catalog.hideFlags = HideFlags.HideAndDontSave;
            catalog.items.Add(new BoatShopCatalog.Item
            {
                mysteryPack = true,
                displayPrefab = template,
                coins = Price,
                quantity = 1
            });
            return catalog;
        }
    }
    /// <summary>Shows up to four packs stacked on one barrel.</summary>
    public static void Restock(Transform boat, Transform barrel, int day)
    {
        // Reading Catalog here may build it. The barrel's Body_ mesh bounds are required to place
        // the stack.
        if (barrel == null || Catalog == null
            || !BoatProduceBarrels.TryBounds(barrel, out Bounds body))
        { return; }
        // Runs in reverse because DestroyImmediate shrinks childCount in edit mode. Deactivating
        // first hides the spot at once, since Destroy in play mode is deferred to the end of the
        // frame.
        for (int i = barrel.childCount - 1; i >= 0; i--)
        {
            Transform child = barrel.GetChild(i);
            if (!child.name.StartsWith("Produce Spot ")) { continue; }
            child.gameObject.SetActive(false);
            if (Application.isPlaying)
            { Object.Destroy(child.gameObject); }
            else
            { Object.DestroyImmediate(child.gameObject); }
        }
        // The new name is what BoatProduceBarrels.Restock looks for first on later days.
        barrel.name = "Mystery Pack Barrel";
        for (int slot = 0; slot < 4; slot++)
        {
            // Holders are found by name and reused, and only new holders get a position. A stack
            // that was already placed keeps its spot on later restocks.
            Transform holder = barrel.Find("Mystery Pack " + (slot + 1).ToString());
            if (holder == null)
            {
                holder = new GameObject("Mystery Pack " + (slot + 1)).transform;
                holder.SetParent(barrel, false);
                // Heights are body top + 0.025 + slot × 0.11, giving 0.025, 0.135, 0.245 and
                // 0.355. Slots alternate −0.06 and +0.06 along boat.right and −6 and +6 degrees of
                // yaw, which staggers the stack.
                holder.position = new Vector3(
                    body.center.x,
                    body.max.y + 0.025f + slot * StackSpacing,
                    body.center.z) + boat.right
                    * (slot % 2 == 0 ? -0.06f : StackHoverLift);
                holder.rotation = boat.rotation
                    * Quaternion.Euler(0f, slot % 2 == 0 ? -6f : 6f, 0f);
            }
            // Reuses the slot component if present so repeated restocks don't stack components.
            BoatTableStockSlot stock = holder.TryGetComponent(out BoatTableStockSlot existing) ? existing
                : holder.gameObject.AddComponent<BoatTableStockSlot>();
            stock.ConfigureStockLimit(1);
            stock.ConfigureTableDisplay();
            // Each slot gets its own key string, and all four slots sell the single catalog item.
            stock.Fill(Catalog, day, slot, "Boat.MysteryPacks.v1." + slot,
                Catalog.items[0], false);
        }
    }
}
