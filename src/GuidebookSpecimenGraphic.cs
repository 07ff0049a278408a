/*
 * Draws a sprite's own mesh on a UI canvas, mapped through artworkToPage, with effects chosen by
 * its flags. A revealed, unpeeled silhouette gets a drifting rainbow tint that Update refreshes
 * fifteen times a second. With sheenOnly, each vertex becomes part of a highlight band that
 * PlaySelectionSheen starts and that ends itself after 0.65 seconds. A peel above zero folds part
 * of a silhouette back across a diagonal line.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class GuidebookSpecimenGraphic : MaskableGraphic
{
    public Sprite artwork;
    public bool silhouette;
    [Range(0f,1f)] public float peel;
    public bool sheenOnly;
    public bool revealReady;
    public Matrix4x4 artworkToPage = Matrix4x4.identity;
    float sheenStarted = -1f, nextRainbowRefresh;
    float rainbowPhase;
    float sheenProgress;
    const float SheenDuration = 0.65f;

    public void PlaySelectionSheen()
    {
        sheenProgress = 0f;
        sheenStarted = Time.unscaledTime;
        enabled = true;
        SetVerticesDirty();
    }
    /// <summary>
    /// Disabling the component also stops Update until the next PlaySelectionSheen.
    /// </summary>
    public void StopSelectionSheen() { sheenStarted = -1f; enabled = false; }

    void Update()
    {
        if (revealReady && silhouette && !sheenOnly && peel == 0f && Time.unscaledTime >= nextRainbowRefresh)
        {
            nextRainbowRefresh = Time.unscaledTime + 1f / 15f;
            rainbowPhase = Time.unscaledTime * 0.12f;
            SetVerticesDirty();
        }
        if (!sheenOnly || sheenStarted < 0f) return;
        sheenProgress = (Time.unscaledTime - sheenStarted) / SheenDuration;
        if (sheenProgress >= 1f) { StopSelectionSheen(); return; }
        SetVerticesDirty();
    }

    public override Texture mainTexture => artwork ? artwork.texture : base.mainTexture;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (artwork==null) return;
        var v=artwork.vertices;var uv=artwork.uv;var t=artwork.triangles;
        // Only sheen and peel are subdivided, with a grid size based on 64000 divided by the index
        // count. A six-index quad gives sqrt(10666) ≈ 103, which is clamped to 8, so each triangle
        // becomes 64 pieces.
        int division=silhouette&&(peel>0f||sheenOnly)?Mathf.Clamp(Mathf.FloorToInt(Mathf.Sqrt(64000f/Mathf.Max(3,t.Length))),1,8):1;
        for(int i=0;i<t.Length;i+=3)
        {
            int a=t[i],b=t[i+1],c=t[i+2];
            // Walks a triangular lattice of step 1/division. Each cell adds an upright triangle
            // and, away from the far edge, an inverted one.
            for(int column=0;column<division;column++)
            for(int row=0;row<division-column;row++)
            {
                AddTriangle(vh,v,uv,a,b,c,new Vector2(column,row),new Vector2(column+1,row),new Vector2(column,row+1),division);
                if(row+column+1<division)
                    AddTriangle(vh,v,uv,a,b,c,new Vector2(column+1,row),new Vector2(column+1,row+1),new Vector2(column,row+1),division);
            }
        }
    }

    void AddTriangle(VertexHelper vh,Vector2[] vertices,Vector2[] uv,int a,int b,int c,Vector2 p,Vector2 q,Vector2 r,int count)
    {
        int offset=vh.currentVertCount;
        AddVertex(vh,vertices,uv,a,b,c,p/count);
        AddVertex(vh,vertices,uv,a,b,c,q/count);
        AddVertex(vh,vertices,uv,a,b,c,r/count);
        vh.AddTriangle(offset,offset+1,offset+2);
    }

    void AddVertex(VertexHelper vh, Vector2[] vertices, Vector2[] uv, int a, int b, int c, Vector2 barycentric)
    {
        // alpha weights corner b, beta corner c and gamma corner a, so position and uv are
        // interpolated alike.
        float alpha=barycentric.x, beta=barycentric.y;
        float gamma=1f-alpha-beta;
        Vector3 position=artworkToPage.MultiplyPoint3x4(vertices[a]*gamma+vertices[b]*alpha+vertices[c]*beta);
        Color color=this.color;
        if(revealReady&&silhouette&&!sheenOnly&&peel==0f)
        {
            Color rainbow=Color.HSVToRGB(Mathf.Repeat(rainbowPhase+(position.x+position.y*0.5f)/120f,1f),0.32f,1f);
            color=Color.Lerp(this.color,rainbow,SheenDuration);color.a=this.color.a;
        }
        if(sheenOnly)
        {
            // The band centre sweeps from -85 to 85 along x + 0.35y with an 18-unit falloff. At
            // progress 0.5, a vertex at (9, 0) gets (1 - 9/18)² × 0.25 = 0.0625 alpha.
            float coord=Mathf.Lerp(-85f,85f,sheenProgress);
            float alpha2=Mathf.Clamp01(1f-Mathf.Abs(position.x+position.y*0.35f-coord)/18f);
            color=new Color(1f,0.98f,0.9f,alpha2*alpha2*0.25f*Mathf.Sin(Mathf.PI*Mathf.Clamp01(sheenProgress)));
        }
        if(silhouette && peel>0f)
        {
            float size=(rectTransform.rect.width+rectTransform.rect.height)*.5f*.70710677f;
            // travel moves the fold line along the diagonal from +size at peel 0 to -size-4 at
            // peel 1, and flip is how far a vertex lies past it.
            float travel=Mathf.Lerp(size,-size-4f,peel);
            float flip=(position.x+position.y)*.70710677f-travel;
            if(flip>0f)
            {
                float distance=Mathf.Min(flip,8f);
                // Vertices past the fold move back by flip plus up to 8 more, which mirrors them
                // across the line. They also sink in z and take a paper colour that fades out
                // between 4 and 16 units past the fold.
                position-=new Vector3(.70710677f,.70710677f,0f)*(flip+distance);
                position.z-=Mathf.Sin(Mathf.Min(flip/8f,Mathf.PI))*3f;
                float reveal=1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(4f,16f,flip));
                color=new Color(.96f,.94f,.87f,color.a*reveal);
            }
        }
        vh.AddVert(position,color,uv[a]*gamma+uv[b]*alpha+uv[c]*beta);
    }
}
