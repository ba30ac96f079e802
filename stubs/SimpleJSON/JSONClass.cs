// Stand-in for the part of SimpleJSON that this project uses: a JSON object, whose members keep
// the order they were added in (the language files are read and written as such objects).

using System.Collections;
using System.Collections.Generic;

namespace SimpleJSON
{
    public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        private List<string> m_Keys = new List<string>();
        private Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();

        /// <summary>
        /// A missing key reads as a JSONLazyCreator.
        /// </summary>
        public override JSONNode this[string aKey]
        {
            get
            {
                JSONNode node;
                if (aKey != null && m_Dict.TryGetValue(aKey, out node))
                {
                    return node;
                }
                return new JSONLazyCreator(this);
            }
        }

        /// <summary>
        /// Adds aItem under aKey, or replaces the node already there (keeping its place).
        /// </summary>
        public override void Add(string aKey, JSONNode aItem)
        {
            if (!m_Dict.ContainsKey(aKey))
            {
                m_Keys.Add(aKey);
            }
            m_Dict[aKey] = aItem;
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            foreach (string key in m_Keys)
            {
                yield return new KeyValuePair<string, JSONNode>(key, m_Dict[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// One line: {"a":"1", "b":[ "2" ]}.
        /// </summary>
        public override string ToString()
        {
            string result = "{";
            foreach (string key in m_Keys)
            {
                if (result.Length > 1)
                {
                    result += ", ";
                }
                result += "\"" + Escape(key) + "\":" + m_Dict[key].ToString();
            }
            result += "}";
            return result;
        }
    }
}
