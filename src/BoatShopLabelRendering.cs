/*
 * Moves every Image under this object onto a shared price-pill material and every TextMeshPro text
 * onto a copy of its font material that uses the price-text shader. The pass runs again each
 * LateUpdate, so children that are added or reset later are also covered.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Moves boat-shop UI images and texts onto the price-pill and price-text materials.</summary>
public sealed class BoatShopLabelRendering : MonoBehaviour
{
    public const int CaptainOrder = 1000;
    private static Material spriteMaterial;
    private static readonly Dictionary<Material, Material> textMaterials=new Dictionary<Material, Material>();
    private static Material textTemplate;
    private readonly List<Graphic> graphics=new List<Graphic>();
    /// <summary>
    /// The shared material and template load once across all instances; if the price-pill shader is
    /// missing, Apply does nothing at all, texts included.
    /// </summary>
    void OnEnable(){if(spriteMaterial==null){Shader shader=Resources.Load<Shader>("UI/BoatShopPricePill");if(shader!=null)spriteMaterial=new Material(shader){hideFlags=HideFlags.HideAndDontSave};}if(textTemplate==null)textTemplate=Resources.Load<Material>("UI/BoatShopPriceText");}
    void LateUpdate(){Apply();}
    public void Apply()
    {
        if(spriteMaterial==null)return;
        graphics.Clear();GetComponentsInChildren(true,graphics);
        foreach(Graphic graphic in graphics){
            TMP_Text text=graphic as TMP_Text;
            if(text!=null)
            {
                Material baseMaterial=text.fontSharedMaterial;
                // Texts already on the template shader are skipped, so a converted material is
                // never converted again.
                if(baseMaterial==null || textTemplate==null || baseMaterial.shader==textTemplate.shader)continue;
                // Copies are cached per font material, so texts that share a font share one copy;
                // a destroyed copy is rebuilt.
                if(!textMaterials.TryGetValue(baseMaterial,out Material material)||material==null)
                {
                    material=new Material(baseMaterial){hideFlags=HideFlags.HideAndDontSave};
                    material.shader=textTemplate.shader;
                    // Queue 3000 is Unity's transparent render queue.
                    material.renderQueue=3000;
                    textMaterials[baseMaterial]=material;
                }
                text.fontSharedMaterial=material;
            }
            else if(graphic is Image && graphic.material!=spriteMaterial)graphic.material=spriteMaterial;
        }
    }
}
