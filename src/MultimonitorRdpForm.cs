/*
 * Runs one RDP session as a borderless window stretched over the whole virtual screen, with the
 * ActiveX client in multimonitor mode, and ends the process when the session ends. The constructor
 * sizes the form and, when given a parent window handle, checks that window every two seconds.
 * OnLoad builds and configures the client and wires its events and the IPC pipe, and OnShown
 * starts the connection after a short delay. Once connected, a WPF bar runs on its own STA thread
 * and posts its clicks back to this form's thread, where they reach the same handlers as IPC
 * commands. Every exit path goes through CleanupAndExit, and the _isSwitchingMode and
 * _isReconnecting flags decide whether a close or a disconnect is reported or ignored.
 */
using AxMSTSCLib;
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using MSTSCLib;

namespace TelsaRo.RdpSidecar;

public class MultimonitorRdpForm : Form
{
    /// <summary>
    /// Created in OnLoad and set back to null by CleanupAndExit; every delayed timer callback
    /// checks it for null before touching the client.
    /// </summary>
    private AxMsRdpClient9NotSafeForScripting? _rdpClient;
    private readonly SidecarOptions _options;
    private readonly IpcService _ipcService;

    /// <summary>
    /// Only created when a parent window handle was passed; CleanupAndExit stops it.
    /// </summary>
    private System.Windows.Forms.Timer? _heartbeatTimer;

    /// <summary>
    /// Win32 check used by the heartbeat: it returns false once the handle no longer names an
    /// existing window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    
    // Interruptor de concurrencia para evitar cerrar el sistema por transiciones de modo
    private bool _isSwitchingMode = false;
    // La desconexión que provoca SoftReconnect no termina la sesión
    private bool _isReconnecting = false;
    
    // WPF AppBar Overlay State (Thread-affine)
    private TelsaRoRdpAppBarWindow? _wpfBarWindow;
    /// <summary>
    /// Non-null as soon as LaunchWpfAppBar has run once, which makes later calls return at once;
    /// _wpfBarWindow is assigned on that thread, not on the form's thread.
    /// </summary>
    private System.Threading.Thread? _wpfBarThread;

    public MultimonitorRdpForm(SidecarOptions options)
    {
        _options = options;
        _ipcService = new IpcService(_options.ConnectionId);

        this.Text = "Conexión: " + _options.Name;

        // Cargar Icono de Branding TelsaRo
        try
        {
            // The icon is looked up next to the executable first, then at a second fixed path; if
            // neither exists, or loading throws, the stock application icon is used.
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon_rdp.png");
            if (!File.Exists(iconPath))
            {
                iconPath = @"C:\Dev\TelsaRo_JS\Branding\icon_rdp.png";
            }
            if (File.Exists(iconPath))
            {
                using (var bmp = new Bitmap(iconPath))
                {
                    // GetHicon creates a separate icon handle, so disposing the bitmap at the end
                    // of the using block leaves the form's icon in place.
                    IntPtr hIcon = bmp.GetHicon();
                    this.Icon = Icon.FromHandle(hIcon);
                }
            }
            else
            {
                this.Icon = SystemIcons.Application;
            }
        }
        catch
        {
            this.Icon = SystemIcons.Application;
        }

        // Estilos de ventana Multimonitor (Borderless persistente, fondo negro)
        this.BackColor = Color.Black;
        this.FormBorderStyle = FormBorderStyle.None;
        // Manual start position lets the bounds set next take effect: they span the virtual
        // screen, the rectangle covering all monitors, which can start at negative coordinates
        // when a monitor sits left of or above the primary one.
        this.StartPosition = FormStartPosition.Manual;

        // Almacenar bounds virtuales para control posterior
        this.Bounds = SystemInformation.VirtualScreen;

        // Closing the form by any means runs CleanupAndExit, which ends the whole process, not
        // only this window.
        this.FormClosed += (s, e) => CleanupAndExit();

        // Monitor de latido del proceso padre (previene zombies si el padre crashea)
        if (_options.ParentHwnd != IntPtr.Zero)
        {
            _heartbeatTimer = new System.Windows.Forms.Timer();
            _heartbeatTimer.Interval = 2000;
            _heartbeatTimer.Tick += (s, ev) => {
                // Runs every 2000 ms; once the parent window is gone, the cleanup is marshalled
                // onto the form's thread through Invoke.
                if (!IsWindow(_options.ParentHwnd))
                {
                    Console.WriteLine("[telsaro::rdp] [INFO] Aplicación principal cerrada. Cerrando multimonitor...");
                    if (!this.IsDisposed)
                    {
                        this.Invoke(new Action(CleanupAndExit));
                    }
                }
            };
            _heartbeatTimer.Start();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        try
        {
            // The control is wrapped in BeginInit/EndInit and then created explicitly, so its
            // handle exists before the properties below are set.
            _rdpClient = new AxMsRdpClient9NotSafeForScripting();
            ((System.ComponentModel.ISupportInitialize)_rdpClient).BeginInit();

            _rdpClient.Dock = DockStyle.Fill;
            this.Controls.Add(_rdpClient);

            ((System.ComponentModel.ISupportInitialize)_rdpClient).EndInit();
            _rdpClient.CreateControl();

            _rdpClient.Server = _options.Host;
            _rdpClient.AdvancedSettings2.RDPPort = _options.Port;

            // Credentials are only set when non-empty; otherwise the client keeps its own values.
            if (!string.IsNullOrEmpty(_options.Username))
                _rdpClient.UserName = _options.Username;
            if (!string.IsNullOrEmpty(_options.Password))
                _rdpClient.AdvancedSettings2.ClearTextPassword = _options.Password;
            if (!string.IsNullOrEmpty(_options.Domain))
                _rdpClient.Domain = _options.Domain;

            // Toggle de Multimonitor ActiveX
            var scriptable = (IMsRdpClientNonScriptable5)_rdpClient.GetOcx();
            // UseMultimon goes through the non-scriptable interface of the underlying OCX, and it
            // is set before FullScreen is switched on and before Connect runs in OnShown.
            scriptable.UseMultimon = true;
            _rdpClient.FullScreen = true;

            _rdpClient.ColorDepth = _options.ColorDepth;
            try
            {
                var advSettings = (IMsRdpClientAdvancedSettings6)_rdpClient.AdvancedSettings2;
                // A colour depth of exactly 15 selects the low-bandwidth profile (performance
                // flags, bitmap persistence, compression, BroadbandLow); any other depth, e.g. 32,
                // only sets the LAN connection type. The casts to the newer settings interfaces
                // each have their own catch. A failed cast to IMsRdpClientAdvancedSettings6 skips
                // this whole block, including the CredSSP, audio and keyboard settings.
                if (_options.ColorDepth == 15)
                {
                    advSettings.PerformanceFlags = 0x0000006F;
                    advSettings.BitmapPeristence = 1;
                    advSettings.Compress = 1;
                    try
                    {
                        var advSettings7 = (IMsRdpClientAdvancedSettings7)_rdpClient.AdvancedSettings2;
                        advSettings7.NetworkConnectionType = RdpNetworkConnectionType.BroadbandLow;
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        var advSettings7 = (IMsRdpClientAdvancedSettings7)_rdpClient.AdvancedSettings2;
                        advSettings7.NetworkConnectionType = RdpNetworkConnectionType.LAN;
                    }
                    catch { }
                }
                advSettings.EnableCredSspSupport = true;
                advSettings.AuthenticationLevel = 2;

                try
                {
                    _rdpClient.SecuredSettings2.AudioRedirectionMode = _options.RedirectAudio ? 0 : 2;
                }
                catch { }

                // Lockeo real del teclado a través de MSTSC (1 = combinaciones al equipo remoto, 0 = equipo local)
                try
                {
                    // Writes 1 unless the KeyboardHook option is false; ApplyKeyboardHook can
                    // overwrite it later at runtime.
                    _rdpClient.SecuredSettings2.KeyboardHookMode = (_options.KeyboardHook != false) ? 1 : 0;
                }
                catch { }
            }
            catch { }

            // On connect the client is still in full screen. A one-shot timer leaves full screen
            // after 1000 ms, while the WPF bar is launched right away.
            _rdpClient.OnConnected += (sender, ev) =>
            {
                Console.WriteLine($"[telsaro::rdp] Conexión Multimonitor establecida con {_options.Host}:{_options.Port}");
                // Diferir la restauración 1 segundo (1000ms) para garantizar la recepción y visualización de los frames gráficos
                System.Windows.Forms.Timer restoreTimer = new System.Windows.Forms.Timer();
                restoreTimer.Interval = 1000;
                restoreTimer.Tick += (ts, te) => {
                    // Stopping and disposing on the first tick makes the timer fire only once.
                    restoreTimer.Stop();
                    restoreTimer.Dispose();
                    if (_rdpClient != null && !this.IsDisposed)
                    {
                        try
                        {
                            _rdpClient.FullScreen = false; // Restaurar escritorio para visualizar sesiones en todos los monitores
                        }
                        catch { }
                    }
                };
                restoreTimer.Start();
                // Invoke marshals the launch to the form's thread. The guard in LaunchWpfAppBar
                // keeps a later connect, such as after SoftReconnect, from starting a second bar.
                this.Invoke(new Action(LaunchWpfAppBar));
            };

            _rdpClient.OnDisconnected += (sender, ev) =>
            {
                Console.WriteLine($"[telsaro::rdp] Desconectado Multimonitor (Razón: {ev.discReason})");
                if (!this.IsDisposed && !_isReconnecting)
                {
                    // Disconnects caused by SoftReconnect are skipped through _isReconnecting, so
                    // the delayed Connect can run; any other disconnect ends the process.
                    try { this.Invoke(new Action(CleanupAndExit)); } catch { }
                }
            };

            // Fatal errors are only logged; this handler does not end the process.
            _rdpClient.OnFatalError += (sender, ev) =>
            {
                Console.WriteLine($"[telsaro::rdp] [ERROR] Fatal error Multimonitor: {ev.errorCode}");
            };

            // IPC commands are only accepted when a pipe name was given.
            if (!string.IsNullOrEmpty(_options.PipeName))
            {
                _ipcService.CommandReceived += OnIpcCommand;
                _ipcService.Start(_options.PipeName!);
            }
        }
        catch (Exception ex)
        {
            // Any failure while building the client is shown to the user and then ends the
            // process.
            Console.WriteLine("[telsaro::rdp] [ERROR] Error al inicializar Multimonitor: " + ex.Message);
            MessageBox.Show("Error en modo multimonitor RDP: " + ex.Message, "TelsaRo RDP Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            CleanupAndExit();
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Lanzar conexión RDP Multimonitor tras una latencia mínima (200ms) para garantizar que
        // las dimensiones multimonitor de Windows Form e IMsRdpClient estén totalmente asentadas.
        System.Windows.Forms.Timer connectTimer = new System.Windows.Forms.Timer();
        connectTimer.Interval = 200;
        // One-shot: the timer disposes itself on its first tick and connects only if the client
        // exists and the form has not been disposed.
        connectTimer.Tick += (s, ev) => {
            connectTimer.Stop();
            connectTimer.Dispose();
            if (_rdpClient != null && !this.IsDisposed)
            {
                Console.WriteLine($"[telsaro::rdp] Conectando RDP Multimonitor a {_options.Host}:{_options.Port} (form visible)...");
                _rdpClient.Connect();
            }
        };
        connectTimer.Start();
    }

    private void LaunchWpfAppBar()
    {
        if (_wpfBarThread != null) return;

        // The bar gets its own thread because its window runs a WPF dispatcher loop. Its callbacks
        // use BeginInvoke, so the WPF thread posts each call to the form's thread and does not
        // wait for it.
        _wpfBarThread = new System.Threading.Thread(() =>
        {
            try
            {
                _wpfBarWindow = new TelsaRoRdpAppBarWindow(
                    _options.Name,
                    _options.Host,
                    _options.KeyboardHook,
                    onCloseClicked: () => this.BeginInvoke(new Action(CleanupAndExit)),
                    onReconnectClicked: () => this.BeginInvoke(new Action(SoftReconnect)),
                    onModeChanged: (mode) => this.BeginInvoke(new Action<RdpVisualMode>(HandleModeSwitch), mode),
                    onKeyboardHookChanged: (captured) => this.BeginInvoke(new Action<bool>(ApplyKeyboardHook), captured)
                );
                _wpfBarWindow.Show();
                // Dispatcher.Run pumps WPF messages and blocks this thread until the dispatcher
                // shuts down.
                System.Windows.Threading.Dispatcher.Run();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[WPF Thread Error] " + ex.Message);
            }
        });
        // WPF windows need an STA thread, and as a background thread it does not keep the process
        // alive.
        _wpfBarThread.SetApartmentState(System.Threading.ApartmentState.STA);
        _wpfBarThread.IsBackground = true;
        _wpfBarThread.Start();
    }
    
    /// <summary>
    /// Used the same way whether the toggle came from the bar or from IPC: it sets the client's
    /// hook mode, reports the change over IPC and updates the bar's display.
    /// </summary>
    private void ApplyKeyboardHook(bool captured)
    {
        if (_rdpClient != null && _rdpClient.SecuredSettings2 != null)
        {
            try
            {
                _rdpClient.SecuredSettings2.KeyboardHookMode = captured ? 1 : 0;
            }
            catch { }
        }
        _ipcService.EmitEventToTauri("KEYBOARD_HOOK_CHANGED", new { enabled = captured });
        if (_wpfBarWindow != null)
        {
            _wpfBarWindow.UpdateKeyboardHookState(captured);
        }
    }

    private void HandleModeSwitch(RdpVisualMode targetMode)
    {
        // Choosing Multimonitor again does nothing, and a second request while a switch is pending
        // is ignored. Setting _isSwitchingMode before CleanupAndExit makes it send
        // RELAUNCH_REQUIRED instead of SESSION_CLOSED. The mode is sent lowercased, e.g.
        // RdpVisualMode.Window as 'window'.
        if (targetMode != RdpVisualMode.Multimonitor && !_isSwitchingMode)
        {
            _isSwitchingMode = true;
            _ipcService.EmitEventToTauri("RELAUNCH_REQUIRED", new { mode = targetMode.ToString().ToLower() });
            CleanupAndExit();
        }
    }

    private void SoftReconnect()
    {
        if (_rdpClient == null || this.IsDisposed) return;
        // The flag must be set before Disconnect so that the OnDisconnected handler does not end
        // the process.
        _isReconnecting = true;
        try
        {
            _rdpClient.Disconnect();
        }
        catch { }

        // After 1500 ms the flag is cleared and Connect runs; any disconnect reported after that
        // point ends the process again as usual.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 1500;
        t.Tick += (s, ev) => {
            t.Stop();
            t.Dispose();
            _isReconnecting = false;
            if (!this.IsDisposed && _rdpClient != null)
            {
                try
                {
                    _rdpClient.Connect();
                }
                catch { }
            }
        };
        t.Start();
    }

    private void OnIpcCommand(string json)
    {
        try
        {
            // Expects an object such as {"cmd":"set_mode","mode":"window"}. Malformed JSON, a
            // missing or wrongly typed property, or a failing Invoke is swallowed by the outer
            // catch, and unknown commands fall through the switch.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("cmd", out var cmdElem))
            {
                // Only the command name is lowercased, so 'CLOSE' works, while 'mode' values are
                // compared case-sensitively.
                var cmd = (cmdElem.GetString() ?? "").ToLower();
                switch (cmd)
                {
                    case "close":
                    case "disconnect":
                        if (!this.IsDisposed) this.Invoke(new Action(CleanupAndExit));
                        break;
                    case "reconnect":
                        if (!this.IsDisposed) this.Invoke(new Action(SoftReconnect));
                        break;
                    case "set_keyboard_hook":
                        var enabled = root.GetProperty("enabled").GetBoolean();
                        if (!this.IsDisposed) this.Invoke(new Action<bool>(ApplyKeyboardHook), enabled);
                        break;
                    case "set_mode":
                        var modeStr = root.GetProperty("mode").GetString() ?? "tab";
                        RdpVisualMode targetMode = RdpVisualMode.Tab;
                        // A null or unrecognised mode value, e.g. 'Window' with a capital, maps to
                        // Tab. Both 'multimonitor' and 'multimon' map to Multimonitor, which
                        // HandleModeSwitch then ignores.
                        if (modeStr == "window") targetMode = RdpVisualMode.Window;
                        else if (modeStr == "fullscreen") targetMode = RdpVisualMode.Fullscreen;
                        else if (modeStr == "multimonitor" || modeStr == "multimon") targetMode = RdpVisualMode.Multimonitor;
                        if (!this.IsDisposed) this.Invoke(new Action<RdpVisualMode>(HandleModeSwitch), targetMode);
                        break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Every shutdown path ends here, and the order of steps matters. The event is sent before the
    /// IPC service is disposed, the WPF window is closed synchronously on its own dispatcher, and
    /// the OCX reference is taken before the control is disposed so the COM object can still be
    /// released. Each step has its own catch, so one failure does not skip the rest or the final
    /// exit.
    /// </summary>
    private void CleanupAndExit()
    {
        // Notificar que la sesión se cerró o desconectó, salvo en un cambio de modo (_isSwitchingMode == true), donde se relanza otro proceso.
        if (!_isSwitchingMode)
        {
            _ipcService.EmitEventToTauri("SESSION_CLOSED", new { wnd = _options.ConnectionId });
        }

        try { _heartbeatTimer?.Stop(); } catch { }

        try
        {
            if (_wpfBarWindow != null)
            {
                _wpfBarWindow.Dispatcher.Invoke(() => {
                    _wpfBarWindow.Close();
                });
            }
        }
        catch { }

        try { _ipcService?.Dispose(); } catch { }

        try
        {
            if (_rdpClient != null)
            {
                try
                {
                    // Only disconnects when Connected reports 1.
                    if (_rdpClient.Connected == 1) _rdpClient.Disconnect();
                }
                catch { }

                var ocx = _rdpClient.GetOcx();
                try { _rdpClient.Dispose(); } catch { }
                if (ocx != null)
                {
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(ocx); } catch { }
                }
                _rdpClient = null;
            }
        }
        catch { }

        // Ends every thread, including the WPF bar's, whichever path led here.
        Environment.Exit(0);
    }
}
