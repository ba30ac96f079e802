// Stand-in for the part of SimpleJSON that this project uses: the tag byte that starts each
// node's binary form (JSONNode.Serialize).

namespace SimpleJSON
{
    public enum JSONBinaryTag
    {
        Array = 1,
        Class = 2,
        Value = 3
    }
}
