/// <summary>
/// Two GPU skinning wrap modes, Once and Loop, as plain enum values.
/// </summary>
public enum GPUSkinningWrapMode {
	Once,
	Loop
}
