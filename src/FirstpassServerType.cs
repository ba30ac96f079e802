/// <summary>
/// Server kind: hot-update resource host or startup tracking host.
/// </summary>
public enum FirstpassServerType
{
    HotUpdate,//热更机
    Footstep,//打点机
}
