/*
 * Gets and sets a Text's string, preferring an IOverrideText component on the same object over the
 * Text's own text.
 */
using UnityEngine.UI;


public static class IOverrideTextExtensions {

	public static string GetOverrideText(this Text textComp) {
		IOverrideText i = textComp.GetComponent<IOverrideText>();
		if (i != null) {
			return i.overrideText;
		}
		return textComp.text;
	}


	public static void SetOverrideText(this Text textComp, string text) {
		IOverrideText i = textComp.GetComponent<IOverrideText>();
		if (i != null) {
			// The Text component's own text is left unchanged in this case.
			i.overrideText = text;
		} else {
			textComp.text = text;
		}
	}
}
