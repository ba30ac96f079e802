/// <summary>
/// Network the driver targets: internal (0) or external (1).
/// </summary>
public enum FirstpassNetworkType
{
    Inner,//内网
    Outer,//外网
}
