/// <summary>
/// Three GPU skinning quality settings named by bone count: Bone1, Bone2, Bone4.
/// </summary>
public enum GPUSkinningQuality {
	Bone1,
	Bone2,
	Bone4
}
