using AtasCtBridge.Core;

namespace AtasCtBridge.Bridge;

/// <summary>
/// 极简 FIX 下行接口：发一条 MsgType 的报文。
/// </summary>
public interface IFixChannel
{
    /// <summary>
    /// 发一条下行 FIX 消息。
    /// </summary>
    string Send(string msgType, FixBody body);
}
