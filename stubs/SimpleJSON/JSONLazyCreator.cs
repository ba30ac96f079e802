// Stand-in for the part of SimpleJSON that this project uses: the placeholder that reads of a
// missing child return (JSONArray and JSONClass), instead of null or an exception.

namespace SimpleJSON
{
    /// <summary>
    /// Stands for a child that does not exist: it has no children and its Value is null, so it
    /// converts to a null string.
    /// </summary>
    public class JSONLazyCreator : JSONNode
    {
        public JSONLazyCreator(JSONNode aOwner)
        {
        }

        public override string Value
        {
            get { return null; }
        }
    }
}
