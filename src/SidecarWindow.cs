using System.Windows;
using System.Windows.Interop;

namespace TelsaRo.RdpSidecar;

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
