// Stand-in for the part of SimpleJSON that this project uses: the tag byte that starts an
// array's binary form (JSONArray.Serialize).

namespace SimpleJSON
{
    public enum JSONBinaryTag
    {
        Array = 1
    }
}
