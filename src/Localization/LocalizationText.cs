using UnityEngine ;
using UnityEngine.EventSystems ;
using UnityEngine.UI ;

namespace Localization {
	/// <summary>
	/// Localization text component
	/// </summary>
	[DisallowMultipleComponent]
	[RequireComponent(typeof(Text))]
	[ExecuteInEditMode]
	public class LocalizationText : UIBehaviour {

		#region private fields
		
		/// <summary>
		/// The file.
		/// </summary>
		[SerializeField]
		protected string m_File;

		/// <summary>
		/// The key.
		/// </summary>
		[SerializeField]
		protected string m_Key;

		/// <summary>
		/// The arguments.
		/// </summary>
		[SerializeField]
		protected string[] m_Args;

		/// <summary>
		/// The last update text value.
		/// </summary>
		[SerializeField]
		protected string m_LastUpdateTextValue;

		/// <summary>
		/// The value.
		/// </summary>
		protected string m_Value;

		/// <summary>
		/// The Text component.
		/// </summary>
		Text m_Text;

		#endregion

		/// <summary>
		/// Gets the text component
		/// </summary>
		/// <value>The text.</value>
		public Text text {
			get {
				if (!m_Text) {
					m_Text = GetComponent<Text>();
				}
				return m_Text;
			}
		}

		#region public fields

		/// <summary>
		/// Gets or sets the file.
		/// </summary>
		/// <value>The file.</value>
		public string file {
			get {
				return m_File;
			}
			set {
				if (value != m_File) {
					m_File = value;
					UpdateValueAndText();
				}
			}
		}

		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public string key {
			get {
				return m_Key;
			}
			set {
				if (value != m_Key) {
					m_Key = value;
					UpdateValueAndText();
				}
			}
		}

		/// <summary>
		/// Gets or sets the arguments.
		/// </summary>
		/// <value>The arguments.</value>
		public string[] args {
			get {
				return m_Args;
			}
			set {
				// Compares array references, so editing elements of the current array does not
				// refresh; assign a new array or call Refresh.
				if (m_Args != value) {
					m_Args = value;
					UpdateValueAndText();
				}
			}
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <value>The value.</value>
		public string value {
			get {
				return m_Value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether text changed outside
		/// </summary>
		/// <value><c>true</c> if changed outside; otherwise, <c>false</c>.</value>
		/// <remarks>You can check whether Text component changed by other code, if changed, localization text will be disabled.</remarks>
		public bool changedOutside {
			get {
				return m_LastUpdateTextValue != text.GetOverrideText();
			}
		}

		#endregion

		/// <summary>
		/// Updates the value and text component.
		/// </summary>
		/// <remarks>
		/// Call this method to refresh value or text manually. If file or key has empty, it will set value to null and set text property, don't cause any exception.
		/// </remarks>
		protected virtual string UpdateValueAndText() {
			// Cleared first, so an empty file or key writes null to the Text override instead of
			// keeping an older string.
			m_Value = null;
			if (!string.IsNullOrEmpty(m_File) && !string.IsNullOrEmpty(m_Key)) {
				m_Value = LanguageManager.Instance.GetString(m_File, m_Key);
				if (!string.IsNullOrEmpty(m_Value) && m_Args != null && m_Args.Length > 0) {
					// m_Args is a string[] passed as the params array itself, so each element
					// fills one placeholder: "Level {0}/{1}" with ["3","10"] gives "Level 3/10". A
					// placeholder index past the args count throws FormatException.
					m_Value = string.Format(m_Value, m_Args);
				}
			}
			UpdateTextComponent();
			return m_Value;
		}

		/// <summary>
		/// Updates the text component
		/// </summary>
		protected void UpdateTextComponent() {
			var textComp = text;
			if (textComp) {
				// Recorded so changedOutside can later tell this write from one made by other
				// code.
				m_LastUpdateTextValue = m_Value;
				textComp.SetOverrideText(m_Value);
			}
		}

		/// <summary>
		/// Sets the string with file, key and args
		/// </summary>
		/// <param name="file">File.</param>
		/// <param name="key">Key.</param>
		/// <param name="args">Arguments.</param>
		public string SetString(string file, string key, params object[] args) {
			// Fields are set directly instead of through the properties, so the lookup runs once
			// instead of up to three times.
			m_File = file;
			m_Key = key;
			m_Args = ConvertArgsToStringArray(args);
			return UpdateValueAndText();
		}

		#region Messages

		/// <summary>
		/// Called when enabled.
		/// </summary>
		protected override void OnEnable() {
			// Worked out before base.OnEnable. A null last value means first enable or an earlier
			// disable of this component, so it refreshes. Otherwise it refreshes only when the
			// text still shows what this component wrote.
			var needUpdate = m_LastUpdateTextValue == null || !this.changedOutside;
			base.OnEnable();
			if (needUpdate) {
				UpdateValueAndText();
			}
			text.RegisterDirtyVerticesCallback(OnVerticesDirty);
			LanguageManager.RegisterLocalizationText(this);
			// Turning itself off here triggers OnDisable, which undoes both registrations above.
			enabled = needUpdate; // if changed outside, don't enable this script.
		}

		/// <summary>
		/// Called when disabled.
		/// </summary>
		protected override void OnDisable() {
			LanguageManager.UnregisterLocalizationText(this);
			text.UnregisterDirtyVerticesCallback(OnVerticesDirty);
			base.OnDisable();
			// enabled is false only when this component itself was turned off, not when its
			// GameObject went inactive. Clearing the value makes the next OnEnable refresh
			// whatever the current text is.
			if (!enabled) {
				m_LastUpdateTextValue = null;
			}
		}

		/// <summary>
		/// Raises the vertices dirty event.
		/// </summary>
		protected virtual void OnVerticesDirty() {
			if (text.GetOverrideText() != m_Value) {
				// A rebuild showing text other than the current value means other code wrote it,
				// so the component turns itself off.
				enabled = false;
			}
		}

		#endregion

		/// <summary>
		/// Refresh LocalizationText component
		/// </summary>
		public void Refresh() {
			UpdateValueAndText();
		}

		/// <summary>
		/// Converts object array to string array
		/// </summary>
		/// <returns>The arguments to string array.</returns>
		/// <param name="args">Arguments.</param>
		public static string[] ConvertArgsToStringArray(object[] args) {
			// Null for no arguments, which makes UpdateValueAndText skip formatting; null elements
			// become empty strings.
			if (args == null || args.Length == 0) {
				return null;
			}
			return System.Array.ConvertAll(args, ArgConvertToString);
		}

		/// <summary>
		/// Converts single object to string
		/// </summary>
		/// <returns>The convert to string.</returns>
		/// <param name="obj">Object.</param>
		private static string ArgConvertToString(object obj) {
			if (obj == null) {
				return string.Empty;
			}
			else {
				return obj.ToString();
			}
		}
	}
}
