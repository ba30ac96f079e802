/*
 * Pairs a Material with a per-frame guard. While playing, CanBeExecute stays true until
 * MarkAsExecuted records Time.frameCount. Outside play mode it always returns true.
 */
using UnityEngine;

public class GPUSkinningExecuteOncePerFrame
{
    /// <summary>
    /// Starting at -1 means the first check in play mode always passes, because Time.frameCount is
    /// never negative.
    /// </summary>
    private int frameCount = -1;

    public bool CanBeExecute()
    {
        if (Application.isPlaying)
        {
            return frameCount != Time.frameCount;
        }
        else
        {
            return true;
        }
    }

    public void MarkAsExecuted()
    {
        if (Application.isPlaying)
        {
            frameCount = Time.frameCount;
        }
    }
}

public class GPUSkinningMaterial
{
    public Material material;

    public GPUSkinningExecuteOncePerFrame executeOncePerFrame = new GPUSkinningExecuteOncePerFrame();

    public void Destroy()
    {
        if (material != null)
        {
            Object.Destroy(material);
            material = null;
        }
    }
}
