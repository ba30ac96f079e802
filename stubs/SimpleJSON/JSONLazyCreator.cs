// Stand-in for the part of SimpleJSON that this project uses: the placeholder that reads of a
// missing child return (JSONArray and JSONClass), instead of null or an exception.

namespace SimpleJSON
{
    /// <summary>
    /// Stands for a child that does not exist: it has no children and its Value is null (so it
    /// converts to a null string). Writing through it creates the child in its owner, once:
    /// setting Value adds a JSONData, a string-keyed write or Add adds a JSONClass, an index write
    /// adds a JSONArray. The key the creator was read with is the child's key in a JSONClass owner.
    /// </summary>
    public class JSONLazyCreator : JSONNode
    {
        private JSONNode m_Owner;
        private string m_Key;
        private JSONNode m_Created;

        public JSONLazyCreator(JSONNode aOwner)
        {
            m_Owner = aOwner;
        }

        public JSONLazyCreator(JSONNode aOwner, string aKey)
        {
            m_Owner = aOwner;
            m_Key = aKey;
        }

        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this); }
            set { Create(new JSONArray())[aIndex] = value; }
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { Create(new JSONClass())[aKey] = value; }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            Create(new JSONClass()).Add(aKey, aItem);
        }

        public override string Value
        {
            get { return null; }
            set { Create(new JSONData(value)).Value = value; }
        }

        public override string ToString()
        {
            return "";
        }

        private JSONNode Create(JSONNode aNode)
        {
            if (m_Created == null)
            {
                m_Created = aNode;
                if (m_Owner != null)
                {
                    m_Owner.Add(m_Key, aNode);
                }
            }
            return m_Created;
        }
    }
}
