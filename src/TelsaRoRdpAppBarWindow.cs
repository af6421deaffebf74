using System;
using System.Windows;
using System.Windows.Media;

namespace TelsaRo.RdpSidecar;

/// <summary>
/// Ventana de la barra en modo multimonitor: sin bordes, transparente, siempre encima y fuera de
/// la barra de tareas, arriba y al centro de la pantalla principal. Vive en un hilo STA propio.
/// </summary>
public class TelsaRoRdpAppBarWindow : Window
{
    private readonly TelsaRoRdpAppBar _appBar = new TelsaRoRdpAppBar();

    public TelsaRoRdpAppBarWindow(string name, string host, bool? keyboardHook,
        Action onCloseClicked, Action onReconnectClicked,
        Action<RdpVisualMode> onModeChanged, Action<bool> onKeyboardHookChanged)
    {
        this.WindowStyle = WindowStyle.None;
        this.AllowsTransparency = true;
        this.Background = Brushes.Transparent;
        this.Topmost = true;
        this.ShowInTaskbar = false;
        this.SizeToContent = SizeToContent.WidthAndHeight;
        this.WindowStartupLocation = WindowStartupLocation.Manual;
        this.Content = _appBar;

        _appBar.SetTitle(name, host);
        _appBar.ApplyVisualMode(RdpVisualMode.Multimonitor);
        _appBar.SetKeyboardHookState(keyboardHook != false);
        _appBar.OnCloseClicked += onCloseClicked;
        _appBar.OnReconnectClicked += onReconnectClicked;
        _appBar.OnModeChanged += onModeChanged;
        _appBar.OnKeyboardHookChanged += onKeyboardHookChanged;

        // The bar's real width is only known once it has been laid out.
        PlaceAtTop();
        this.Loaded += (s, e) => PlaceAtTop();
    }

    private void PlaceAtTop()
    {
        this.Left = (SystemParameters.PrimaryScreenWidth - _appBar.GetBarWidth()) / 2;
        this.Top = 0;
    }

    /// <summary>
    /// Called from the form's thread: the bar is updated on this window's own Dispatcher.
    /// </summary>
    public void UpdateKeyboardHookState(bool captured)
    {
        Dispatcher.BeginInvoke(new Action(() => _appBar.SetKeyboardHookState(captured)));
    }
}
