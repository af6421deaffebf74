// Plain stand-in for the settings interfaces of the Windows Remote Desktop ActiveX control's
// interop (MSTSCLib): only the members that the sidecar sets, with one object that keeps them.
namespace MSTSCLib;

public interface IMsRdpClientAdvancedSettings
{
    int RDPPort { get; set; }
    string ClearTextPassword { get; set; }
    int AuthenticationLevel { get; set; }
    bool EnableCredSspSupport { get; set; }
    bool SmartSizing { get; set; }
    int PerformanceFlags { get; set; }
    int BitmapPeristence { get; set; }
    int Compress { get; set; }
    uint AudioRedirectionMode { get; set; }
    bool RedirectPrinters { get; set; }
    bool RedirectDrives { get; set; }
    bool RedirectClipboard { get; set; }
}

public interface IMsRdpClientAdvancedSettings6 : IMsRdpClientAdvancedSettings { }

public interface IMsRdpClientAdvancedSettings7 : IMsRdpClientAdvancedSettings6
{
    uint NetworkConnectionType { get; set; }
}

public interface IMsRdpClientSecuredSettings
{
    int KeyboardHookMode { get; set; }
    int AudioRedirectionMode { get; set; }
}

public interface IMsRdpClientNonScriptable5
{
    bool UseMultimon { get; set; }
    bool DisableConnectionBar { get; set; }
    bool PromptForCredentials { get; set; }
}

/// <summary>
/// Keeps every value that is set, so that the casts of AdvancedSettings2 to versions 6 and 7 and
/// of GetOcx() to IMsRdpClientNonScriptable5 all reach the same object.
/// </summary>
public class MsRdpClientSettings : IMsRdpClientAdvancedSettings7, IMsRdpClientSecuredSettings, IMsRdpClientNonScriptable5
{
    public int RDPPort { get; set; } = 3389;
    public string ClearTextPassword { get; set; } = "";
    public int AuthenticationLevel { get; set; }
    public bool EnableCredSspSupport { get; set; }
    public bool SmartSizing { get; set; }
    public int PerformanceFlags { get; set; }
    public int BitmapPeristence { get; set; }
    public int Compress { get; set; }
    uint IMsRdpClientAdvancedSettings.AudioRedirectionMode { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectClipboard { get; set; }
    public uint NetworkConnectionType { get; set; }
    public int KeyboardHookMode { get; set; }
    int IMsRdpClientSecuredSettings.AudioRedirectionMode { get; set; }
    public bool UseMultimon { get; set; }
    public bool DisableConnectionBar { get; set; }
    public bool PromptForCredentials { get; set; }
}
