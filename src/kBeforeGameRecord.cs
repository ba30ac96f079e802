/// <summary>
/// 游戏打点类型，为 FirstDriver 游戏启动前打点的枚举，打点服务器配置了该枚举，不要修改这里的枚举，如果需要，请在最后增加
/// </summary>
public enum kBeforeGameRecord
{
    kNone = 0, //空的枚举
    kReg = 102,//注册
    kLogin = 103,//登录
    kChooseServer = 104,//选服
    kChooseActor = 105,//选角
    kCreateActor = 106,//创角
    kGameStart = 107,//进入游戏
    kGameDecompress = 108,//游戏解压缩
    kSdkStart = 109,//游戏SDK开始
    kStartFirstPkgDownload = 110,//游戏分包下载开始
    kEndFirstPkgDownload = 111,//游戏分包下载结束
    kEndFirstPkgSilentDownload = 112,//游戏分包静默下载结束
    kEndHotUpdateDownload = 113,//内网下载热更资源结束
    kGameNotDecompress = 114,//游戏未解压缩
    /// <summary>
    /// The next new code should be 116; values 1 to 101 are unused here.
    /// </summary>
    kLoginSuss = 115,//游戏登录成功
}
