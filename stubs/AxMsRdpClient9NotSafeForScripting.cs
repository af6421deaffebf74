// Plain stand-in for the Windows Remote Desktop ActiveX control's interop (AxMSTSCLib): a
// Windows Forms control with the members that the sidecar calls. Connect() only opens a TCP
// connection to Server on AdvancedSettings2.RDPPort; no session is drawn.
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows.Forms;
using MSTSCLib;

namespace AxMSTSCLib;

public class DisconnectedEventArgs : EventArgs
{
    public int discReason;
    public DisconnectedEventArgs(int discReason) { this.discReason = discReason; }
}

public class FatalErrorEventArgs : EventArgs
{
    public int errorCode;
    public FatalErrorEventArgs(int errorCode) { this.errorCode = errorCode; }
}

public class AxMsRdpClient9NotSafeForScripting : Control, ISupportInitialize
{
    private readonly MsRdpClientSettings _settings = new MsRdpClientSettings();
    private TcpClient? _tcp;

    public string Server { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Domain { get; set; } = "";
    public int ColorDepth { get; set; }
    public bool FullScreen { get; set; }
    public short Connected { get; private set; }
    public IMsRdpClientAdvancedSettings AdvancedSettings2 => _settings;
    public IMsRdpClientSecuredSettings SecuredSettings2 => _settings;

    public event EventHandler? OnConnected;
    public event EventHandler<DisconnectedEventArgs>? OnDisconnected;
#pragma warning disable CS0067 // Raised only by the real control.
    public event EventHandler<FatalErrorEventArgs>? OnFatalError;
#pragma warning restore CS0067

    public void BeginInit() { }
    public void EndInit() { }

    public object GetOcx() => _settings;

    /// <summary>
    /// Connect here blocks until the TCP connect finishes and raises OnConnected or OnDisconnected
    /// before it returns, unlike the real control, whose Connect returns at once and raises those
    /// events later.
    /// </summary>
    public void Connect()
    {
        try
        {
            _tcp = new TcpClient();
            _tcp.Connect(Server, _settings.RDPPort);
        }
        catch (Exception)
        {
            _tcp?.Close();
            _tcp = null;
            OnDisconnected?.Invoke(this, new DisconnectedEventArgs(2));
            return;
        }
        Connected = 1;
        OnConnected?.Invoke(this, EventArgs.Empty);
    }

    public void Disconnect()
    {
        _tcp?.Close();
        _tcp = null;
        Connected = 0;
        OnDisconnected?.Invoke(this, new DisconnectedEventArgs(1));
    }
}
