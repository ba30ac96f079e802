/// <summary>
/// Three culling choices for GPU skinning: AlwaysAnimate, CullUpdateTransforms and CullCompletely.
/// </summary>
public enum GPUSKinningCullingMode {
	AlwaysAnimate,
	CullUpdateTransforms,
	CullCompletely
}
