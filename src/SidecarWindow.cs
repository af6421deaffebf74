using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TelsaRo.RdpSidecar;

/// <summary>
/// Ventana de una sola sesión (Tab, Window o Fullscreen) que App abre en todo modo salvo
/// multimonitor: la barra arriba y el control RDP debajo. Cerrarla termina la aplicación.
/// </summary>
public class MainWindow : Window
{
    private readonly SidecarOptions _options;
    private readonly IpcService _ipcService;
    private readonly TelsaRoRdpAppBar _appBar = new TelsaRoRdpAppBar();
    private readonly AxMSTSCLib.AxMsRdpClient9NotSafeForScripting _rdpClient = new AxMSTSCLib.AxMsRdpClient9NotSafeForScripting();

    // Cambio a multimonitor: se relanza otro proceso, sin SESSION_CLOSED
    private bool _isSwitchingMode = false;
    // La desconexión de SoftReconnect no cierra la ventana
    private bool _isReconnecting = false;

    public MainWindow(SidecarOptions options)
    {
        _options = options;
        _ipcService = new IpcService(_options.ConnectionId);

        this.Title = "Conexión: " + _options.Name;
        this.WindowStyle = WindowStyle.None;

        var panel = new DockPanel();
        DockPanel.SetDock(_appBar, Dock.Top);
        panel.Children.Add(_appBar);
        panel.Children.Add(new System.Windows.Forms.Integration.WindowsFormsHost { Child = _rdpClient });
        this.Content = panel;

        _appBar.SetTitle(_options.Name, _options.Host);
        _appBar.SetKeyboardHookState(_options.KeyboardHook != false);
        _appBar.OnModeChanged += ApplyVisualMode;
        _appBar.OnKeyboardHookChanged += ApplyKeyboardHook;
        _appBar.OnReconnectClicked += SoftReconnect;
        _appBar.OnMinimizeClicked += () => this.WindowState = WindowState.Minimized;
        _appBar.OnCloseClicked += Close;

        if (_options.W > 0 && _options.H > 0)
        {
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = _options.X;
            this.Top = _options.Y;
            this.Width = _options.W;
            this.Height = _options.H;
        }
        ApplyVisualMode(ParseMode(_options.Mode));

        _rdpClient.OnConnected += (sender, ev) =>
        {
            Console.WriteLine($"[telsaro::rdp] Conexión establecida con {_options.Host}:{_options.Port}");
        };
        _rdpClient.OnDisconnected += (sender, ev) =>
        {
            Console.WriteLine($"[telsaro::rdp] Desconectado (Razón: {ev.discReason})");
            // Once the window is closed (IsVisible false), its own disconnect closes nothing.
            if (!_isReconnecting && IsVisible) Dispatcher.BeginInvoke(new Action(Close));
        };
        _rdpClient.OnFatalError += (sender, ev) =>
        {
            Console.WriteLine($"[telsaro::rdp] [ERROR] Fatal error: {ev.errorCode}");
        };

        // El control alojado ya existe cuando la ventana ha cargado
        this.Loaded += (s, e) =>
        {
            RdpSessionConfigurator.ConfigureSession(_rdpClient, _options);
            Console.WriteLine($"[telsaro::rdp] Conectando RDP a {_options.Host}:{_options.Port}...");
            _rdpClient.Connect();
        };

        this.Closed += (s, e) =>
        {
            if (!_isSwitchingMode)
            {
                _ipcService.EmitEventToTauri("SESSION_CLOSED", new { wnd = _options.ConnectionId });
            }
            try { _ipcService.Dispose(); } catch { }
            try { if (_rdpClient.Connected == 1) _rdpClient.Disconnect(); } catch { }
        };

        if (!string.IsNullOrEmpty(_options.PipeName))
        {
            _ipcService.CommandReceived += OnIpcCommand;
            _ipcService.Start(_options.PipeName!);
        }
    }

    /// <summary>
    /// "window", "fullscreen", "multimonitor" or "multimon"; anything else is Tab.
    /// </summary>
    private static RdpVisualMode ParseMode(string? mode)
    {
        if (mode == "window") return RdpVisualMode.Window;
        if (mode == "fullscreen") return RdpVisualMode.Fullscreen;
        if (mode == "multimonitor" || mode == "multimon") return RdpVisualMode.Multimonitor;
        return RdpVisualMode.Tab;
    }

    /// <summary>
    /// Tab, Window and Fullscreen are applied in place; Multimonitor needs the other form, so the
    /// app is asked to relaunch this session and the window closes.
    /// </summary>
    private void ApplyVisualMode(RdpVisualMode mode)
    {
        if (mode == RdpVisualMode.Multimonitor)
        {
            if (_isSwitchingMode) return;
            _isSwitchingMode = true;
            _ipcService.EmitEventToTauri("RELAUNCH_REQUIRED", new { mode = mode.ToString().ToLower() });
            Close();
            return;
        }
        _appBar.ApplyVisualMode(mode);
        // Pestaña: ventana hija de la app principal, fuera de la barra de tareas
        new WindowInteropHelper(this).Owner = mode == RdpVisualMode.Tab ? _options.ParentHwnd : IntPtr.Zero;
        this.ShowInTaskbar = mode != RdpVisualMode.Tab;
        this.Topmost = mode == RdpVisualMode.Fullscreen;
        this.WindowState = mode == RdpVisualMode.Fullscreen ? WindowState.Maximized : WindowState.Normal;
    }

    private void ApplyKeyboardHook(bool captured)
    {
        try
        {
            _rdpClient.SecuredSettings2.KeyboardHookMode = captured ? 1 : 0;
        }
        catch { }
        _ipcService.EmitEventToTauri("KEYBOARD_HOOK_CHANGED", new { enabled = captured });
        _appBar.SetKeyboardHookState(captured);
    }

    private void SoftReconnect()
    {
        _isReconnecting = true;
        try { _rdpClient.Disconnect(); } catch { }

        // The same 1.5 s gap as MultimonitorRdpForm.SoftReconnect.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        t.Tick += (s, ev) =>
        {
            t.Stop();
            _isReconnecting = false;
            try { _rdpClient.Connect(); } catch { }
        };
        t.Start();
    }

    /// <summary>
    /// Commands arrive on the IPC service's thread and run on the window's Dispatcher. Unknown or
    /// malformed commands are ignored.
    /// </summary>
    private void OnIpcCommand(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            switch ((root.GetProperty("cmd").GetString() ?? "").ToLower())
            {
                case "close":
                case "disconnect":
                    Dispatcher.Invoke(Close);
                    break;
                case "reconnect":
                    Dispatcher.Invoke(SoftReconnect);
                    break;
                case "set_keyboard_hook":
                    var enabled = root.GetProperty("enabled").GetBoolean();
                    Dispatcher.Invoke(() => ApplyKeyboardHook(enabled));
                    break;
                case "set_mode":
                    var mode = ParseMode(root.GetProperty("mode").GetString());
                    Dispatcher.Invoke(() => ApplyVisualMode(mode));
                    break;
            }
        }
        catch { }
    }
}

public static class RdpSessionConfigurator
{
    public static void ConfigureSession(AxMSTSCLib.AxMsRdpClient9NotSafeForScripting rdpClient, SidecarOptions options, bool isMultimonitor = false)
    {
        // Nothing is applied if either argument is null, and the caller gets no signal.
        if (rdpClient == null || options == null) return;
        
        rdpClient.Server = options.Host;
        rdpClient.UserName = options.Username;
        
        // An empty domain leaves the control's current domain unchanged.
        if (!string.IsNullOrEmpty(options.Domain)) {
            rdpClient.Domain = options.Domain;
        }

        // Configurar profundidad de color
        rdpClient.ColorDepth = options.ColorDepth;

        // One cast serves every later adv setting, so it throws InvalidCastException if the
        // control lacks version 6 settings; only the version 7 cast is guarded.
        var adv = (MSTSCLib.IMsRdpClientAdvancedSettings6)rdpClient.AdvancedSettings2;

        // Configurar puerto RDP
        adv.RDPPort = options.Port;
        
        // Configurar autenticación
        adv.AuthenticationLevel = 2; // 2=avisar si falla la autenticación del servidor
        
        if (!string.IsNullOrEmpty(options.Password))
        {
            // An empty password leaves any earlier value in place rather than clearing it.
            adv.ClearTextPassword = options.Password;
        }
        
        // CredSSP habilitado
        adv.EnableCredSspSupport = true;
        
        // Configurar smart sizing + flags de rendimiento AUTOMÁTICOS para la profundidad de color
        // CRITICO: SmartSizing es INCOMPATIBLE con FullScreen en multi-monitor.
        // En mosaico multimonitor usamos UseMultimon + FullScreen=true, que cubre el
        // virtual screen completo de todos los monitores. SmartSizing desajustaba el
        // tamaño del control y forzaba el renderizado dentro de una ventana embebida
        // en lugar de expandirse a pantalla completa.
        adv.SmartSizing = !isMultimonitor && options.SmartSizing;
        
        int perfFlags = 0;
        // LAN is only a starting value; every switch branch assigns its own type.
        uint netConnType = RdpNetworkConnectionType.LAN;
        
        switch (options.ColorDepth)
        {
            case 32: // Alta calidad: font smoothing y composición de escritorio
                perfFlags = RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING | RdpPerformanceFlags.TS_PERF_ENABLE_DESKTOP_COMPOSITION;
                netConnType = RdpNetworkConnectionType.LAN;
                break;
            case 24: // Media: solo font smoothing
                perfFlags = RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING;
                netConnType = RdpNetworkConnectionType.BroadbandHigh;
                break;
            case 16: // Baja calidad: maximizar velocidad
                // Example: 0x80|1|4|2 gives 0x87, logged as PerfFlags=0x00000087.
                perfFlags = RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING | RdpPerformanceFlags.TS_PERF_DISABLE_WALLPAPER
                         | RdpPerformanceFlags.TS_PERF_DISABLE_MENUANIMATIONS | RdpPerformanceFlags.TS_PERF_DISABLE_FULLWINDOWDRAG;
                netConnType = RdpNetworkConnectionType.BroadbandLow;
                break;
            // Any depth other than 32, 24 or 16, including invalid values, falls here and gets the
            // most reduced visual settings.
            default: // 15 → mínima profundidad
                perfFlags = RdpPerformanceFlags.TS_PERF_DISABLE_WALLPAPER
                         | RdpPerformanceFlags.TS_PERF_DISABLE_MENUANIMATIONS | RdpPerformanceFlags.TS_PERF_DISABLE_FULLWINDOWDRAG
                         | RdpPerformanceFlags.TS_PERF_DISABLE_THEMES | RdpPerformanceFlags.TS_PERF_DISABLE_CURSOR_SHADOW
                         | RdpPerformanceFlags.TS_PERF_DISABLE_CURSORSETTINGS;
                netConnType = RdpNetworkConnectionType.BroadbandLow;
                break;
        }
        
        // Override: usuario explícitamente puede desactivar font smoothing si lo desea
        if (options.FontSmoothing.HasValue)
        {
            // The explicit choice wins over the depth preset in both directions, e.g. depth 15
            // gives 0x6F and FontSmoothing=true turns it into 0xEF.
            if (options.FontSmoothing.Value) perfFlags |= RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING;
            else perfFlags &= ~RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING;
        }
        
        // Siempre habilitar caching de bitmaps para persistencia entre sesiones
        adv.PerformanceFlags = perfFlags;
        adv.BitmapPeristence = 1;  // Persistencia de cache de mapas de bits entre reconexiones
        adv.Compress = 1;

        // Network connection type requiere IMsRdpClientAdvancedSettings7
        try 
        {
            // Only this cast is wrapped, so on older controls the connection type stays at its
            // default and nothing else fails.
            var adv7 = (MSTSCLib.IMsRdpClientAdvancedSettings7)rdpClient.AdvancedSettings2;
            adv7.NetworkConnectionType = netConnType;
        } 
        catch { /* fallback silencioso si la interfaz no está disponible */ }

        // Configurar audio: mode 0=local playback, 1=on server, 2=disabled
        adv.AudioRedirectionMode = options.RedirectAudio ? 0u : 2u;

        // Configurar redirección de dispositivos
        adv.RedirectPrinters = options.RedirectPrinters;
        adv.RedirectDrives = options.RedirectDrives;
        
        // Si hay carpeta compartida, habilitarla
        if (options.ShareFolders && !string.IsNullOrEmpty(options.SharedFolderPath))
        {
            // Shared folders reach the remote side as drive redirection, so this overrides a false
            // RedirectDrives.
            adv.RedirectDrives = true;
        }
        
        // Habilitar redirección de portapapeles por defecto
        try {
            adv.RedirectClipboard = true;
        } catch {
            // Se ignora si el control no lo admite
        }
        
        // The control must be created (handle/OCX available) before this cast succeeds; otherwise
        // GetOcx yields null and the property sets below throw.
        var nonScriptable = (MSTSCLib.IMsRdpClientNonScriptable5)rdpClient.GetOcx();
        
        // Deshabilitar barra de conexión (Título arriba)
        nonScriptable.DisableConnectionBar = true;
        // With prompting off, a missing or wrong password shows no client credential dialog.
        nonScriptable.PromptForCredentials = false;
        
        // Multimonitor: habilitar mosaico antes de conectar. UseMultimon obliga al cliente
        // RDP a enumerar TODOS los monitores de la pantalla en los que la ventana está
        // FullScreen y a sumarlos en un único escritorio remoto. SmartSizing no debe
        // aplicarse en este modo porque el tamaño de la ventana embebida es lo que
        // determina el virtual screen que pedimos.
        if (isMultimonitor) {
            nonScriptable.UseMultimon = true;
            // FullScreen together with UseMultimon makes the session span the whole virtual screen
            // instead of the embedded window size.
            rdpClient.FullScreen = true;
            // Re-applied here so multimonitor mode disables smart sizing even if later code or
            // options changed it after the earlier assignment.
            adv.SmartSizing = false;
        }

        // Teclado y audio en SecuredSettings
        if (rdpClient.SecuredSettings2 != null)
        {
            // A null KeyboardHook means capture is on; 1 sends Windows key combinations to the
            // remote session.
            rdpClient.SecuredSettings2.KeyboardHookMode = (options.KeyboardHook ?? true) ? 1 : 0;
            try {
                // Mirrors the adv audio mode (0 local, 2 off) so both settings agree when this
                // interface accepts it.
                rdpClient.SecuredSettings2.AudioRedirectionMode = options.RedirectAudio ? 0 : 2;
            } catch { /* Si la interfaz no lo expone, se ignora — AudioRedirectionMode en adv cubre el caso */ }
        }

        Console.WriteLine($"[telsaro::rdp] Sesión configurada: ColorDepth={options.ColorDepth}bpp, NetType={netConnType}, PerfFlags=0x{perfFlags:X8}, FontSmoothing={(perfFlags & RdpPerformanceFlags.TS_PERF_ENABLE_FONT_SMOOTHING) != 0}");
    }
}

/// <summary>
/// Values passed to NetworkConnectionType; only BroadbandLow, BroadbandHigh and LAN are used above.
/// </summary>
public static class RdpNetworkConnectionType
{
    public const uint Modem = 1;
    public const uint BroadbandLow = 2;
    public const uint Satellite = 3;
    public const uint BroadbandHigh = 4;
    public const uint WAN = 5;
    public const uint LAN = 6;
    public const uint AutoDetect = 7;
}

/// <summary>
/// Bit flags combined with OR; DISABLE bits turn features off and ENABLE bits turn them on.
/// </summary>
public static class RdpPerformanceFlags
{
    public const int TS_PERF_DISABLE_NOTHING = 0;
    public const int TS_PERF_DISABLE_WALLPAPER = 1;
    public const int TS_PERF_DISABLE_FULLWINDOWDRAG = 2;
    public const int TS_PERF_DISABLE_MENUANIMATIONS = 4;
    public const int TS_PERF_DISABLE_THEMES = 8;
    public const int TS_PERF_DISABLE_CURSOR_SHADOW = 0x20;
    public const int TS_PERF_DISABLE_CURSORSETTINGS = 0x40;
    public const int TS_PERF_ENABLE_FONT_SMOOTHING = 0x80;
    public const int TS_PERF_ENABLE_DESKTOP_COMPOSITION = 0x100;
}
