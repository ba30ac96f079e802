/*
 * Stores one integer package flag as the first line of a UTF-8 text stream, matched against three
 * constants. Parse and SaveTo wrap that same one-line form for streams, byte arrays and file
 * paths.
 */
using System.IO;
using System.Text;

public class GameSign
{
    public static class PackageFlag
    {
        public const int FULL_PACKAGE_FLAG = 0;
        public const int EMPTY_PACKAGE_FLAG = 1;
        public const int FIRST_PACKAGE_FLAG = 2;
    }

    /// <summary>
    /// Stays 0, the full-package value, when the first line is blank or missing.
    /// </summary>
    public int packageFlag;

    public GameSign(int packageFlag)
    {
        this.packageFlag = packageFlag;
    }
    
    public GameSign()
    {

    }

    public bool IsEmptyPackage()
    {
        return packageFlag == PackageFlag.EMPTY_PACKAGE_FLAG;
    }

    public bool IsFullPackage()
    {
        return packageFlag == PackageFlag.FULL_PACKAGE_FLAG;
    }

    public bool IsFirstPackage()
    {
        return packageFlag == PackageFlag.FIRST_PACKAGE_FLAG;
    }

    public static GameSign Parse(Stream stream)
    {
        StreamReader sr = new StreamReader(stream, Encoding.UTF8);
        GameSign result = new GameSign();

        string text = sr.ReadLine();
        if(!string.IsNullOrEmpty(text))
        {
            // Text that is not a whole number makes Convert.ToInt32 throw a FormatException.
            result.packageFlag = System.Convert.ToInt32(text);
        }

        // Closing the reader also closes the stream it was given.
        sr.Close();

        return result;
    }

    public static GameSign Parse(byte[] bytes)
    {
        MemoryStream stream = new MemoryStream(bytes);
        GameSign result = Parse(stream);

        stream.Close();
        return result;
    }

    
    public static GameSign Parse(string filePath)
    {
        // A missing file gives null, not a GameSign holding the default flag.
        if(!File.Exists(filePath))
        {
            return null;
        }

        FileStream stream = new FileStream(filePath, FileMode.Open);
        GameSign result = Parse(stream);
        stream.Close();
        return result;
    }
    
    public void SaveTo(Stream stream)
    {
        StreamWriter sw = new StreamWriter(stream, Encoding.UTF8);

        sw.WriteLine(packageFlag.ToString());

        // Closing the writer flushes the line. Encoding.UTF8 writes a byte order mark, which the
        // StreamReader in Parse skips.
        sw.Close();
    }

    public void SaveTo(string filePath)
    {
        // FileMode.Create overwrites any existing file.
        FileStream stream = new FileStream(filePath, FileMode.Create);
        SaveTo(stream);
        stream.Close();
    }
}
