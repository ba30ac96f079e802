/*
 * Delegates converting an input value; the generic one maps a TJson to a TValue.
 */
namespace LitJson
{
	internal delegate object ImporterFunc(object input);

	public delegate TValue ImporterFunc<TJson, TValue>(TJson input);
}
