/*
 * Lays out the session's floating bar for the current visual mode and turns button clicks into
 * events. It never switches mode, reconnects or closes by itself; that is left to whoever
 * subscribes. ApplyVisualMode records the mode, which later decides whether dragging the bar moves
 * the main window, and it resets button visibility before hiding the button for the active mode.
 * The keyboard toggle keeps its own flag, repaints and then raises OnKeyboardHookChanged, while
 * SetKeyboardHookState repaints without raising the event. IsAppBarHovered exposes whether the
 * pointer is over the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelsaRo.RdpSidecar;

/// <summary>
/// Barra lateral superior flotante y desacoplada configurable (Pestaña, Ventana Flotante o Multimonitor.)
/// </summary>
public partial class TelsaRoRdpAppBar : UserControl
{
    /// <summary>
    /// Local copy of the hook state; the toggle button flips it, and SetKeyboardHookState
    /// overwrites it.
    /// </summary>
    private bool _keyboardHook;
    /// <summary>
    /// Set only by ApplyVisualMode; until the first call it holds the enum's default value.
    /// </summary>
    private RdpVisualMode _currentMode;

    public event Action<RdpVisualMode>? OnModeChanged;
    public event Action<bool>? OnKeyboardHookChanged;
    public event Action? OnReconnectClicked;
    public event Action? OnMinimizeClicked;
    public event Action? OnCloseClicked;
    
    public bool IsAppBarHovered { get; private set; } = false;

    public TelsaRoRdpAppBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Empty, whitespace-only or 'unknown' names become 'Sesión RDP'. For example, ('Ventas',
    /// 'srv01') gives 'Ventas - srv01', and ('unknown', 'srv01') gives 'Sesión RDP - srv01'.
    /// ('srv01', 'srv01'), or any name with an empty host, gives just the name.
    /// </summary>
    public void SetTitle(string name, string host)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "unknown")
        {
            name = "Sesión RDP";
        }
        if (string.IsNullOrWhiteSpace(host)) host = "";

        if (!string.IsNullOrWhiteSpace(host) && host != name && name != "Sesión RDP")
        {
            TxtTitle.Text = $"{name} - {host}";
        }
        else if (!string.IsNullOrWhiteSpace(host) && name == "Sesión RDP")
        {
            TxtTitle.Text = $"Sesión RDP - {host}";
        }
        else
        {
            TxtTitle.Text = name;
        }
    }

    /// <summary>
    /// Drags only in Window mode. The second press of a double click returns early, and DragMove is
    /// only called while the left button is still pressed, as it requires. Any exception is
    /// swallowed.
    /// </summary>
    private void TitleArea_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) return; // Doble clic ignorado en la barra lateral
        if (_currentMode == RdpVisualMode.Window)
        {
            // Modo Flotante: Arrastrar la ventana
            try
            {
                // The window that moves is the application's main window, whichever window hosts
                // this control.
                var main = Application.Current.MainWindow;
                if (main != null && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    main.DragMove();
            }
            catch { }
        }
    }

    /// <summary>
    /// Same behaviour as TitleArea_MouseLeftButtonDown, for presses on the bar's border.
    /// </summary>
    private void BarBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) return; // Doble clic ignorado en la barra lateral
        if (_currentMode == RdpVisualMode.Window)
        {
            // Modo Flotante: Arrastrar la ventana
            try
            {
                var main = Application.Current.MainWindow;
                if (main != null && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    main.DragMove();
            }
            catch { }
        }
    }

    /// <summary>
    /// Only repaints and stores the state; unlike the toggle button, it raises no
    /// OnKeyboardHookChanged.
    /// </summary>
    public void SetKeyboardHookState(bool captured)
    {
        _keyboardHook = captured;
        if (captured)
        {
            BtnKeyboardHook.Background = new SolidColorBrush(Color.FromArgb(0x18, 0x22, 0xC5, 0x5E));
            // Both brushes are looked up by key in the application resources on every call.
            PathKeyboard.Stroke = (SolidColorBrush)Application.Current.Resources["AccentBrush"];
        }
        else
        {
            BtnKeyboardHook.Background = Brushes.Transparent;
            PathKeyboard.Stroke = (SolidColorBrush)Application.Current.Resources["TextSecondaryBrush"];
        }
    }

    /// <summary>
    /// Every call starts from the same baseline (all four mode buttons and Close shown, Minimize
    /// hidden), then hides the button of the active mode. Tab also hides Close. Window shows
    /// Minimize and uses a full-width square bar with a bottom border and a move cursor. Tab,
    /// Fullscreen and Multimonitor share the 35-pixel rounded bar aligned left, and a Width of NaN
    /// lets it size to its content.
    /// </summary>
    public void ApplyVisualMode(RdpVisualMode mode)
    {
        _currentMode = mode;
        BtnModeTab.Visibility = Visibility.Visible;
        BtnModeWindow.Visibility = Visibility.Visible;
        BtnModeFullscreen.Visibility = Visibility.Visible;
        BtnModeMultimon.Visibility = Visibility.Visible;

        BtnMinimize.Visibility = Visibility.Collapsed;
        BtnClose.Visibility = Visibility.Visible;

        if (mode == RdpVisualMode.Tab)
        {
            // Acople Izquierdo de Pestaña (Y=50px, vertical center)
            this.Height = 50;
            BarBorder.CornerRadius = new CornerRadius(17.5);
            BarBorder.HorizontalAlignment = HorizontalAlignment.Left;
            BarBorder.VerticalAlignment = VerticalAlignment.Center;
            BarBorder.BorderThickness = new Thickness(1);
            BarBorder.Width = double.NaN;
            BarBorder.Height = 35;
            BarBorder.Padding = new Thickness(16, 0, 16, 0);
            BarBorder.Cursor = Cursors.Arrow;

            BtnModeTab.Visibility = Visibility.Collapsed;
            BtnClose.Visibility = Visibility.Collapsed;
        }
        else if (mode == RdpVisualMode.Window)
        {
            // Acople Superior Ventana Flotante Desacoplada (Y=35px, vertical stretch)
            this.Height = 35;
            BarBorder.CornerRadius = new CornerRadius(0);
            BarBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            BarBorder.VerticalAlignment = VerticalAlignment.Stretch;
            BarBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            BarBorder.Width = double.NaN;
            BarBorder.Height = double.NaN;
            BarBorder.Padding = new Thickness(12, 0, 12, 0);
            BarBorder.Cursor = Cursors.SizeAll;

            BtnModeWindow.Visibility = Visibility.Collapsed;
            BtnMinimize.Visibility = Visibility.Visible;
        }
        else if (mode == RdpVisualMode.Fullscreen)
        {
            // Generación de barra a la izquierda (Y=50px, vertical center)
            this.Height = 50;
            BarBorder.CornerRadius = new CornerRadius(17.5);
            BarBorder.HorizontalAlignment = HorizontalAlignment.Left;
            BarBorder.VerticalAlignment = VerticalAlignment.Center;
            BarBorder.BorderThickness = new Thickness(1);
            BarBorder.Width = double.NaN;
            BarBorder.Height = 35; // Altura reducida de la barra interna para compactar
            BarBorder.Padding = new Thickness(16, 0, 16, 0);
            BarBorder.Cursor = Cursors.Arrow;

            BtnModeFullscreen.Visibility = Visibility.Collapsed;
        }
        else if (mode == RdpVisualMode.Multimonitor)
        {
            // Generación de barra a la izquierda (Y=50px, vertical center)
            this.Height = 50;
            BarBorder.CornerRadius = new CornerRadius(17.5);
            BarBorder.HorizontalAlignment = HorizontalAlignment.Left;
            BarBorder.VerticalAlignment = VerticalAlignment.Center;
            BarBorder.BorderThickness = new Thickness(1);
            BarBorder.Width = double.NaN;
            BarBorder.Height = 35;
            BarBorder.Padding = new Thickness(16, 0, 16, 0);
            BarBorder.Cursor = Cursors.Arrow;

            BtnModeMultimon.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnModeTab_Click(object sender, RoutedEventArgs e)
    {
        OnModeChanged?.Invoke(RdpVisualMode.Tab);
    }

    private void BtnModeWindow_Click(object sender, RoutedEventArgs e)
    {
        OnModeChanged?.Invoke(RdpVisualMode.Window);
    }

    private void BtnModeFullscreen_Click(object sender, RoutedEventArgs e)
    {
        OnModeChanged?.Invoke(RdpVisualMode.Fullscreen);
    }

    private void BtnModeMultimon_Click(object sender, RoutedEventArgs e)
    {
        OnModeChanged?.Invoke(RdpVisualMode.Multimonitor);
    }

    private void BtnKeyboardHook_Click(object sender, RoutedEventArgs e)
    {
        // The flag is flipped before the event fires, so handlers receive the new value: a false
        // state becomes true, and true is passed on.
        _keyboardHook = !_keyboardHook;
        SetKeyboardHookState(_keyboardHook);
        OnKeyboardHookChanged?.Invoke(_keyboardHook);
    }

    private void BtnReconnect_Click(object sender, RoutedEventArgs e)
    {
        OnReconnectClicked?.Invoke();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        OnMinimizeClicked?.Invoke();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        OnCloseClicked?.Invoke();
    }

    /// <summary>
    /// Before the first layout pass ActualWidth is 0, so 460 DIPs are returned instead.
    /// </summary>
    public double GetBarWidth()
    {
        // Retorna el ancho real de la barra en DIPs de WPF
        return BarBorder.ActualWidth > 0 ? BarBorder.ActualWidth : 460;
    }
    
    // Rastreo de puntero (Mouse Hover Tracking)
    private void UserControl_MouseEnter(object sender, MouseEventArgs e)
    {
        // Entering either the control or its border sets the flag.
        IsAppBarHovered = true;
    }

    private void UserControl_MouseLeave(object sender, MouseEventArgs e)
    {
        IsAppBarHovered = false;
    }
    
    private void BarBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        IsAppBarHovered = true;
    }

    /// <summary>
    /// Only UserControl_MouseLeave clears the flag, so leaving the border while still over the
    /// control keeps it set.
    /// </summary>
    private void BarBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        // Se mantiene verdadero intencionalmente.
    }
}
