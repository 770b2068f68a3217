/*
 * Applies a screen-space distortion as a post-process step. Sources register through static calls
 * on a lazily created singleton, and LateUpdate marks the effect running while any are registered.
 * Run lets every source draw into a temporary two-channel float buffer, then draws the source
 * image through distortionMaterial with that buffer as _DistortTex. Without a material it copies
 * the frame unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

public class DistortPostProcess : PostProcessEffect
{
    public interface IDistortionSource
    {
        void Run(RenderTexture rtexDst);
    }

    private static DistortPostProcess s_dpp;
    public Material distortionMaterial;
    public static DistortPostProcess instance
    {
        get
        {
            if (s_dpp == null)
            {
                // Created from the prefab on first access; a null result means the next access
                // tries again.
                s_dpp = PrefabLoader.Create<DistortPostProcess>("prefabs/postprocess_distort");
            }
            return s_dpp;
        }
    }

    public static void AddDistortionSource(IDistortionSource distsrc)
    {
        var dpp = instance;
        // If no instance exists, registration is skipped.
        if (dpp == null)
        {
            return;
        }
        dpp.AddDistortionSourceInternal(distsrc);
    }

    public static void RemoveDistortionSource(IDistortionSource distsrc)
    {
        var dpp = instance;
        if (dpp == null)
        {
            return;
        }
        dpp.RemoveDistortionSourceInternal(distsrc);
    }

    void AddDistortionSourceInternal(IDistortionSource distsrc)
    {
        // The HashSet ignores duplicates, so one removal undoes any number of adds.
        m_setDistsrc.Add(distsrc);
    }

    void RemoveDistortionSourceInternal(IDistortionSource distsrc)
    {
        m_setDistsrc.Remove(distsrc);
    }
    #region IPostProcessEffect

    public override void OnEnable()
    {
        //nothing
    }

    void LateUpdate()
    {
        if (m_setDistsrc.Count > 0) 
        {
            isRunning = true;
        }
        else
        {
            isRunning = false;
        }
    }

    public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        if (distortionMaterial == null)
        {
            // effect disabled!
            // nothing to do
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }

        //1. render distortion buffer
        var rtexDist = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, RenderTextureFormat.RGFloat);
        RenderTexture.active = rtexDist;

        // Untouched pixels keep distortionBufferClearColor; sources draw in HashSet order, which
        // is not defined.
        GL.Clear(true, true, distortionBufferClearColor);

        foreach (var e in m_setDistsrc)
        {
            e.Run(rtexDist);
        }

        // NOTE: To avoid Metal rendering errors, flush before changing the rendertexture
        GL.Flush();

        //2. blit render trick
        RenderTexture.active = rtexDst;
        GL.PushMatrix();
        // Maps the target to a 0..1 square, so the unit quad below, with matching texture
        // coordinates, covers it fully.
        GL.LoadPixelMatrix(0, 1, 0, 1);
        distortionMaterial.SetTexture("_MainTex", rtexSrc);
        distortionMaterial.SetTexture("_DistortTex", rtexDist);
        distortionMaterial.SetPass(0);
        GL.Begin(GL.QUADS);
        GL.TexCoord(Vector3.zero); GL.Vertex(Vector3.zero);
        GL.TexCoord(Vector3.up); GL.Vertex(Vector3.up);
        GL.TexCoord(Vector3.one); GL.Vertex(Vector3.one);
        GL.TexCoord(Vector3.right); GL.Vertex(Vector3.right);
        GL.End();
        GL.PopMatrix();

        // NOTE: We need to flush for Metal(iOS)
        GL.Flush();
        // The buffer is returned every frame, and the active target is reset afterwards.
        RenderTexture.ReleaseTemporary(rtexDist);
        RenderTexture.active = null;
    }

    #endregion

    public Color distortionBufferClearColor = Color.clear;

    HashSet<IDistortionSource> m_setDistsrc = new HashSet<IDistortionSource>();
}
