using System;

namespace TelsaRo.RdpSidecar;

/// <summary>
/// Opciones de la sesión, tal como App.ParseArgs las lee de la línea de comandos.
/// </summary>
public class SidecarOptions
{
    public string ConnectionId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 3389;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Mode { get; set; } = "";
    /// <summary>Null when not given, which counts as captured.</summary>
    public bool? KeyboardHook { get; set; }
    public IntPtr ParentHwnd { get; set; }
    public string? PipeName { get; set; }
    public int ColorDepth { get; set; } = 32;
    /// <summary>Null keeps the colour-depth preset; no flag sets it.</summary>
    public bool? FontSmoothing { get; set; }
    public bool SmartSizing { get; set; }
    public bool ShareFolders { get; set; }
    public string SharedFolderPath { get; set; } = "";
    public bool RedirectPrinters { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectAudio { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}

/// <summary>
/// Sent as mode.ToString().ToLower(), so the names must stay "tab", "window", "fullscreen" and
/// "multimonitor" once lowercased.
/// </summary>
public enum RdpVisualMode { Tab, Window, Fullscreen, Multimonitor }
