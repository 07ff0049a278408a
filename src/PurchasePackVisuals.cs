/*
 * Builds the UI pieces for opening a purchased pack and the screen-space math for sending a
 * revealed card to the hand. Card faces and backs are rebuilt from a card prefab's images inside a
 * fresh 220 by 320 root. When no prefab exists, they fall back to the card-back frame with the
 * card's artwork. SplitTop copies each visible pack graphic into a ripped top piece and an opened
 * body piece through TornCardGraphic, then hides the originals. HandPoint and HandScale map a card
 * or hand slot into the animation canvas, and FlightPoint traces an arc between two points.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public static class PurchasePackVisuals
{
    public static RectTransform CardFace(RectTransform parent, CardID card) => TemplateArtwork(parent, card, false);
    public static RectTransform BlankCardFace(RectTransform parent)
    {
        // A missing asset or card-back template throws instead of returning an empty face.
        BoatPurchasePackAssets templates = Resources.Load<BoatPurchasePackAssets>("UI/BoatPurchasePackAssets");
        if (templates == null || templates.cardBackTemplate == null)
            throw new InvalidOperationException("Card template artwork is not assigned.");
        return TemplateArtwork(parent, templates.cardBackTemplate, true);
    }
    public static RectTransform CardBack(RectTransform parent)
    {
        BoatPurchasePackAssets v=Resources.Load<BoatPurchasePackAssets>("UI/BoatPurchasePackAssets");
        // The prefab is required because TemplateArtwork without one falls back to Card, which
        // calls CardBack again.
        if(v==null||v.cardBackTemplate==null||v.cardBackTemplate.cardPrefab==null)throw new InvalidOperationException("Card-back template artwork is not assigned.");
        RectTransform o=TemplateArtwork(parent,v.cardBackTemplate,true);o.name="Card Back";
        Layer(o,"Pack Card Icon",v.packDetails,new Vector2(180,180));return o;
    }
    static RectTransform TemplateArtwork(RectTransform parent, CardID card, bool backOnly)
    {
        if (card.cardPrefab == null) return Card(parent, card, 1, null);
        RectTransform root = new GameObject("Revealed Card", typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(parent, false); root.sizeDelta = new Vector2(220, 320);
        Transform template = card.cardPrefab.transform;
        RectTransform main = template.Find("MainColor") as RectTransform;
        Texture mainTexture = main != null ? main.GetComponent<Image>()?.sprite?.texture : null;
        // Bounds come from the MainColor child if present, else the whole template. fit scales
        // them uniformly into 220 by 320, so 440 by 800 gives min(0.5, 0.4) = 0.4. Max(1, …)
        // avoids dividing by zero.
        Bounds templateBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(template, main != null ? main : template);
        float fit = Mathf.Min(220 / Mathf.Max(1, templateBounds.size.x), 320 / Mathf.Max(1, templateBounds.size.y));
        foreach (Image part in card.cardPrefab.GetComponentsInChildren<Image>())
        {
            if (!part.enabled || part.sprite == null) continue;
            // Back-only mode keeps just the images sharing MainColor's texture.
            if (backOnly && part.sprite.texture != mainTexture) continue;
            Image image = new GameObject(part.name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            RectTransform rect = image.rectTransform; rect.SetParent(root, false);
            rect.sizeDelta = part.rectTransform.rect.size;
            // Maps the part into template space; its rect centre is offset from the bounds centre
            // and scaled by fit. Scale uses the matrix column lengths, which fold in every parent
            // scale between part and template.
            Matrix4x4 local = template.worldToLocalMatrix * part.transform.localToWorldMatrix;
            rect.localPosition = (local.MultiplyPoint3x4(part.rectTransform.rect.center)-templateBounds.center)*fit;
            rect.localRotation = Quaternion.Inverse(template.rotation) * part.transform.rotation;
            rect.localScale = new Vector3(local.GetColumn(0).magnitude*fit,local.GetColumn(1).magnitude*fit,1);
            image.sprite = part.sprite; image.color = part.color;
            // Drops MainColor's tint so the back shows its sprite's own colours.
            if (backOnly && part.transform == main)
                image.color = Color.white;
            image.material = part.material; image.type = part.type; image.preserveAspect = part.preserveAspect;
            image.fillCenter = part.fillCenter; image.fillMethod = part.fillMethod; image.fillAmount = part.fillAmount;
            image.fillClockwise = part.fillClockwise; image.fillOrigin = part.fillOrigin;
            image.pixelsPerUnitMultiplier = part.pixelsPerUnitMultiplier;
            image.raycastTarget = false;
        }
        return root;
    }
    public static void Layer(RectTransform parent, string name, Sprite sprite, Vector2 size)
    {
        Image image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.transform.SetParent(parent, false);
        RectTransform rect = image.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        image.rectTransform.sizeDelta = size;
        image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
    }
    public static (RectTransform upper, RectTransform body) SplitTop(RectTransform pack)
    {
        // Forces a layout pass so the rects are current before measuring.
        Canvas.ForceUpdateCanvases();
        // Collected before the pieces exist, so the new copies are neither copied again nor
        // disabled below.
        Graphic[] graphics = pack.GetComponentsInChildren<Graphic>();
        Rect bounds = pack.rect;
        // Cuts 16% of the height below the top, so a 500-high pack with yMax 250 cuts at 170.
        float cut = bounds.yMax-bounds.height*.16f;
        RectTransform upper = Piece("Ripped Pack Top", pack, graphics, cut, true);
        RectTransform body = Piece("Opened Pack Body", pack, graphics, cut, false);
        // Disabled only after both pieces are built, since Piece skips graphics that are not
        // active and enabled.
        foreach (Graphic source in graphics) source.enabled = false;
        return (upper, body);
    }
    static RectTransform Piece(string name,RectTransform pack,Graphic[] graphics,float cut,bool upper)
    {
        RectTransform root = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
        root.SetParent(pack, false); root.sizeDelta = pack.rect.size;
        root.GetComponent<CanvasGroup>().blocksRaycasts = false;
        foreach (Graphic source in graphics)
        {
            if (!source.isActiveAndEnabled) continue;
            RectTransform r=new GameObject(source.name,typeof(RectTransform),typeof(TornCardGraphic)).GetComponent<RectTransform>();
            r.SetParent(root,false);r.sizeDelta=pack.rect.size;
            // Each copy receives the cut height, the pack's horizontal span and which side of the
            // cut it belongs to.
            r.GetComponent<TornCardGraphic>().Capture(source,pack,cut,pack.rect.xMin,pack.rect.width,upper);
        }
        return root;
    }
    public static RectTransform Card(RectTransform parent, CardID card, int quantity, RectTransform source)
    {
        RectTransform root=new GameObject("Purchased Card "+card.idNumber,typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(parent,false);root.sizeDelta=new Vector2(220,320);
        root.anchorMin=root.anchorMax=root.pivot=new Vector2(.5f,.5f);
        if (source != null)
        {
            Bounds sourceBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(source);
            float fit = Mathf.Min(220/Mathf.Max(1,sourceBounds.size.x),320/Mathf.Max(1,sourceBounds.size.y));
            foreach (Graphic graphic in source.GetComponentsInChildren<Graphic>())
            {
                if (!graphic.isActiveAndEnabled) continue;
                RectTransform rect=new GameObject(graphic.name,typeof(RectTransform),typeof(TornCardGraphic)).GetComponent<RectTransform>();
                rect.SetParent(root,false);rect.sizeDelta=root.sizeDelta;
                // Passes a cut 10 units below the source bounds and a span 1 unit wider on each
                // side. The copy is scaled by fit and shifted back by the scaled bounds centre.
                rect.GetComponent<TornCardGraphic>().Capture(graphic,source,sourceBounds.min.y-10f,sourceBounds.min.x-1f,sourceBounds.size.x+2f,true);
                rect.localScale=Vector3.one*fit;rect.localPosition=-sourceBounds.center*fit;
            }
            return root;
        }
        // Without a source, the card is the back frame with a 170 by 200 artwork layer on top.
        CardBack(root);
        Image art = new GameObject("Card Artwork", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        art.transform.SetParent(root,false);art.rectTransform.sizeDelta=new Vector2(170,200);
        art.sprite=card.cardNormal;art.preserveAspect=true;art.raycastTarget=false;
        return root;
    }
    public static Vector2 HandPoint(RectTransform canvas,RectTransform card,RectTransform hand)
    {
        // With neither card nor hand, the point is 38% of the canvas height below centre, so a
        // 1000-high canvas gives (0, -380).
        RectTransform target = card != null ? card : hand; if (target == null) return new Vector2(0,-canvas.rect.height*.38f);
        Canvas owner = target.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera; other modes use the canvas's world camera.
        Camera cam = owner != null && owner.renderMode != RenderMode.ScreenSpaceOverlay ? owner.worldCamera : null;
        // A card aims at its bounds centre, a hand slot at its pivot.
        Vector3 localAnchor = card != null ? RectTransformUtility.CalculateRelativeRectTransformBounds(card).center : Vector3.zero;
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, target.TransformPoint(localAnchor));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, screen, null, out Vector2 point);
        return point;
    }
    public static Vector2 FlightPoint(Vector2 from,Vector2 to,float progress)
    {
        // Rises to an apex 240 above the higher endpoint over the first 42% of progress, easing
        // out, then falls to the target easing in; x follows SmoothStep. For example, from y 0 at
        // t 0.21, u is 0.5 and y = 0.75 × 240 = 180.
        float t=Mathf.Clamp01(progress);if(t<=0)return from;if(t>=1)return to;
        float apex=Mathf.Max(from.y,to.y)+240;float y;
        if(t<.42f){float u=t/.42f;y=Mathf.Lerp(from.y,apex,1-(1-u)*(1-u));}
        else{float u=(t-.42f)/(1-.42f);y=Mathf.Lerp(apex,to.y,u*u);}
        return new Vector2(Mathf.Lerp(from.x,to.x,Mathf.SmoothStep(0,1,t)),y);
    }
    public static float HandScale(RectTransform canvas, RectTransform card)
    {
        // Falls back to 0.55 when there is no card to match.
        if (card == null) return .55f;
        Bounds local = RectTransformUtility.CalculateRelativeRectTransformBounds(card);
        Canvas owner = card.GetComponentInParent<Canvas>();
        Camera cam = owner != null && owner.renderMode != RenderMode.ScreenSpaceOverlay ? owner.worldCamera : null;
        Vector2 minP = RectTransformUtility.WorldToScreenPoint(cam, card.TransformPoint(local.min));
        Vector2 maxP = RectTransformUtility.WorldToScreenPoint(cam, card.TransformPoint(local.max));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, minP, null, out Vector2 a);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, maxP, null, out Vector2 b);
        // Takes the larger of the card's projected width over 220 and height over 320, so 110 by
        // 200 gives 0.625.
        return Mathf.Max(Mathf.Abs(b.x-a.x)/220,Mathf.Abs(b.y-a.y)/320);
    }
}
