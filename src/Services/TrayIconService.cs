using System;
using System.Windows;

namespace FenraRio.App.Services;

/// <summary>
/// The notification-area icon (WinForms NotifyIcon with a system icon) that keeps the app
/// reachable while its window is hidden.
/// </summary>
public class TrayIconService : IDisposable
{
    private readonly Window _window;
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private bool _trayTipShown;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public TrayIconService(Window window)
    {
        _window = window;
    }

    public void Initialize()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Abrir", null, (s, e) => OpenRequested?.Invoke());
        menu.Items.Add("Sair", null, (s, e) => ExitRequested?.Invoke());

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = _window.Title,
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (s, e) => OpenRequested?.Invoke();
    }

    /// <summary>
    /// Told once per run, the first time the window goes to the tray.
    /// </summary>
    public void OnMinimizedToTray()
    {
        if (_trayTipShown || _notifyIcon == null) return;
        _trayTipShown = true;
        _notifyIcon.ShowBalloonTip(3000, _window.Title,
            "O aplicativo continua em execução na bandeja do sistema e pode receber conexões.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_notifyIcon == null) return;
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        _notifyIcon = null;
    }
}
