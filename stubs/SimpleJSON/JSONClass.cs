// Stand-in for the part of SimpleJSON that this project uses: a JSON object, whose members keep
// the order they were added in (the language files are read and written as such objects).

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace SimpleJSON
{
    public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        private List<string> m_Keys = new List<string>();
        private Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();

        public JSONClass()
        {
        }

        /// <summary>
        /// A missing key reads as a JSONLazyCreator. Writing a key that exists
        /// replaces its node in place; a new key goes last.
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
            set
            {
                Add(aKey, value);
            }
        }

        /// <summary>
        /// The member at aIndex in insertion order; out of range reads give a JSONLazyCreator.
        /// </summary>
        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_Keys.Count)
                {
                    return new JSONLazyCreator(this);
                }
                return m_Dict[m_Keys[aIndex]];
            }
        }

        public override int Count
        {
            get { return m_Keys.Count; }
        }

        /// <summary>
        /// Adds aItem under aKey, or replaces the node already there (keeping its place).
        /// </summary>
        public override void Add(string aKey, JSONNode aItem)
        {
            if (aKey == null)
            {
                throw new ArgumentNullException("aKey", "A JSON object member needs a key.");
            }
            if (!m_Dict.ContainsKey(aKey))
            {
                m_Keys.Add(aKey);
            }
            m_Dict[aKey] = aItem;
        }

        public override JSONNode Remove(int aIndex)
        {
            if (aIndex < 0 || aIndex >= m_Keys.Count)
            {
                return null;
            }
            string key = m_Keys[aIndex];
            JSONNode node = m_Dict[key];
            m_Keys.RemoveAt(aIndex);
            m_Dict.Remove(key);
            return node;
        }

        public override JSONNode Remove(JSONNode aNode)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (ReferenceEquals(m_Dict[m_Keys[i]], aNode))
                {
                    return Remove(i);
                }
            }
            return null;
        }

        public override IEnumerable<JSONNode> Children
        {
            get
            {
                foreach (string key in m_Keys)
                {
                    yield return m_Dict[key];
                }
            }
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

        /// <summary>
        /// One member a line, each starting with aPrefix and three spaces; the closing brace on
        /// its own line after aPrefix.
        /// </summary>
        public override string ToString(string aPrefix)
        {
            string result = "{";
            foreach (string key in m_Keys)
            {
                if (result.Length > 1)
                {
                    result += ",";
                }
                result += "\n" + aPrefix + "   ";
                result += "\"" + Escape(key) + "\" : ";
                result += m_Dict[key].ToString(aPrefix + "   ");
            }
            result += "\n" + aPrefix + "}";
            return result;
        }

        /// <summary>
        /// One member a line, indented (prefix + 1) * 2 spaces, like JSONArray.ToJSON; the
        /// closing brace uses the same indent.
        /// </summary>
        public override string ToJSON(int prefix)
        {
            string s = new string(' ', (prefix + 1) * 2);
            string result = "{";
            foreach (string key in m_Keys)
            {
                if (result.Length > 1)
                {
                    result += ",";
                }
                result += "\n" + s;
                result += "\"" + Escape(key) + "\": ";
                result += m_Dict[key].ToJSON(prefix + 1);
            }
            result += "\n" + s + "}";
            return result;
        }

        /// <summary>
        /// Layout: the Class tag byte, the member count as a 4-byte int, then each member's key as
        /// a BinaryWriter string followed by its node.
        /// </summary>
        public override void Serialize(BinaryWriter aWriter)
        {
            aWriter.Write((byte)JSONBinaryTag.Class);
            aWriter.Write(m_Keys.Count);
            foreach (string key in m_Keys)
            {
                aWriter.Write(key);
                m_Dict[key].Serialize(aWriter);
            }
        }
    }
}
