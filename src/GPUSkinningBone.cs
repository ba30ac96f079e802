using System;

/// <summary>
/// A bone of a baked GPU skinning animation; its data is not read by this assembly.
/// </summary>
[Serializable]
public class GPUSkinningBone
{
}
