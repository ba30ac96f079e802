/*
 * Serializable data for baked skinning animations: a ScriptableObject asset holds bones, clips,
 * bounds, texture size and LOD meshes. Each clip carries its frames and its events, and events can
 * be sorted by frame.
 */
using UnityEngine;
using System;

[Serializable]
public class GPUSkinningClip
{
    public string name;
    public float length;
    public int fps;
    public GPUSkinningWrapMode wrapMode;
    public GPUSkinningFrame[] frames;
    public int pixelSegmentation;
    public bool rootMotionEnabled;
    public bool individualDifferenceEnabled;
    public GPUSkinningAnimEvent[] events;
}

[Serializable]
public class GPUSkinningAnimEvent : IComparable<GPUSkinningAnimEvent>
{
    public int frameIndex;
    public int eventId;
    
    /// <summary>
    /// Orders events by frameIndex only, so two events on the same frame compare equal and a sort
    /// leaves their relative order unspecified.
    /// </summary>
    public int CompareTo(GPUSkinningAnimEvent other)
    {
        return frameIndex.CompareTo(other.frameIndex);
    }
}

public class GPUSkinningAnimation : ScriptableObject
{
    public string guid;
    public string animName;
    public float sphereRadius = 1f;

    public GPUSkinningBone[] bones;
    public int rootBoneIndex;
    public GPUSkinningClip[] clips;
    public Bounds bounds;
    public int textureWidth;
    public int textureHeight;

    public float[] lodDistances;
    public Mesh[] lodMeshes;
}
