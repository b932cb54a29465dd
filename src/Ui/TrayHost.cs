using System.Windows;
using MIDICoda.Core;
using Forms = System.Windows.Forms;

namespace MIDICoda.Ui;

/// <summary>The tray icon: its state at a glance, a left click for the popup, Quit in its menu.</summary>
public sealed class TrayHost : IDisposable
{
    private readonly PortManager _ports;
    private readonly PeerManager _peers;
    private readonly PopupWindow _popup;
    private readonly Forms.NotifyIcon _icon = new();
    private bool _disposed;
    private DateTime _deactivated;

    public TrayHost(PortManager ports, PeerManager peers, PopupWindow popup, Action quit)
    {
        _ports = ports;
        _peers = peers;
        _popup = popup;
        _icon.ContextMenuStrip = new Forms.ContextMenuStrip();
        _icon.ContextMenuStrip.Items.Add("Quit", null, (_, _) => quit());
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Toggle(); };
        // A click on the tray first takes focus from the popup, which hides it (unless pinned).
        popup.Deactivated += (_, _) => _deactivated = DateTime.UtcNow;
        ports.Changed += Update;
        peers.Changed += Update;
        Update();
        _icon.Visible = true;
    }

    /// <summary>Changed comes from timer and background threads: the icon is set on the UI thread,
    /// unless Quit has removed it by then (the managers' shutdown raises Changed too).</summary>
    private void Update() => _popup.Dispatcher.InvokeAsync(() =>
    {
        if (_disposed) return;
        bool warn = _ports.HasFailures || _peers.HasProblems || _ports.Problem != null || _peers.Problem != null;
        _icon.Icon = warn ? System.Drawing.SystemIcons.Warning : System.Drawing.SystemIcons.Application;
        _icon.Text = $"MIDICoda: {_ports.LiveCount} port(s) live, {_peers.ConnectedCount} peer(s) connected";
    });

    /// <summary>Shows the popup at the tray's corner of the work area, or hides it.</summary>
    private void Toggle()
    {
        if (_popup.IsVisible || DateTime.UtcNow - _deactivated < TimeSpan.FromMilliseconds(300)) { _popup.Hide(); return; }
        var area = SystemParameters.WorkArea;
        // A work area that starts past the screen's edge has the taskbar on that side.
        _popup.Left = area.Left > 0 ? area.Left : area.Right - _popup.Width;
        _popup.Top = area.Top > 0 ? area.Top : area.Bottom - _popup.Height;
        _popup.Show();
        _popup.Activate();
    }

    public void Dispose()
    {
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
