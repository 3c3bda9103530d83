/// <summary>
/// 服务器条目（协议 / 域名 / 端口 / 优先级 / 内网 / Debug / WebAPI），
/// IsWebAPI 决定类别：false 为下载服务器，true 为登录服务器。
/// </summary>
public class ServerEntry
{
    public string Protocal;
    public string DomainName;
    public int Port;
    public int Priority;
    public bool IsIntranet;
    public bool IsDebugServer;
    public bool IsWebAPI;
}
