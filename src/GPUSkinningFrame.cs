using System;

/// <summary>
/// A frame of a baked GPU skinning clip; its data is not read by this assembly.
/// </summary>
[Serializable]
public class GPUSkinningFrame
{
}
