/// <summary>
/// Fetches localized texts from the "Firstpass" table of the language manager and formats them when
/// arguments are passed. Each property looks up its key again on every access instead of caching
/// the result.
/// </summary>
public static class FirstpassLanguage
{
    public static string GetString(string key, params object[] args)
    {
        string raw = Localization.LanguageManager.Instance.GetString("Firstpass", key);
        if (!string.IsNullOrEmpty(raw))
        {
            // With no arguments, string.Format is skipped, so braces in the text stay literal.
            // With arguments, every placeholder such as {0} needs a matching argument or Format
            // throws.
            if (args.Length > 0)
                raw = string.Format(raw, args);
        }

        return raw;
    }

    public static string CheckingVersion { get { return GetString("CheckingVersion"); } }
    public static string LoadingManifest { get { return GetString("LoadingManifest"); } }
    public static string Installing { get { return GetString("Installing"); } }
    public static string MissingReinstall { get { return GetString("MissingReinstall"); } }
    public static string Updating { get { return GetString("Updating"); } }
    public static string Loading { get { return GetString("Loading"); } }

    public static string Extracting_A1 { get { return GetString("Extracting_A1"); } }
    public static string Loading_A1 { get { return GetString("Loading_A1"); } }
    public static string Uncompressing_A1 { get { return GetString("Uncompressing_A1"); } }

    public static string Loading_A2 { get { return GetString("Loading_A2"); } }
    public static string Loading2_A2 { get { return GetString("Loading2_A2"); } }


    public static string FailedIO { get { return GetString("FailedIO"); } }
    public static string FailedNetwork { get { return GetString("FailedNetwork"); } }
    public static string FailedUnknown { get { return GetString("FailedUnknown"); } }

    public static string ConnectingTips { get { return GetString("ConnectingTips"); } }
}
