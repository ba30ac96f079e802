/*
 * Reports pre-game progress steps to a remote HTTP endpoint through one lazily created singleton
 * component. AddBeforeGameStep builds a query URL carrying the log type, step number, an extra
 * string, the machine id, a timestamp and an MD5 signature over the id, type, step and shared key.
 * It then starts the SendData coroutine to issue the request and log any error. The isDecompressed
 * flag drops a not-decompressed step that follows a decompress step.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Security.Cryptography;
using System.Text;

public class HttpFootStep : MonoBehaviour {
    public static string md5Key = "YOUR_SIGNING_KEY";
    private static int beforeGame = 100;
    public static string urlBase {
        get {
            // Placeholder order matches the string.Format call in AddBeforeGameStep: {0} log type,
            // {1} step, {2} extra string, {3} signature, {4} machine id, {5} seconds.
            return FirstpassServers.GetFirstpassFootStepServer() + "/platform/api/getClient/?phone={4}&log_type={0}&step={1}&str={2}&time={5}&key={3}";
        }
    }
    /// <summary>
    /// Set by a decompress step and cleared by the next not-decompressed step, which is then not
    /// sent.
    /// </summary>
    bool isDecompressed = false;
    public static HttpFootStep inst;
    public static HttpFootStep Instance {
        get {
            // The hide flags keep the object out of saving and the Inspector, and
            // DontDestroyOnLoad keeps it across scene loads.
            if (inst == null) {
                GameObject go = new GameObject("HttpFootStep");
                go.hideFlags = HideFlags.DontSave | HideFlags.HideInInspector;
                DontDestroyOnLoad(go);
                inst = go.AddComponent<HttpFootStep>();
            }
            return inst;
        }
    }

    public static string GetMd5(string input)
    {
        if (input == null)
        {
            return null;
        }
        MD5 md5Hash = MD5.Create();
        // Convert the input string to a byte array and compute the hash.
        byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

        // Create a new Stringbuilder to collect the bytes
        // and create a string.
        StringBuilder sBuilder = new StringBuilder();

        // Loop through each byte of the hashed data 
        // and format each one as a hexadecimal string.
        for (int i = 0, len = data.Length; i < len; i++)
        {
            // X2 gives two uppercase hex digits per byte, so the result is 32 characters.
            sBuilder.AppendFormat("{0:X2}", data[i]);
        }

        // Return the hexadecimal string.
        return sBuilder.ToString();
    }

    public void AddBeforeGameStep(kBeforeGameRecord subType, string external = null) {
        if (subType == kBeforeGameRecord.kGameDecompress)
        {
            isDecompressed = true;
        }
        if (subType == kBeforeGameRecord.kGameNotDecompress && isDecompressed)
        {
            isDecompressed = false;
            return;
        }
        
        if (external == null) {
            external = Application.identifier;
        }
        
        // The parts are joined without separators; on iPhone, step 3 gives "Iphone1003" followed
        // by the key.
        string str = string.Format("{0}{1}{2}{3}"
                                   , GetMachineId()
                                   , beforeGame
                                   , (int)subType
                                   , md5Key);
        String md5 = GetMd5(str);
        string url = string.Format(urlBase, beforeGame, (int)subType, external, md5, GetMachineId(), ConvertDataTimeToInt(DateTime.Now));
        // The coroutine is started by name, so SendData receives the URL as an object.
        StartCoroutine("SendData", url);
    }
    public static long ConvertDataTimeToInt(System.DateTime time)
    {
        // The epoch is shifted to local time so that subtracting it from a local time yields
        // elapsed seconds.
        System.DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1, 0, 0, 0, 0));
        return (long)(time - startTime).TotalSeconds;
    }

    public string GetMachineId()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.Android:
                return SystemInfo.deviceUniqueIdentifier;
            case RuntimePlatform.IPhonePlayer:
                return "Iphone";
            default:
                return "qyjl";
        }
    }

    IEnumerator SendData(object data)
    {
        string url = data as string;

        WWW www = new WWW(url);

        yield return www;

        // Failures are only logged and the step is not resent.
        if(www.error != null)
        {
            Debug.LogError(www.error);
        }
    }
}
