/*
 * Shows a quantity badge on a card view and keeps its text in step with the card's count. Ensure
 * or OnEnable picks the card data, ConfigureBadge finds, reuses or instantiates the badge from the
 * UI/CardQuantityBadge resource and places it, Subscribe hooks OnQuantityChanged, and
 * UpdateQuantityLabel writes the text. The card that was subscribed to is kept in subscribedCard,
 * so the handler is removed from that same card even after itemData has changed. Farm plot choices
 * skip badge setup, but if a label is already assigned it shows the hovered plot's price.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Gives every plain card view a live border count: attached wherever cards are built (content
// catalog, shop, session and deck browsers) instead of duplicated into each fork's prefab.
public class CardCountDisplay : MonoBehaviour
{
    public CardID itemData;
    public TextMeshProUGUI quantityLabel;
    private CardID subscribedCard;

    /// <summary>
    /// Attaches the component if it is missing, or rebinds an existing one to new data, and returns
    /// it. It unsubscribes before itemData is replaced so the old card's event no longer drives
    /// this label. On an inactive view, Subscribe does nothing until OnEnable runs.
    /// </summary>
    public static CardCountDisplay Ensure(GameObject view, CardID data)
    {
        CardCountDisplay display = view.GetComponent<CardCountDisplay>();
        if (display == null)
            display = view.AddComponent<CardCountDisplay>();
        display.Unsubscribe();
        display.itemData = data;
        display.ConfigureBadge();
        display.Subscribe();
        display.UpdateQuantityLabel();
        return display;
    }

    public void ConfigureBadge()
    {
        // Returns early for farm plot choices, for non-UI objects and when the badge prefab is
        // missing, leaving quantityLabel as it was.
        if (itemData == null || itemData.IsFarmPlotChoice || GetComponent<RectTransform>() == null)
            return;

        GameObject badgePrefab = Resources.Load<GameObject>("UI/CardQuantityBadge");
        if (badgePrefab == null)
            return;

        // A label whose direct parent is a "Quantity" object under this card is reused as the
        // badge. Otherwise a search that includes inactive children looks for one, and only if
        // none exists is a new one instantiated, so repeated calls never stack badges.
        Transform existing = quantityLabel != null && quantityLabel.transform.IsChildOf(transform)
            && quantityLabel.transform.parent != null && quantityLabel.transform.parent.name == "Quantity"
                ? quantityLabel.transform.parent : null;
        if (existing == null)
        {
            foreach (RectTransform child in GetComponentsInChildren<RectTransform>(true))
                if (child.name == "Quantity")
                {
                    existing = child;
                    break;
                }
        }
        if (existing == null)
        {
            existing = Object.Instantiate(badgePrefab, transform, false).transform;
            existing.name = "Quantity";
        }
        quantityLabel = existing.GetComponentInChildren<TextMeshProUGUI>(true);

        // Use the yellow name tag as a guaranteed local layer: Unity UI Images sort among
        // siblings, so a child appears behind the white card but above that tag.
        RectTransform nameTag = transform.Find("NameTag") as RectTransform;
        if (nameTag == null)
            foreach (RectTransform child in GetComponentsInChildren<RectTransform>(true))
                if (child.name.StartsWith("NameTag", System.StringComparison.Ordinal)
                    || child.name == "NameBar")
                {
                    nameTag = child;
                    break;
                }
        RectTransform badge = (RectTransform)existing;
        // The badge is nested under the name tag so that sibling sort order places it above the
        // tag. CopyLayout then resets it to the prefab's local layout inside that parent.
        existing.SetParent(nameTag != null ? nameTag : transform, false);

        CopyLayout(
            badgePrefab.GetComponent<RectTransform>(),
            badge);

        // Cards without a name tag place the badge near the top-right corner of their main
        // colour panel, or of a default card rectangle when no such panel is found.
        if (nameTag == null)
        {
            existing.SetParent(transform, true);
            RectTransform mainColor = transform.Find("MainColor") as RectTransform;
            if (mainColor == null)
                foreach (RectTransform child in GetComponentsInChildren<RectTransform>(true))
                    if (child.parent == transform && child.rect.width > 100f && child.rect.height > 200f)
                    {
                        mainColor = child;
                        break;
                    }
            // Default card rectangle, 260 by 402 units centred on the card, used when no main
            // panel is found.
            Vector3 mainMin = new Vector3(-130f, -201f, 0f);
            Vector3 mainMax = new Vector3(130f, 201f, 0f);
            if (mainColor != null)
            {
                Vector3[] corners = new Vector3[4];
                mainColor.GetWorldCorners(corners);
                // Corners 0 and 2 from GetWorldCorners are bottom-left and top-right, converted
                // here into this card's local space.
                mainMin = transform.InverseTransformPoint(corners[0]);
                mainMax = transform.InverseTransformPoint(corners[2]);
            }
            // Badge side is 38% of the panel width. With the default rectangle: 260 × 0.38 = 98.8,
            // centred at x = 130 − 19.76 = 110.24 and y = 201 + 26.68 = 227.68, so it overhangs
            // the top-right corner.
            float size = Mathf.Abs(mainMax.x - mainMin.x) * 0.38f;
            badge.pivot = new Vector2(0.5f, 0.5f);
            badge.anchorMin = badge.anchorMax = new Vector2(0.5f, 0.5f);
            badge.localScale = Vector3.one;
            badge.localRotation = Quaternion.identity;
            badge.sizeDelta = Vector2.one * size;
            badge.anchoredPosition3D = new Vector3(mainMax.x - size * 0.2f, mainMax.y + size * 0.27f, 0f);
        }

        // Keeping world position, the badge moves into the last RectTransform child other than
        // itself, and SetAsLastSibling then draws it after that child's own contents. If it has no
        // other child, it stays last under the card.
        if (nameTag == null)
            for (int index = transform.childCount - 1; index >= 0; index--)
                if (transform.GetChild(index) != existing && transform.GetChild(index) is RectTransform sibling)
                {
                    existing.SetParent(sibling, true);
                    break;
                }
        existing.SetAsLastSibling();

        Image badgeImage = existing.GetComponent<Image>();
        if (badgeImage != null)
        {
            badgeImage.enabled = true;
            // Opaque orange fill. raycastTarget is off so the badge never blocks clicks meant for
            // the card.
            badgeImage.color = new Color(1f, 0.518f, 0f, 1f);
            badgeImage.raycastTarget = false;
        }

        if (quantityLabel != null)
        {
            TextMeshProUGUI template = badgePrefab.GetComponentInChildren<TextMeshProUGUI>(true);
            // Copies the prefab's text layout and size range, then forces bold, centred, white,
            // auto-sized text.
            CopyLayout(template.rectTransform, quantityLabel.rectTransform);
            quantityLabel.fontStyle = FontStyles.Bold;
            quantityLabel.fontSizeMax = template.fontSizeMax;
            quantityLabel.fontSizeMin = template.fontSizeMin;
            quantityLabel.enableAutoSizing = true;
            quantityLabel.alignment = TextAlignmentOptions.Center;
            quantityLabel.color = Color.white;
            quantityLabel.raycastTarget = false;
        }

        // Currency cards place the badge inside their MainColor panel.
        if (itemData.IsCurrency)
        {
            RectTransform mainColor = transform.Find("MainColor") as RectTransform;
            if (mainColor != null)
            {
                badge.SetParent(mainColor, false);
                // For a 260 × 402 panel the badge becomes 109.2 × 64.32, anchored 16% up from the
                // panel bottom, and its font maximum is 64.32 × 0.75 = 48.24 with a minimum of 10.
                badge.pivot = badge.anchorMin = badge.anchorMax = new Vector2(0.5f, 0.16f);
                badge.anchoredPosition3D = Vector3.zero;
                badge.localScale = Vector3.one;
                badge.localRotation = Quaternion.identity;
                badge.sizeDelta = new Vector2(
                    mainColor.rect.width * 0.42f,
                    mainColor.rect.height * 0.16f);
                badge.SetAsLastSibling();
                if (quantityLabel != null)
                {
                    quantityLabel.rectTransform.anchorMin = Vector2.zero;
                    quantityLabel.rectTransform.anchorMax = Vector2.one;
                    quantityLabel.rectTransform.offsetMin = new Vector2(6f, 2f);
                    quantityLabel.rectTransform.offsetMax = new Vector2(-6f, -2f);
                    quantityLabel.rectTransform.localScale = Vector3.one;
                    quantityLabel.fontSizeMax = badge.sizeDelta.y * 0.75f;
                    quantityLabel.fontSizeMin = Mathf.Min(10f, quantityLabel.fontSizeMax);
                }
            }
        }
    }

    private static void CopyLayout(RectTransform source, RectTransform target)
    {
        target.anchorMin = source.anchorMin;
        target.anchorMax = source.anchorMax;
        target.pivot = source.pivot;
        target.sizeDelta = source.sizeDelta;
        target.anchoredPosition3D = source.anchoredPosition3D;
        target.localScale = source.localScale;
        target.localRotation = source.localRotation;
    }

    private void Subscribe()
    {
        // The guard prevents double subscription to the same card and defers subscribing while the
        // object is inactive.
        if (!isActiveAndEnabled || itemData == null || subscribedCard == itemData)
        {
            return;
        }

        subscribedCard = itemData;
        subscribedCard.OnQuantityChanged += UpdateQuantityLabel;
    }

    private void Unsubscribe()
    {
        if (subscribedCard != null)
        {
            subscribedCard.OnQuantityChanged -= UpdateQuantityLabel;
        }

        subscribedCard = null;
    }

    void OnEnable()
    {
        // A cardInfo on the same object overrides itemData, so the badge follows that card
        // whenever the view is re-enabled.
        cardInfo vis = GetComponent<cardInfo>();
        if (vis != null && vis.cardID != null)
            itemData = vis.cardID;
        ConfigureBadge();
        Subscribe();
        UpdateQuantityLabel();
    }

    void OnDisable()
    {
        Unsubscribe();
    }

    private void UpdateQuantityLabel()
    {
        if (quantityLabel != null && itemData != null)
        {
            // The hovered target comes from FarmToolSystem.collidingObj; text is empty when
            // nothing is hovered or the object has no FarmPlotbreakableLogic.
            if (itemData.IsFarmPlotChoice)
            {
                // Farm plot choices show the price of the currently hovered plot.
                GameObject hoveredTarget = FarmToolSystem.Instance != null
                    ? FarmToolSystem.Instance.collidingObj
                    : null;
                FarmPlotbreakableLogic target = hoveredTarget != null
                    ? hoveredTarget.GetComponent<FarmPlotbreakableLogic>()
                    : null;
                quantityLabel.text = target != null
                    ? target.PurchasePrice.ToString() + " coins"
                    : "";
                return;
            }
            bool hasBadge = itemData.IsCurrency || itemData.ShowsQuantityBadge;
            // Currency cards show the global coin balance rather than their own quantity. Other
            // cards show quantity only when ShowsQuantityBadge is set, and the badge object is
            // hidden otherwise.
            quantityLabel.text = itemData.IsCurrency
                ? coinFXScript.Balance.ToString()
                : hasBadge ? itemData.quantity.ToString() : "";
            quantityLabel.transform.parent.gameObject.SetActive(hasBadge);
        }
    }
}
