/*
 * Drives the tray popup. The port list is bound to the PortManager's Ports collection. The master
 * switch, the problem text and the peer list are redrawn whenever either manager raises Changed.
 * Each button and checkbox handler passes its input, or the name or key in the control's Tag, to
 * the matching PortManager or PeerManager call. Closing and losing focus only hide the window, so
 * one instance lives on until QuitRequested is invoked.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MIDICoda.Core;

namespace MIDICoda.Ui;

/// <summary>The tray's popup: the master switch, the ports and the network peers.</summary>
public partial class PopupWindow : Window
{
    private readonly PortManager _ports;
    private readonly PeerManager _peers;
    private List<string> _scanned = new();

    public PopupWindow(PortManager ports, PeerManager peers)
    {
        _ports = ports;
        _peers = peers;
        InitializeComponent();
        PortList.ItemsSource = ports.Ports;
        // Changed comes from timer and background threads.
        ports.Changed += () => Dispatcher.InvokeAsync(Refresh);
        peers.Changed += () => Dispatcher.InvokeAsync(Refresh);
        Refresh();
    }

    public Action? QuitRequested { get; set; }

    /// <summary>A pinned popup stays open when it loses focus.</summary>
    public bool Pinned { get; set; }

    private void Refresh()
    {
        Master.IsChecked = _ports.MasterOn;
        // Joins whichever of the two problem texts are not null, one per line; when both are null
        // the box is left empty.
        Problems.Text = string.Join(Environment.NewLine, new[] { _ports.Problem, _peers.Problem }.Where(p => p != null));
        // The ItemsSource is reassigned on every refresh, so the list rebinds to whatever Snapshot
        // returns at that moment.
        PeerList.ItemsSource = _peers.Snapshot();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        if (!Pinned) Hide();
    }

    /// <summary>Closing only hides it: the program ends through Quit.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    private void OnQuit(object sender, RoutedEventArgs e) => QuitRequested?.Invoke();

    private void OnMaster(object sender, RoutedEventArgs e) => _ports.SetMaster(Master.IsChecked == true);

    private void OnAddPort(object sender, RoutedEventArgs e)
    {
        // AddPort gives null on success, which becomes an empty message; that empty message is
        // also the signal to clear the name box.
        PortMessage.Text = _ports.AddPort(PortName.Text) ?? "";
        if (PortMessage.Text.Length == 0) PortName.Clear();
    }

    private void OnRemovePort(object sender, RoutedEventArgs e) => _ports.RemovePort((string)((Button)sender).Tag);

    private void OnPeerSwitch(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        _peers.SetEnabled((string)box.Tag, box.IsChecked == true);
    }

    private void OnRemovePeer(object sender, RoutedEventArgs e) => _peers.Remove((string)((Button)sender).Tag);

    private void OnAddPeer(object sender, RoutedEventArgs e)
    {
        PeerMessage.Text = _peers.AddByAddress(Address.Text) ?? "";
        if (PeerMessage.Text.Length == 0) Address.Text = "";
    }

    /// <summary>
    /// Lists the saved addresses first, then the results of the last scan; _scanned stays empty
    /// until OnScan has finished at least once.
    /// </summary>
    private void OnAddressList(object? sender, EventArgs e) => Address.ItemsSource = _peers.SavedAddresses().Concat(_scanned).ToList();

    private async void OnScan(object sender, RoutedEventArgs e)
    {
        // The neighbour lookup runs on a worker thread. The await resumes on the UI thread, which
        // lets the dropdown be opened here.
        _scanned = await Task.Run(() => LanHints.Neighbours(LanHints.Prefix()));
        Address.IsDropDownOpen = true;
    }
}
