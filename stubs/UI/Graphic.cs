// Stand-in for UnityEngine.UI (uGUI package, graphics): plain replacement so the game's scripts run without Unity.
// Graphics keep their values; their mesh is built (OnPopulateMesh + mesh effects) into the CanvasRenderer when
// Rebuild, Canvas.ForceUpdateCanvases or CanvasRenderer.GetMesh asks for it. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates uGUI's graphic classes and builds geometry only when asked. Image, RawImage and
    /// Text build simple quads in place of Unity's full meshes.
    /// </summary>
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero, uv1 = Vector4.zero, uv2 = Vector4.zero, uv3 = Vector4.zero,
        };
    }

    /// <summary>Keeps the vertices and triangle indices a graphic builds; FillMesh copies them into a Mesh.</summary>
    public class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;
        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; m_Verts.Add(v);
        }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f));
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            m_Verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Verts[i]);
        }

        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            int n = m_Verts.Count;
            var pos = new Vector3[n]; var col = new Color32[n]; var nor = new Vector3[n]; var tan = new Vector4[n];
            var uv = new List<Vector4>(n); var uv1 = new List<Vector4>(n);
            for (int i = 0; i < n; i++)
            {
                var v = m_Verts[i];
                pos[i] = v.position; col[i] = v.color; nor[i] = v.normal; tan[i] = v.tangent; uv.Add(v.uv0); uv1.Add(v.uv1);
            }
            mesh.vertices = pos;
            mesh.colors32 = col;
            mesh.normals = nor;
            mesh.tangents = tan;
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, uv1);
            mesh.triangles = m_Indices.ToArray();
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        internal static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>();

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;
        // Held in a plain (non-serialised) holder so that Instantiate gives the copy its own mesh.
        sealed class MeshHolder { public Mesh mesh; }
        readonly MeshHolder m_Mesh = new MeshHolder();
        bool m_VertsDirty = true;

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        // As in Unity, a Graphic with no material of its own reads the shared default UI material.
        static Material s_DefaultGraphicMaterial;
        public static Material defaultGraphicMaterial => s_DefaultGraphicMaterial != null ? s_DefaultGraphicMaterial : s_DefaultGraphicMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        public virtual Material material { get => m_Material != null ? m_Material : defaultGraphicMaterial; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>(false)) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        internal override void OnStandInAdded()
        {
            base.OnStandInAdded();
            EnsureRectTransform(this);
            if (drawsOnCanvas && GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
        }

        /// <summary>False for graphics drawn by a MeshRenderer (TextMeshPro), which need no CanvasRenderer.</summary>
        internal virtual bool drawsOnCanvas => true;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// SetLayoutDirty and SetMaterialDirty do nothing in this stub, while Unity queues layout
        /// and material rebuilds. A change that calls only these, such as RawImage.texture,
        /// therefore rebuilds nothing here.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; s_Dirty.Add(this); CanvasUpdateLoop.Hook(); }
        public virtual void SetMaterialDirty() { }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { s_Dirty.Remove(this); base.OnDisable(); }
        protected override void OnDestroy()
        {
            s_Dirty.Remove(this);
            if (m_Mesh.mesh != null) Destroy(m_Mesh.mesh);
            base.OnDestroy();
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) UpdateGeometry();
        }

        internal void RebuildIfDirty() { if (m_VertsDirty && this != null) UpdateGeometry(); }

        protected virtual void UpdateGeometry()
        {
            m_VertsDirty = false;
            s_Dirty.Remove(this);
            var vh = new VertexHelper();
            if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
            foreach (var c in GetComponents<Component>())
                if (c is IMeshModifier mod) mod.ModifyMesh(vh);
            if (m_Mesh.mesh == null) m_Mesh.mesh = new Mesh();
            vh.FillMesh(m_Mesh.mesh);
            if (drawsOnCanvas) canvasRenderer.SetMesh(m_Mesh.mesh);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            // Only CanvasGroup.blocksRaycasts is checked here. Unity's Graphic.Raycast also asks
            // ICanvasRaycastFilter components such as Image's alpha test, and it stops climbing at
            // a group with ignoreParentGroups or at a canvas that overrides sorting.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.blocksRaycasts) return false;
            return true;
        }

        /// <summary>No animation here: the target colour / alpha is applied to the CanvasRenderer at once.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
            => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            Color cur = canvasRenderer.GetColor();
            if (!useRGB) { targetColor.r = cur.r; targetColor.g = cur.g; targetColor.b = cur.b; }
            if (!useAlpha) targetColor.a = cur.a;
            canvasRenderer.SetColor(targetColor);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        Graphic m_Graphic;
        protected Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        /// <summary>Puts copies of the current triangles, moved by (x, y) and tinted, in front of the originals.</summary>
        protected void ApplyShadow(List<UIVertex> stream, Color32 c, float x, float y, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var v = stream[i];
                v.position = v.position + new Vector3(x, y, 0f);
                var nc = c;
                if (m_UseGraphicAlpha) nc.a = (byte)(nc.a * stream[i].color.a / 255);
                v.color = nc;
                stream.Add(v);
            }
        }

        protected void ApplyAll(VertexHelper vh, Vector2[] offsets)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            int count = stream.Count;
            foreach (var o in offsets) ApplyShadow(stream, effectColor, o.x, o.y, count);
            // shadows first, then the originals on top
            var ordered = new List<UIVertex>(stream.Count);
            ordered.AddRange(stream.GetRange(count, stream.Count - count));
            ordered.AddRange(stream.GetRange(0, count));
            vh.Clear();
            vh.AddUIVertexTriangleStream(ordered);
        }

        public override void ModifyMesh(VertexHelper vh) => ApplyAll(vh, new[] { effectDistance });
    }

    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            var d = effectDistance;
            ApplyAll(vh, new[] { new Vector2(d.x, d.y), new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y) });
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] Sprite m_Sprite;
        Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] bool m_UseSpriteMesh;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { m_FillMethod = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get => m_FillClockwise; set { m_FillClockwise = value; SetVerticesDirty(); } }
        public int fillOrigin { get => m_FillOrigin; set { m_FillOrigin = value; SetVerticesDirty(); } }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set { m_UseSpriteMesh = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }
        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f;
                var c = canvas;
                return spritePpu / (c != null ? c.referencePixelsPerUnit : 100f);
            }
        }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (overrideSprite == null) { base.OnPopulateMesh(vh); return; }
            Rect r = GetPixelAdjustedRect();
            if (m_PreserveAspect && overrideSprite.rect.height > 0f && r.height > 0f)
            {
                float spriteRatio = overrideSprite.rect.width / overrideSprite.rect.height, rectRatio = r.width / r.height;
                if (spriteRatio > rectRatio) { float h = r.width / spriteRatio; r.y += (r.height - h) * 0.5f; r.height = h; }
                else { float w = r.height * spriteRatio; r.x += (r.width - w) * 0.5f; r.width = w; }
            }
            Vector4 uv = Sprites.DataUtility.GetOuterUV(overrideSprite);
            float xMax = r.xMax, yMax = r.yMax, uMax = uv.z, vMax = uv.w;
            // Only Horizontal and Vertical fills are honoured, and they always grow from the left
            // or bottom edge, because fillOrigin and fillClockwise are ignored. The radial methods
            // draw the whole sprite whatever fillAmount holds. Sliced and Tiled types draw as
            // Simple, and useSpriteMesh and pixelsPerUnitMultiplier change nothing. For example,
            // fillAmount 0.25 on a 200-wide rect ends the quad at xMin + 50.
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Horizontal) { xMax = r.xMin + r.width * m_FillAmount; uMax = uv.x + (uv.z - uv.x) * m_FillAmount; }
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Vertical) { yMax = r.yMin + r.height * m_FillAmount; vMax = uv.y + (uv.w - uv.y) * m_FillAmount; }
            if (m_Type == Type.Filled && m_FillAmount <= 0f) { vh.Clear(); return; }
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.x, uv.y));
            vh.AddVert(new Vector3(r.xMin, yMax), c, new Vector2(uv.x, vMax));
            vh.AddVert(new Vector3(xMax, yMax), c, new Vector2(uMax, vMax));
            vh.AddVert(new Vector3(xMax, r.yMin), c, new Vector2(uMax, uv.y));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetMaterialDirty(); } }
        /// <summary>
        /// No OnPopulateMesh override exists, so uvRect is never applied. The quad keeps UVs 0 to
        /// 1, whereas Unity maps uvRect onto it.
        /// </summary>
        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        /// <summary>
        /// No glyphs are laid out here. The text draws as Graphic's plain quad covering the whole
        /// rect, in the graphic's colour.
        /// </summary>
        public virtual string text { get => m_Text; set { m_Text = value ?? string.Empty; SetVerticesDirty(); } }
    }

    public class Mask : UIBehaviour
    {
        /// <summary>
        /// Nothing is clipped in this stub. In Unity a Mask or RectMask2D clips its child graphics.
        /// </summary>
        public bool showMaskGraphic { get; set; } = true;
        internal override void OnStandInAdded() { base.OnStandInAdded(); EnsureRectTransform(this); }
    }

    public class RectMask2D : UIBehaviour
    {
        internal override void OnStandInAdded() { base.OnStandInAdded(); EnsureRectTransform(this); }
    }
}
