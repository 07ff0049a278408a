/*
 * SetOpacity drives the fade: at 0.999 or above it calls Restore, and below that it snapshots
 * through Capture when dirty, disables the captured graphics and shows one RawImage with the
 * opacity as its alpha. Capture collects the canvas mesh of each enabled, active child graphic,
 * with a matrix into this object's local space. It sizes a render texture to their combined bounds
 * and draws them into it with a command buffer. Restore re-enables the graphics and marks the
 * snapshot dirty, so the next fade after a full-opacity frame captures again. Configure,
 * Invalidate, OnDisable and Capture all begin with Restore.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Draws the photo's layered graphics together during a fade, so they fade as one
/// flat image instead of showing through each other. The visible layers are
/// composited once into a texture (Capture) that stands in for them while the
/// opacity is below one. The selection prompt and corner markers are left out of
/// the snapshot. Invalidate forces the next fade to snapshot again.
/// </summary>
public sealed class GalleryCompositeFade : MonoBehaviour {
    /// <summary>
    /// Graphics drawn into the current snapshot; SetOpacity disables them and Restore enables them
    /// again.
    /// </summary>
    private readonly List<Graphic> artwork = new();
    /// <summary>
    /// Mesh copies owned by this component, destroyed at the next Capture and in OnDestroy.
    /// </summary>
    private readonly List<Mesh> capturedMeshes = new();
    private RawImage composite;
    private RenderTexture texture;
    private Material displayMaterial;
    private Material captureMaterial;
    private Transform prompt;
    private Transform corner;
    /// <summary>
    /// Starts true so the first fade always captures; only a successful Capture clears it.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// True only between a SetOpacity below one that succeeded and the next Restore; Restore
    /// re-enables the artwork only when it is set.
    /// </summary>
    private bool flattened;
    /// <summary>
    /// Material of the captured revealed graphic with positive sheen, read live by UpdateSheen;
    /// null when no such graphic was captured.
    /// </summary>
    private Material sheenSource;

    public void Configure(Transform selectionPrompt, Transform selectionCorner) {
        Restore();
        prompt = selectionPrompt;
        corner = selectionCorner;
        dirty = true;
    }

    public void SetOpacity(float opacity) {
        if (opacity >= 0.999f) {
            Restore();
            return;
        }

        // When Capture fails, the graphics stay enabled and the composite stays hidden, because
        // Capture already ran Restore.
        if (dirty && !Capture()) {
            return;
        }

        foreach (var graphic in artwork) {
            if (graphic != null) {
                graphic.enabled = false;
            }
        }

        flattened = true;
        composite.gameObject.SetActive(true);
        // White tint, so the opacity changes only the alpha of the snapshot.
        composite.color = new Color(1, 1, 1, opacity);
        UpdateSheen();
    }

    private void UpdateSheen() {
        if (displayMaterial == null) {
            return;
        }

        // With no sheen source the reveal counts as 1 and the strength becomes 0; with reveal 0.5,
        // SmoothStep gives 0.5 and the live strength is halved.
        var reveal = sheenSource != null ? sheenSource.GetFloat("_Reveal") : 1f;
        displayMaterial.SetFloat("_SheenStrength", sheenSource != null ? sheenSource.GetFloat("_SheenStrength") * (1f - Mathf.SmoothStep(0f, 1f, reveal)) : 0f);
        displayMaterial.SetFloat("_SheenPhase", sheenSource != null ? sheenSource.GetFloat("_SheenPhase") : 0f);
    }

    public void Invalidate() {
        Restore();
        dirty = true;
    }

    private bool Capture() {
        // Restore must run first: graphics disabled by an earlier flatten would otherwise fail the
        // enabled check below and drop out of the snapshot.
        Restore();
        artwork.Clear();
        foreach (var captured in capturedMeshes) {
            Dispose(captured);
        }
        capturedMeshes.Clear();

        var meshes = new List<Mesh>();
        var matrices = new List<Matrix4x4>();
        var bounds = default(Bounds);
        var hasBounds = false;

        // The selection prompt and corner markers stay out of the snapshot.
        foreach (var graphic in GetComponentsInChildren<Graphic>(true)) {
            // The composite is skipped so the previous snapshot is never captured into the new
            // one.
            if (!graphic.enabled || graphic == composite || graphic.transform.IsChildOf(prompt) || graphic.transform.IsChildOf(corner)) {
                continue;
            }

            var included = true;
            // GetComponentsInChildren includes inactive objects, so each ancestor up to this
            // transform is checked and graphics under an inactive parent are skipped.
            for (var current = graphic.transform; current != transform; current = current.parent) {
                if (!current.gameObject.activeSelf) {
                    included = false;
                    break;
                }
            }
            if (!included) {
                continue;
            }

            if (graphic is TMP_Text text) {
                text.ForceMeshUpdate(true, false);
            }

            // The TMP update and the rebuild make the canvas renderer hold a current mesh before
            // it is read.
            graphic.Rebuild(CanvasUpdate.PreRender);

            var mesh = graphic.canvasRenderer.GetMesh();
            if (mesh == null || mesh.vertexCount == 0) {
                continue;
            }

            var matrix = Matrix4x4.identity;
            // Multiplies local TRS matrices from the graphic up to, but not including, this
            // transform, so the result maps mesh vertices into this object's local space.
            for (var current = graphic.transform; current != transform; current = current.parent) {
                matrix = Matrix4x4.TRS(current.localPosition, current.localRotation, current.localScale) * matrix;
            }

            foreach (var point in mesh.vertices) {
                var p = matrix.MultiplyPoint3x4(point);
                // The bounds start at the first real vertex, because a default Bounds would also
                // contain the origin.
                if (!hasBounds) {
                    bounds = new Bounds(p, Vector3.zero);
                    hasBounds = true;
                } else {
                    bounds.Encapsulate(p);
                }
            }
            artwork.Add(graphic);

            // Instantiate copies the mesh, so the buffer draws the vertices as they were at
            // capture time.
            var meshCopy = Instantiate(mesh);
            capturedMeshes.Add(meshCopy);
            meshes.Add(meshCopy);
            matrices.Add(matrix);
        }

        // A snapshot with zero width or height, such as a single horizontal line, makes Capture
        // fail.
        if (!hasBounds || bounds.size.x <= 0 || bounds.size.y <= 0) {
            return false;
        }

        var displayShader = Resources.Load<Shader>("UI/GalleryCompositeFade");
        if (displayShader == null) {
            return false;
        }
        // Materials are created once and reused for later captures; only the texture is rebuilt.
        if (displayMaterial == null) {
            displayMaterial = new Material(displayShader);
        }

        var featheredShader = Resources.Load<Shader>("UI/GalleryCompositeCapture");
        if (featheredShader == null) {
            return false;
        }
        if (captureMaterial == null) {
            captureMaterial = new Material(featheredShader);
        }

        if (texture != null) {
            texture.Release();
            Dispose(texture);
        }
        // The longer side gets 512 pixels: bounds 300 by 600 give aspect 2 and a 256 by 512
        // texture, and bounds 800 by 200 give aspect 0.25 and 512 by 128.
        var aspect = bounds.size.y / bounds.size.x;
        var width = aspect > 1 ? Mathf.RoundToInt(512 / aspect) : 512;
        var height = aspect > 1 ? 512 : Mathf.RoundToInt(512 * aspect);
        // Max guards against rounding to zero, e.g. bounds 2000 by 1 give a height of 0.256, which
        // rounds to 0.
        texture = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height), 24, RenderTextureFormat.ARGB32) {
            name = "Flattened gallery photo",
            filterMode = FilterMode.Bilinear
        };
        texture.Create();

        var buffer = new CommandBuffer { name = "Composite gallery photo artwork" };
        // Cleared so that only graphics from this capture can supply the sheen.
        sheenSource = null;
        try {
            buffer.SetRenderTarget(texture);
            buffer.ClearRenderTarget(true, true, Color.clear);
            // The orthographic projection spans exactly the bounds, so the snapshot fills the
            // texture; the flag passed to GetGPUProjectionMatrix marks it as a render-texture
            // target for the platform.
            var projection = GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(bounds.min.x, bounds.max.x, bounds.min.y, bounds.max.y, -1000, 1000), true);
            buffer.SetViewProjectionMatrices(Matrix4x4.identity, projection);
            // The current GUI depth test is read now and written back by the buffer after the
            // draws, which meanwhile use Always so no layer is rejected by depth.
            var previousZTestMode = Shader.GetGlobalFloat("unity_GUIZTestMode");
            buffer.SetGlobalFloat("unity_GUIZTestMode", (float)CompareFunction.Always);

            for (var i = 0; i < artwork.Count; i++) {
                var properties = new MaterialPropertyBlock();
                properties.SetTexture("_MainTex", artwork[i].mainTexture);
                // The mesh is drawn with an identity matrix, so this combined matrix passed as a
                // property carries both the graphic's placement and the projection.
                properties.SetMatrix("_CaptureTransform", projection * matrices[i]);
                var source = artwork[i].materialForRendering;
                // The _Reveal check wins over _GradientScale: mode 2, then 1, otherwise 0.
                properties.SetFloat("_Mode", source.HasProperty("_Reveal") ? 2 : source.HasProperty("_GradientScale") ? 1 : 0);
                foreach (var property in new[] { "_Reveal", "_GreyCoverage", "_SheenStrength", "_SheenPhase", "_CornerRadius" }) {
                    if (source.HasProperty(property)) {
                        properties.SetFloat(property, source.GetFloat(property));
                    }
                }
                properties.SetVector("_PhotoUVRect", source.HasProperty("_PhotoUVRect") ? source.GetVector("_PhotoUVRect") : new Vector4(0, 0, 1, 1));
                // Sheen is left out of the snapshot; UpdateSheen animates it on the display
                // material.
                if (source.HasProperty("_Reveal")) {
                    properties.SetFloat("_SheenStrength", 0);
                }
                // When several graphics qualify, the last one sets the source and the display
                // matrix.
                if (source.HasProperty("_Reveal") && source.GetFloat("_SheenStrength") > 0) {
                    sheenSource = artwork[i].material;
                    var rect = (RectTransform)artwork[i].transform;
                    var captureToLocal = Matrix4x4.TRS(new Vector3(bounds.min.x, bounds.min.y, 0), Quaternion.identity, new Vector3(bounds.size.x, bounds.size.y, 1));
                    var componentToUv = Matrix4x4.Scale(new Vector3(1 / rect.rect.width, 1 / rect.rect.height, 1)) * Matrix4x4.Translate(new Vector3(-rect.rect.xMin, -rect.rect.yMin, 0));
                    // Reading right to left: composite coordinates 0 to 1 map onto the bounds, the
                    // inverse matrix takes them into the graphic's local space, and the rect step
                    // gives 0 to 1 across the graphic.
                    displayMaterial.SetMatrix("_SheenUVTransform", componentToUv * matrices[i].inverse * captureToLocal);
                    displayMaterial.SetFloat("_CornerRadius", source.GetFloat("_CornerRadius"));
                }

                buffer.DrawMesh(meshes[i], Matrix4x4.identity, captureMaterial, 0, 0, properties);
            }
            buffer.SetGlobalFloat("unity_GUIZTestMode", previousZTestMode);
            // The buffer runs immediately, and the finally block releases it even when a step
            // throws.
            Graphics.ExecuteCommandBuffer(buffer);
        }
        finally {
            buffer.Release();
        }

        if (composite == null) {
            var go = new GameObject("Combined Photo Artwork", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(transform, false);
            composite = go.GetComponent<RawImage>();
            // Created once under this object and left out of raycasts, so the snapshot does not
            // block input.
            composite.raycastTarget = false;
        }

        composite.material = displayMaterial;
        composite.texture = texture;
        var rectTransform = composite.rectTransform;
        // With centred anchors and pivot, the bounds centre as local position places the quad over
        // the area that was captured.
        rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(.5f, .5f);
        rectTransform.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0);
        rectTransform.sizeDelta = new Vector2(bounds.size.x, bounds.size.y);
        dirty = false;
        return true;
    }

    public void Restore() {
        if (flattened) {
            foreach (var graphic in artwork) {
                if (graphic != null) {
                    graphic.enabled = true;
                }
            }
            dirty = true;
        }
        // The composite is hidden here even when nothing was flattened.
        flattened = false;
        if (composite != null) {
            composite.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Keeps the graphics from staying disabled while the object is inactive.
    /// </summary>
    private void OnDisable() {
        Restore();
    }

    private void OnDestroy() {
        if (texture != null) {
            texture.Release();
            Dispose(texture);
        }
        if (displayMaterial != null) {
            Dispose(displayMaterial);
        }
        if (captureMaterial != null) {
            Dispose(captureMaterial);
        }
        foreach (var mesh in capturedMeshes) {
            Dispose(mesh);
        }
    }

    private static void Dispose(Object obj) {
        // Destroy is for play mode; outside it, DestroyImmediate is used.
        if (Application.isPlaying) {
            Destroy(obj);
        } else {
            DestroyImmediate(obj);
        }
    }
}
