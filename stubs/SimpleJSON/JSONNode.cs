// Stand-in for the part of SimpleJSON that this project uses: the base of all JSON nodes, with
// the members that JSONArray (src/SimpleJSON) overrides and the localization code calls.

using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SimpleJSON
{
    /// <summary>
    /// The base members describe a node with no children: reads give null, writes are ignored,
    /// nothing is removed. JSONArray and JSONClass hold children; JSONData holds a value.
    /// </summary>
    public abstract class JSONNode
    {
        public virtual JSONNode this[int aIndex]
        {
            get { return null; }
            set { }
        }

        public virtual JSONNode this[string aKey]
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// The node's text: a JSONData's value; null for a JSONLazyCreator; empty for the others.
        /// </summary>
        public virtual string Value
        {
            get { return ""; }
        }

        public virtual int Count
        {
            get { return 0; }
        }

        /// <summary>
        /// Adds aItem under aKey (JSONClass) or at the end (JSONArray, which ignores the key).
        /// </summary>
        public virtual void Add(string aKey, JSONNode aItem)
        {
        }

        /// <summary>
        /// Removes and returns the child at aIndex; null when there is none.
        /// </summary>
        public virtual JSONNode Remove(int aIndex)
        {
            return null;
        }

        /// <summary>
        /// Removes aNode from the children; returns the removed node, or null when there is none.
        /// </summary>
        public virtual JSONNode Remove(JSONNode aNode)
        {
            return null;
        }

        public virtual IEnumerable<JSONNode> Children
        {
            get { yield break; }
        }

        /// <summary>
        /// The node as JSON over several lines, each child line starting with aPrefix and three
        /// more spaces (JSONArray); the other nodes give ToString().
        /// </summary>
        public virtual string ToString(string aPrefix)
        {
            return ToString();
        }

        /// <summary>
        /// The node as indented JSON, prefix being the nesting depth (JSONArray); the other nodes
        /// give ToString().
        /// </summary>
        public virtual string ToJSON(int prefix)
        {
            return ToString();
        }

        /// <summary>
        /// Writes the node's binary form: a JSONBinaryTag byte, then the node's content (JSONArray);
        /// the other nodes write nothing.
        /// </summary>
        public virtual void Serialize(BinaryWriter aWriter)
        {
        }

        /// <summary>
        /// Escapes aText for use between double quotes in JSON: quote, backslash and the control
        /// characters are escaped, everything else is kept. null gives "".
        /// </summary>
        public static string Escape(string aText)
        {
            if (aText == null)
            {
                return "";
            }
            var result = new StringBuilder(aText.Length + 8);
            foreach (char c in aText)
            {
                switch (c)
                {
                    case '"':
                        result.Append("\\\"");
                        break;
                    case '\\':
                        result.Append("\\\\");
                        break;
                    case '\n':
                        result.Append("\\n");
                        break;
                    case '\r':
                        result.Append("\\r");
                        break;
                    case '\t':
                        result.Append("\\t");
                        break;
                    case '\b':
                        result.Append("\\b");
                        break;
                    case '\f':
                        result.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                        {
                            result.Append("\\u");
                            result.Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// A node's Value; null for a null node.
        /// </summary>
        public static implicit operator string(JSONNode d)
        {
            return d == null ? null : d.Value;
        }
    }
}
