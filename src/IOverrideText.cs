/// <summary>
/// Contract for any object exposing a readable and writable overrideText string.
/// </summary>
public interface IOverrideText
{
    string overrideText { get; set; }
}
