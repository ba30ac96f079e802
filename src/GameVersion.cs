/*
 * Holds a three-number game version plus a build time, and moves it between text, streams, files
 * and Unity PlayerPrefs. PlayerPrefs uses a single dotted four-part string, while streams and
 * files use two lines: the three numbers, then the timestamp. Load prefers the saved PlayerPrefs
 * copy and otherwise builds one from Application.version. Equality, hashing and ordering all use
 * the same four values, and build time decides only when the three numbers tie.
 */
using UnityEngine;
using System.Text;
using System.IO;
using System;


public class GameVersion : IEquatable<GameVersion>
{
	// 主版本号，修改大部分内容时增加版本号
	public int mainVersion = 0;
	// 大版本下的规划版本
	public int minorVersion = 0;
	// 小版本下的修正版本，发布新版本时必须增加版本号
	public int publishedVersion = 0;
	// 内部构建 避免小版本号修改过多
	public DateTime buildTime = System.DateTime.Now;

	public GameVersion (int mainVer, int minorVer, int publishedVer, string buildTimeStr = null)
	{
		mainVersion = mainVer;
		minorVersion = minorVer;
		publishedVersion = publishedVer;
		if (!string.IsNullOrEmpty (buildTimeStr)) {
			buildTimeString = buildTimeStr;
		}
	}


	public GameVersion ()
	{
	}


	public string buildTimeString {
		get {
			return this.buildTime.ToString ("yyyyMMddHHmm");
		}
		set {
			// When the text does not match the format, TryParseExact sets buildTime to
			// DateTime.MinValue. The earlier time is lost rather than kept.
			DateTime.TryParseExact (value, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out this.buildTime);
		}
	}


	public string ToShortString ()
	{
		return string.Format ("{0}.{1}.{2}", this.mainVersion, this.minorVersion, this.publishedVersion);
	}


	public override string ToString ()
	{
		return string.Format ("{0}.{1}.{2}.{3}", this.mainVersion, this.minorVersion, this.publishedVersion, this.buildTimeString);
	}


	public void FromShortString (string s)
	{
		string[] parts = s.Split (new char[] {
			'.'
		});
		// Fewer than three parts leaves the object unchanged, and parts after the third are
		// ignored. A non-numeric part throws, and any fields set before it keep their new values.
		if (parts.Length < 3) {
			return;
		}
		this.mainVersion = Convert.ToInt32 (parts [0]);
		this.minorVersion = Convert.ToInt32 (parts [1]);
		this.publishedVersion = Convert.ToInt32 (parts [2]);
	}


	public void FromString (string s)
	{
		string[] parts = s.Split (new char[] {
			'.'
		});
		// Needs at least four parts. A plain "1.2.3" changes nothing, including the build time.
		if (parts.Length < 4) {
			return;
		}
		this.mainVersion = Convert.ToInt32 (parts [0]);
		this.minorVersion = Convert.ToInt32 (parts [1]);
		this.publishedVersion = Convert.ToInt32 (parts [2]);
		this.buildTimeString = parts [3];
	}


	/// <summary>
	/// 读取
	/// </summary>
	public static GameVersion Parse (Stream stream)
	{
		StreamReader reader = new StreamReader (stream, Encoding.UTF8);
		GameVersion ver = new GameVersion ();
		// An empty or missing line keeps the defaults: zeros for the numbers, and the creation
		// time for the build time.
		string line = reader.ReadLine ();
		if (!string.IsNullOrEmpty (line)) {
			ver.FromShortString (line);
		}
		line = reader.ReadLine ();
		if (!string.IsNullOrEmpty (line)) {
			ver.buildTimeString = line;
		}
		// Closing the reader also closes the stream it was given, so the caller cannot use that
		// stream afterwards.
		reader.Close ();
		return ver;
	}


	public static GameVersion Parse (byte[] bytes)
	{
		MemoryStream stream = new MemoryStream (bytes);
		GameVersion ver = Parse (stream);
		stream.Close ();
		return ver;
	}


	public static GameVersion Parse (string filePath)
	{
		// A missing file gives null, not a default version.
		if (!File.Exists (filePath)) {
			return null;
		}
		FileStream stream = new FileStream (filePath, FileMode.Open);
		GameVersion ver = Parse (stream);
		stream.Close ();
		return ver;
	}


	public static GameVersion LoadFromPlayerPrefs ()
	{
		return LoadFromPlayerPrefs (FirstPlayerPrefKeys.GameVersion);
	}


	public static GameVersion Load ()
	{
		GameVersion ver = LoadFromPlayerPrefs ();
		if (ver == null) {
			ver = new GameVersion ();
			ver.FromShortString (Application.version);
			// DateTime.MinValue makes this fallback sort before any saved version with the same
			// three numbers.
			ver.buildTime = DateTime.MinValue;
		}
		return ver;
	}


	public static GameVersion LoadFromPlayerPrefs (string prefKey)
	{
		// Load treats null as the signal to fall back to Application.version.
		if (!PlayerPrefs.HasKey (prefKey)) {
			return null;
		}
		GameVersion ver = new GameVersion ();
		string s = PlayerPrefs.GetString (prefKey);
		ver.FromString (s);
		return ver;
	}


	public void SaveToPlayerPrefs ()
	{
		SaveToPlayerPrefs (FirstPlayerPrefKeys.GameVersion);
	}


	public void SaveToPlayerPrefs (string prefKey)
	{
		// Writes the four-part form that FromString reads back.
		PlayerPrefs.SetString (prefKey, this.ToString ());
	}


	public void SaveTo (Stream stream)
	{
		StreamWriter writer = new StreamWriter (stream, Encoding.UTF8);
		writer.WriteLine (this.ToShortString ());
		writer.WriteLine (this.buildTimeString);
		// Closing the writer flushes the text and closes the given stream.
		writer.Close ();
	}


	public void SaveTo (string filePath)
	{
		FileStream stream = new FileStream (filePath, FileMode.Create);
		this.SaveTo (stream);
		stream.Close ();
	}


	public static bool operator == (GameVersion lhs, GameVersion rhs)
	{
		// Two nulls are equal. Null and non-null are unequal.
		if (object.ReferenceEquals (lhs, null)) {
			return object.ReferenceEquals (rhs, null);
		}
		return lhs.Equals (rhs);
	}


	public static bool operator != (GameVersion lhs, GameVersion rhs)
	{
		return !(lhs == rhs);
	}


	public static bool operator < (GameVersion lhs, GameVersion rhs)
	{
		// Compares field by field, with the first difference deciding. Neither operand may be
		// null.
		if (lhs.mainVersion < rhs.mainVersion) {
			return true;
		} else if (lhs.mainVersion > rhs.mainVersion) {
			return false;
		}
		if (lhs.minorVersion < rhs.minorVersion) {
			return true;
		} else if (lhs.minorVersion > rhs.minorVersion) {
			return false;
		}
		if (lhs.publishedVersion < rhs.publishedVersion) {
			return true;
		} else if (lhs.publishedVersion > rhs.publishedVersion) {
			return false;
		}
		if (lhs.buildTime < rhs.buildTime) {
			return true;
		} else if (lhs.buildTime > rhs.buildTime) {
			return false;
		}
		return false;
	}


	public static bool operator <= (GameVersion lhs, GameVersion rhs)
	{
		return (lhs == rhs) || (lhs < rhs);
	}


	public static bool operator >= (GameVersion lhs, GameVersion rhs)
	{
		// The operators >= and <= agree only because equality and < look at the same four fields.
		return !(lhs < rhs);
	}


	public static bool operator > (GameVersion lhs, GameVersion rhs)
	{
		return !(lhs <= rhs);
	}


	public override bool Equals (object obj)
	{
		if (obj is GameVersion) {
			return this.Equals (obj as GameVersion);
		}
		return false;
	}


	public override int GetHashCode ()
	{
		unchecked {
			int hash = this.mainVersion;
			hash = hash * 31 + this.minorVersion;
			hash = hash * 31 + this.publishedVersion;
			// Mixes the same fields Equals compares, so equal versions get equal hashes.
			hash = hash * 31 + this.buildTime.GetHashCode ();
			return hash;
		}
	}


	public bool Equals (GameVersion other)
	{
		if (object.ReferenceEquals (other, null)) {
			// An instance method always has a non-null this, so a null argument gives false.
			return object.ReferenceEquals (this, null);
		}
		return this.mainVersion == other.mainVersion
		&& this.minorVersion == other.minorVersion
		&& this.publishedVersion == other.publishedVersion
		&& this.buildTime == other.buildTime;
	}


	public bool IsCompatiblyWith (GameVersion targetVersion)
	{
		// Ignores publishedVersion and build time. For example, 1.2.0 and 1.2.7 are compatible,
		// but 1.3.0 is not.
		return (this.mainVersion == targetVersion.mainVersion && this.minorVersion == targetVersion.minorVersion);
	}
}
