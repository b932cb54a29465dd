/*
 * Starts the WPF application: a few command-line verbs run a headless tool (popup render,
 * self-test, network probe or cleanup) and exit without taking the single-instance lock, otherwise
 * a per-session named mutex lets only one instance continue. The winner loads the config, wires
 * port and peer managers to a popup window and tray host, and brings ports then peers up on a
 * background task so the UI never waits for them. Every exit path, whether quit, session end, an
 * unhandled exception or process exit, funnels through SafeShutdownPorts so peers and ports get
 * closed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MIDICoda.Core;
using MIDICoda.Ui;

namespace MIDICoda;

/// <summary>MIDICoda. Starts minimized to the tray, runs single-instance.</summary>
public partial class App : Application
{
    /// <summary>
    /// Held for the process lifetime; released in OnExit only when this instance acquired it.
    /// </summary>
    private System.Threading.Mutex? _single;
    private bool _ownsMutex;
    private PortManager? _ports;
    private PeerManager? _peers;
    private TrayHost? _tray;
    /// <summary>
    /// Set by the first Quit so a second request from the tray or popup does nothing.
    /// </summary>
    private bool _quitting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hidden test verbs to develop and regression-test popups and the dashboard headlessly.
        int rp = Array.IndexOf(e.Args, "--render-popup");
        // Each verb needs a following argument; a verb given last on the command line is ignored
        // and normal startup proceeds.
        if (rp >= 0 && rp + 1 < e.Args.Length) { RenderPopup(e.Args[rp + 1]); return; }

        int st = Array.IndexOf(e.Args, "--selftest");
        if (st >= 0 && st + 1 < e.Args.Length)
        {
            // The self-test's return value becomes the process exit code; network checks run only
            // when --selftest-net is also present.
            int code = SelfTest.Run(e.Args[st + 1], Array.IndexOf(e.Args, "--selftest-net") >= 0);
            Shutdown(code);
            return;
        }

        // Spikes: isolate the network transport stack.
        int np = Array.IndexOf(e.Args, "--netprobe");
        if (np >= 0 && np + 1 < e.Args.Length) { int c = NetProbe.Run(e.Args[np + 1], 6); Shutdown(c); return; }
        int ncu = Array.IndexOf(e.Args, "--netcleanup");
        if (ncu >= 0 && ncu + 1 < e.Args.Length) { int c = NetCleanup.Run(e.Args[ncu + 1]); Shutdown(c); return; }

        // The Local\ prefix scopes the name to the current login session, so another user's
        // session can run its own instance.
        _single = new System.Threading.Mutex(false, @"Local\MIDICoda.SingleInstance");
        // Zero timeout means a non-blocking try; an abandoned mutex, left by an instance that died
        // holding it, still grants ownership.
        try { _ownsMutex = _single.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { _ownsMutex = true; }
        if (!_ownsMutex)
        {
            Log.Write("another instance is already running; exiting");
            Shutdown();
            return;
        }

        Log.Write("start " + typeof(App).Assembly.GetName().Version);
        try
        {
            var cfg = Config.Load();
            _ports = new PortManager(cfg, new WmsPortProvider(), Config.DefaultPath, null);
            _peers = new PeerManager(cfg, new WmsNetworkTransport(), Config.DefaultPath, null);
            // Any change reported by the port manager makes the peer manager resynchronise.
            _ports.Changed += _peers.Sync;
            var popup = new PopupWindow(_ports, _peers) { QuitRequested = Quit };
            _tray = new TrayHost(_ports, _peers, popup, Quit);

            // These handlers only log and close ports and peers; they do not mark the exception
            // handled.
            DispatcherUnhandledException += (_, ex) => { Log.Error("unhandled UI exception", ex.Exception); SafeShutdownPorts(); };
            AppDomain.CurrentDomain.UnhandledException += (_, ex) => { Log.Write("fatal: " + ex.ExceptionObject); SafeShutdownPorts(); };
            SessionEnding += (_, __) => { Log.Write("session ending"); SafeShutdownPorts(); }; // restart / shutdown: don't leave ghost ports

            // Bringing the ports up must never gate the window. The UI shows immediately; ports appear
            // as bringup completes, and anything that fails surfaces in Problem + the log.
            var ports = _ports;
            var peers = _peers;
            // The managers are copied to locals first so the background work never reads the
            // fields, which Quit and OnExit touch on the UI thread.
            _ = Task.Run(() =>
            {
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Ports start before peers, so the first peer sync already sees the live
                    // ports; both timings are logged separately.
                    ports.Start();
                    long portsMs = sw.ElapsedMilliseconds;
                    sw.Restart();
                    peers.Start();
                    Log.Write($"ready: master {(cfg.MasterOn ? "on" : "off")}, {ports.LiveCount} port(s) live in {portsMs} ms; " +
                              $"network up in {sw.ElapsedMilliseconds} ms" +
                              (ports.Problem == null ? "" : "; port problem: " + ports.Problem) +
                              (peers.Problem == null ? "" : "; network problem: " + peers.Problem));
                }
                catch (Exception ex) { Log.Error("background start failed", ex); }
            });
        }
        catch (Exception ex)
        {
            // A failure anywhere in construction or wiring still closes whatever managers were
            // created, then exits with code 1.
            Log.Error("startup failed", ex);
            SafeShutdownPorts();
            Shutdown(1);
        }
    }

    private void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        Log.Write("quit");
        SafeShutdownPorts();
        _tray?.Dispose();
        Shutdown();
    }

    /// <summary>Close the network peers, then every port; a failure in one never stops the other.</summary>
    private void SafeShutdownPorts()
    {
        // Each manager has its own try, so an exception from the peers still lets the ports close.
        try { _peers?.Shutdown(); }
        catch (Exception ex) { Log.Error("shutdown peers", ex); }
        try { _ports?.Shutdown(); }
        catch (Exception ex) { Log.Error("shutdown ports", ex); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SafeShutdownPorts();
        _tray?.Dispose();
        // ReleaseMutex only succeeds on the owning thread, which is the UI thread that acquired it
        // in OnStartup; any error is swallowed so exit continues.
        if (_ownsMutex) try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Render the popup to a PNG with named fake ports and two enabled fake peers.</summary>
    private void RenderPopup(string path)
    {
        var cfg = new Core.Config { MasterOn = true, Ports = { "BEYOND In", "ShowTimeCoda MTC", "Lighting Out" } };
        cfg.Ports.Remove("MIDICoda 1");
        // Fake providers and temp-folder files keep the render away from real ports and the user's
        // config.
        var ports = new PortManager(cfg, new FakePortProvider(), Path.Combine(Path.GetTempPath(), "midicoda-render.json"),
                                    Path.Combine(Path.GetTempPath(), "midicoda-render-live.json"));
        var peers = new PeerManager(cfg, new FakeNetworkTransport(), Path.Combine(Path.GetTempPath(), "midicoda-render.json"),
                                    Path.Combine(Path.GetTempPath(), "midicoda-render-peers.json"));
        var win = new PopupWindow(ports, peers) { Pinned = true };
        ports.Start();
        peers.Start();
        peers.SetEnabled("a", true);
        peers.SetEnabled("b", true);
        // Placed far off-screen so it lays out and renders without appearing on the desktop.
        win.Left = -5000; win.Top = 0; win.Show();
        // The 3.5 s delay gives the fake ports and peers time to come up and the window time to
        // settle before capture.
        var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        wait.Tick += (_, __) =>
        {
            wait.Stop();
            // A synchronous no-op at Render priority lets all queued work of higher priority,
            // layout included, run first.
            win.Dispatcher.Invoke(DispatcherPriority.Render, () => { }); // let pending rendering finish
            var f = (FrameworkElement)win.Content;
            // Renders the content's visual parent when there is one, so chrome around the content
            // is included.
            var view = VisualTreeHelper.GetParent(f) as FrameworkElement ?? f;
            double scale = 2; // 96 dpi * 2 = 200% preview
            // Pixel size is the layout size times the scale: a 300 x 400 view becomes a 600 x 800
            // bitmap at 192 dpi.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(view.ActualWidth * scale), (int)(view.ActualHeight * scale), 96 * scale, 96 * scale,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(view);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var stream = File.Create(path)) png.Save(stream);
            // After the PNG is saved, peers are closed and the app exits; OnExit then closes the
            // real managers, which are null here.
            peers.Shutdown();
            win.Close();
            Shutdown();
        };
        wait.Start();
    }
}
