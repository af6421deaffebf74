/*
 * Starts the sidecar process: it installs logging handlers for unhandled exceptions, then fills
 * the shared static Options from the command line and picks a UI from the parsed mode.
 * Multimonitor modes run MultimonitorRdpForm on a dedicated STA thread with its own WinForms loop,
 * and every other mode shows a WPF MainWindow. Options must be parsed before the mode check,
 * because both windows receive the same instance.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace TelsaRo.RdpSidecar
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Filled in place by ParseArgs; the private setter lets other code change its properties
        /// but not replace the instance.
        /// </summary>
        public static SidecarOptions Options { get; private set; } = new SidecarOptions();

        /// <summary>
        /// The handlers are attached before any form exists, since WinForms accepts
        /// SetUnhandledExceptionMode only before its first window is created; each handler only
        /// writes a prefixed line to stdout.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Capturar todas las excepciones silenciosas de WinForms (ej. shutdown de background threads)
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (s, ev) =>
            {
                System.Console.WriteLine("[telsaro::rdp] [WARN] WinForms ThreadException: " + ev.Exception.Message);
            };
            System.AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
            {
                System.Console.WriteLine("[telsaro::rdp] [WARN] AppDomain UnhandledException: " + ev.ExceptionObject);
            };
            this.DispatcherUnhandledException += (s, ev) =>
            {
                System.Console.WriteLine("[telsaro::rdp] [WARN] DispatcherUnhandledException: " + ev.Exception.Message);
                // Marking the exception handled keeps the WPF dispatcher running instead of ending
                // the app on a UI-thread exception.
                ev.Handled = true;
            };

            ParseArgs(e.Args);

            // Mode was lowercased during parsing, so "--mode MultiMon" also takes this branch.
            if (Options.Mode == "multimonitor" || Options.Mode == "multimon")
            {
                // El formulario multimonitor se ejecuta en un hilo STA propio con Application.Run() de WinForms.
                // The form runs on its own thread with a WinForms message loop; when that loop
                // ends the whole process exits with code 0, even after an error.
                var staThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Application.Run mantiene el bucle de mensajes hasta que se cierra el form
                        System.Windows.Forms.Application.Run(new MultimonitorRdpForm(Options));
                    }
                    catch (System.Exception stEx)
                    {
                        System.Console.WriteLine("[telsaro::rdp] [ERROR] Thread STA multimonitor: " + stEx.Message);
                    }
                    // Cuando Application.Run termina (el usuario cerró el form), terminar el proceso limpiamente
                    System.Environment.Exit(0);
                });
                // The apartment state has to be set before Start, and WinForms needs an STA thread
                // for its controls and message loop.
                staThread.SetApartmentState(System.Threading.ApartmentState.STA);
                // A foreground thread keeps the process alive while the form is open.
                staThread.IsBackground = false;
                staThread.Start();
                // WPF no termina la aplicación por su cuenta; la salida la controla el hilo STA
                this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            }
            else
            {
                var mainWindow = new MainWindow(Options);
                mainWindow.Show();
            }
        }

        /// <summary>
        /// A flag takes the next argument as its value unless that argument starts with "--", and
        /// the pair is consumed together. Flag names match case-insensitively, and a repeated flag
        /// keeps its last value. A number that fails to parse leaves the earlier value, and a flag
        /// without a value is ignored except --keyboard-hook.
        /// </summary>
        private void ParseArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i].ToLowerInvariant();
                
                if (i + 1 < args.Length && !args[i+1].StartsWith("--"))
                {
                    var val = args[i+1];
                    switch (arg)
                    {
                        case "--connection-id": Options.ConnectionId = val; break;
                        case "--name": Options.Name = val; break;
                        case "--host": Options.Host = val; break;
                        case "--port": if (int.TryParse(val, out var p)) Options.Port = p; break;
                        case "--username": Options.Username = val; break;
                        case "--password": Options.Password = val; break;
                        case "--domain": Options.Domain = val; break;
                        case "--mode": Options.Mode = val.ToLowerInvariant(); break;
                        // Booleans accept only the exact strings "true" and "1", so "True", "yes"
                        // or "0" all store false.
                        case "--keyboard-hook": Options.KeyboardHook = (val == "true" || val == "1"); break;
                        case "--parent-hwnd": if (long.TryParse(val, out var hwnd)) Options.ParentHwnd = new System.IntPtr(hwnd); break;
                        case "--pipe-name": Options.PipeName = val; break;
                        // Advanced settings
                        case "--color-depth": if (int.TryParse(val, out var cd)) Options.ColorDepth = cd; break;
                        case "--smart-sizing": Options.SmartSizing = (val == "true" || val == "1"); break;
                        case "--share-folders": Options.ShareFolders = (val == "true" || val == "1"); break;
                        case "--shared-folder-path": Options.SharedFolderPath = val; break;
                        case "--redirect-printers": Options.RedirectPrinters = (val == "true" || val == "1"); break;
                        case "--redirect-drives": Options.RedirectDrives = (val == "true" || val == "1"); break;
                        case "--redirect-audio": Options.RedirectAudio = (val == "true" || val == "1"); break;
                        // Multimonitor window bounds
                        case "--x": if (int.TryParse(val, out var mx)) Options.X = mx; break;
                        case "--y": if (int.TryParse(val, out var my)) Options.Y = my; break;
                        case "--w": if (int.TryParse(val, out var mw)) Options.W = mw; break;
                        case "--h": if (int.TryParse(val, out var mh)) Options.H = mh; break;
                    }
                    // The value is skipped even for an unknown flag, so "--foo bar --host h" still
                    // reads h as the host.
                    i++;
                }
                else if (arg == "--keyboard-hook")
                {
                    // Covers a bare flag, as in "--keyboard-hook --host h" or the flag given last.
                    Options.KeyboardHook = true;
                }
            }
        }
    }
}
