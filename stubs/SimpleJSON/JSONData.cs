// Stand-in for the part of SimpleJSON that this project uses: a JSON value (string, number, true,
// false or null), kept as its text.

using System.IO;

namespace SimpleJSON
{
    public class JSONData : JSONNode
    {
        private string m_Data;

        // True for a number, true, false or null read by JSON.Parse, written back without quotes.
        private bool m_IsLiteral;

        /// <summary>
        /// A string value.
        /// </summary>
        public JSONData(string aData)
        {
            m_Data = aData;
        }

        internal static JSONData FromLiteral(string aLiteral)
        {
            var data = new JSONData(aLiteral == "null" ? null : aLiteral);
            data.m_IsLiteral = true;
            return data;
        }

        /// <summary>
        /// The value's text: the string itself, or a number, true or false as written in the
        /// JSON; null for JSON's null. Setting it makes the value a string.
        /// </summary>
        public override string Value
        {
            get { return m_Data; }
            set
            {
                m_Data = value;
                m_IsLiteral = false;
            }
        }

        public override string ToString()
        {
            if (m_IsLiteral)
            {
                return m_Data == null ? "null" : m_Data;
            }
            return "\"" + Escape(m_Data) + "\"";
        }

        public override string ToString(string aPrefix)
        {
            return ToString();
        }

        public override string ToJSON(int prefix)
        {
            return ToString();
        }

        /// <summary>
        /// Layout: the Value tag byte, then the text as a BinaryWriter string (null as empty).
        /// </summary>
        public override void Serialize(BinaryWriter aWriter)
        {
            aWriter.Write((byte)JSONBinaryTag.Value);
            aWriter.Write(m_Data == null ? "" : m_Data);
        }
    }
}
