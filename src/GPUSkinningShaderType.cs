/// <summary>
/// Names three GPU skinning shader variants: Unlit, StandardSpecular and StandardMetallic.
/// </summary>
public enum GPUSkinningShaderType {
	Unlit,
	StandardSpecular,
	StandardMetallic,
}
