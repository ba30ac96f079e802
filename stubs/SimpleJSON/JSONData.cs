// Stand-in for the part of SimpleJSON that this project uses: a JSON value (string, number, true,
// false or null), kept as its text.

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
        /// JSON; null for JSON's null.
        /// </summary>
        public override string Value
        {
            get { return m_Data; }
        }

        public override string ToString()
        {
            if (m_IsLiteral)
            {
                return m_Data == null ? "null" : m_Data;
            }
            return "\"" + Escape(m_Data) + "\"";
        }
    }
}
