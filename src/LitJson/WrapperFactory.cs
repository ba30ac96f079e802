/*
 * Parameterless delegate type whose invocation yields an IJsonWrapper for LitJson.
 */
namespace LitJson
{
	public delegate IJsonWrapper WrapperFactory();
}
