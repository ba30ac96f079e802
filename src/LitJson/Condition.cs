/*
 * Internal LitJson enum naming five conditions, from InArray and InObject to Value.
 */
namespace LitJson
{
	internal enum Condition
	{
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}
}
