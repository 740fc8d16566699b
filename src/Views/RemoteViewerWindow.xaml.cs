/*
 * Shows a remote computer's screen and, when input is permitted, forwards the local mouse and
 * keyboard to it through the RemoteClientService given to the constructor. Frames arrive through a
 * service event and are decoded on the UI dispatcher, where they refresh the image and a
 * once-a-second FPS counter. Each frame also resets the timestamp that a one-second watchdog
 * checks: after three silent seconds it shows a banner and asks the remote side to re-select the
 * current view. A monitor list from the service builds the screen selector, and the view picked
 * there is stored for the watchdog's requests. Closing the window detaches the handlers, stops the
 * watchdog, closes the session and may then offer to save the peer as a favorite.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenraRio.App.Services;
using FenraRio.Core.Enums;
using FenraRio.Core.Models;
using MouseAction = FenraRio.Core.Enums.MouseAction;

namespace FenraRio.App.Views;

public partial class RemoteViewerWindow : Window
{
    private readonly RemoteClientService _clientService;
    /// <summary>
    /// Peer code used as the destination of watchdog packets and file transfers, and as the key for
    /// favorites.
    /// </summary>
    private readonly string _targetId;
    // Without the host's input permission the session is view-only: no mouse or keyboard is sent.
    private readonly bool _allowInput;
    /// <summary>
    /// True fits the image to the window (Stretch.Uniform, no scrollbars); false shows it 1:1 with
    /// scrollbars, and BtnToggleScale_Click flips it.
    /// </summary>
    private bool _isScaleUniform = true;
    /// <summary>
    /// Frames decoded since _lastFrameTime; it is shown and reset to zero once at least a second
    /// has passed.
    /// </summary>
    private int _frameCount;
    private DateTime _lastFrameTime = DateTime.UtcNow;
    
    // Watchdog para monitorar o recebimento de frames da tela
    private DateTime _lastFrameReceived = DateTime.UtcNow;
    /// <summary>
    /// A DispatcherTimer, so Tick runs on the UI thread and can touch controls directly; OnClosed
    /// stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _watchdogTimer = new();
    /// <summary>
    /// Goes up on every watchdog tick during a stall (1 at three seconds, 2 at four, and so on) and
    /// returns to 0 when a frame hides the banner.
    /// </summary>
    private int _reconnectAttempts = 0;
    // The view last chosen in the selector (-1 = all screens); the host starts each session on 0.
    private int _selectedMonitorIndex = 0;

    /// <summary>
    /// allowFiles only decides whether the file button is visible, while allowInput gates every
    /// mouse and keyboard handler.
    /// </summary>
    public RemoteViewerWindow(RemoteClientService clientService, string targetId, bool allowInput, bool allowFiles)
    {
        InitializeComponent();

        _clientService = clientService;
        _targetId = targetId;
        _allowInput = allowInput;

        TxtPeerInfo.Text = $"Conectado a: {targetId}";
        BtnFiles.Visibility = allowFiles ? Visibility.Visible : Visibility.Collapsed;

        // Inscrever-se nos eventos do cliente de rede
        _clientService.OnScreenFrameReceived += HandleScreenFrame;
        // OnClosed removes these subscriptions; without that, the service would keep the closed
        // window alive through its delegates and keep calling its handlers.
        _clientService.OnMonitorListReceived += HandleMonitorListReceived;
        _clientService.OnSessionClosed += HandleSessionClosed;

        // Inicializar e iniciar o watchdog timer
        _watchdogTimer.Interval = TimeSpan.FromSeconds(1);
        _watchdogTimer.Tick += WatchdogTimer_Tick;
        // _lastFrameReceived starts at construction, so a peer that sends no first frame within
        // three seconds already triggers the banner.
        _watchdogTimer.Start();

        // Focar no painel ao carregar
        Loaded += (s, e) =>
        {
            // The scroll viewer gets focus so key presses reach the window's KeyDown and KeyUp
            // handlers without the user first clicking the image.
            Focus();
            ScreenScrollViewer.Focus();
        };

        // Capturar atalhos de teclado da janela
        KeyDown += RemoteViewerWindow_KeyDown;
        KeyUp += RemoteViewerWindow_KeyUp;
    }

    private void WatchdogTimer_Tick(object? sender, EventArgs e)
    {
        // For example, with the last frame at 10.0 s and this tick at 13.2 s, elapsed is 3.2: the
        // banner appears and the text reads "há 3s", because the cast truncates.
        var elapsed = (DateTime.UtcNow - _lastFrameReceived).TotalSeconds;

        // Under three seconds the tick does nothing, so packets are sent only during a stall, one
        // per tick.
        if (elapsed >= 3.0)
        {
            // Mostrar banner se ainda não estiver visível
            if (ReconnectingBanner.Visibility != Visibility.Visible)
            {
                ReconnectingBanner.Visibility = Visibility.Visible;
                LoggerService.LogWarning("ViewerWatchdog", $"Sem frames do computador remoto {_targetId} há {elapsed:0.0}s. Exibindo banner de reconexão.");
            }

            // Enviar pedido de nova geração/frame para o agente como keep-alive/retransmissão
            _reconnectAttempts++;
            TxtReconnectingStatus.Text = $"Conexão perdida com o computador remoto (sem resposta há {(int)elapsed}s). Tentando reconectar automaticamente (tentativa {_reconnectAttempts})...";

            // The send runs off the UI thread so the timer tick never waits on the network.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Failures are swallowed because the next tick sends again while the stall lasts,
                // and a faulted fire-and-forget task would have no observer.
                try
                {
                    // This asks the remote side to select the view already chosen, which restarts
                    // its capture without changing the technician's monitor or combined view.
                    await _clientService.SendPacketAsync(NetworkPacket.Create(
                        MessageType.SelectMonitor,
                        _clientService.DeviceId,
                        _targetId,
                        new SelectMonitorPayload { SelectedMonitorIndex = _selectedMonitorIndex }
                    ));
                }
                catch
                {
                    // Ignorar erros de rotear durante pings de reconexão
                }
            });
        }
    }

    /// <summary>
    /// If the request succeeds, the stall clock is reset, which gives the peer three more seconds
    /// before the watchdog acts again. The banner stays until a frame actually arrives, and on
    /// failure the error is only logged.
    /// </summary>
    private async void BtnReconnectNow_Click(object sender, RoutedEventArgs e)
    {
        TxtReconnectingStatus.Text = "Enviando sinal de reconexão ao computador remoto...";
        LoggerService.LogInfo("Viewer", $"Usuário acionou reconexão manual com {_targetId}");

        try
        {
            await _clientService.RequestConnectionAsync(_targetId);
            _lastFrameReceived = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            LoggerService.LogError("Viewer", "Falha ao forçar reconexão manual", ex);
        }
    }

    private void HandleScreenFrame(ScreenFramePayload frame)
    {
        // The timestamp is set on whatever thread raises the event, before dispatching, so a busy
        // UI queue does not make the watchdog report a stall.
        _lastFrameReceived = DateTime.UtcNow;

        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // The first frame after a stall hides the banner and clears the attempt count.
                if (ReconnectingBanner.Visibility == Visibility.Visible)
                {
                    ReconnectingBanner.Visibility = Visibility.Collapsed;
                    _reconnectAttempts = 0;
                    LoggerService.LogInfo("Viewer", "Fluxo de vídeo restaurado com sucesso.");
                }

                // Bytes that fail to decode throw here or at EndInit, and the catch drops that
                // frame, so the previous image stays on screen.
                using var ms = new MemoryStream(frame.ImageBytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using dispose the
                // MemoryStream at the end of the block without losing the image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze(); // Freeze para performance de UI cross-thread

                ScreenDisplay.Source = bitmap;

                // Atualizar contador de FPS
                _frameCount++;
                // The rate is the number of frames counted between reports: 25 frames spanning
                // just over a second shows "25 FPS". The size shown comes from the payload, not
                // from the decoded bitmap, and when frames stop the last text remains.
                if ((DateTime.UtcNow - _lastFrameTime).TotalSeconds >= 1.0)
                {
                    TxtFps.Text = $" | {_frameCount} FPS ({frame.Width}x{frame.Height})";
                    _frameCount = 0;
                    _lastFrameTime = DateTime.UtcNow;
                }
            }
            catch
            {
                // Ignorar falhas de leitura de buffer de imagem temporárias
            }
        });
    }

    /// <summary>
    /// peerId is not checked, so any session-closed event closes this viewer once the message box
    /// is dismissed, and the Close call runs OnClosed.
    /// </summary>
    private void HandleSessionClosed(string peerId)
    {
        Dispatcher.InvokeAsync(() =>
        {
            MessageBox.Show("A sessão remota foi encerrada pelo outro computador.", "Desconectado", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        });
    }

    // === CAPTURA DE EVENTOS DE MOUSE ===

    private void ScreenDisplay_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_allowInput) return;
        // Moves are dropped until the image has been laid out with a non-zero size.
        if (ScreenDisplay.ActualWidth <= 0 || ScreenDisplay.ActualHeight <= 0) return;

        var pos = e.GetPosition(ScreenDisplay);
        // Position becomes a fraction of the displayed image, independent of the remote
        // resolution: x = 400 on an 800-wide image gives 0.5. The clamp pins points outside the
        // image to its edges.
        double normalizedX = Math.Clamp(pos.X / ScreenDisplay.ActualWidth, 0, 1);
        double normalizedY = Math.Clamp(pos.Y / ScreenDisplay.ActualHeight, 0, 1);

        // Each move sends its own packet without awaiting it, so input never waits on the network.
        _ = _clientService.SendMouseInputAsync(new MouseInputPayload
        {
            Action = MouseAction.Move,
            NormalizedX = normalizedX,
            NormalizedY = normalizedY
        });
    }

    private void ScreenDisplay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_allowInput) return;
        var pos = e.GetPosition(ScreenDisplay);
        double normalizedX = Math.Clamp(pos.X / ScreenDisplay.ActualWidth, 0, 1);
        double normalizedY = Math.Clamp(pos.Y / ScreenDisplay.ActualHeight, 0, 1);

        // Buttons other than left, right and middle (the extra side buttons) are sent as a left
        // press; the MouseUp mapping does the same.
        MouseAction action = e.ChangedButton switch
        {
            MouseButton.Left => MouseAction.LeftDown,
            MouseButton.Right => MouseAction.RightDown,
            MouseButton.Middle => MouseAction.MiddleDown,
            _ => MouseAction.LeftDown
        };

        _ = _clientService.SendMouseInputAsync(new MouseInputPayload
        {
            Action = action,
            NormalizedX = normalizedX,
            NormalizedY = normalizedY
        });
    }

    private void ScreenDisplay_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_allowInput) return;
        var pos = e.GetPosition(ScreenDisplay);
        double normalizedX = Math.Clamp(pos.X / ScreenDisplay.ActualWidth, 0, 1);
        double normalizedY = Math.Clamp(pos.Y / ScreenDisplay.ActualHeight, 0, 1);

        MouseAction action = e.ChangedButton switch
        {
            MouseButton.Left => MouseAction.LeftUp,
            MouseButton.Right => MouseAction.RightUp,
            MouseButton.Middle => MouseAction.MiddleUp,
            _ => MouseAction.LeftUp
        };

        _ = _clientService.SendMouseInputAsync(new MouseInputPayload
        {
            Action = action,
            NormalizedX = normalizedX,
            NormalizedY = normalizedY
        });
    }

    private void ScreenDisplay_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_allowInput) return;
        var pos = e.GetPosition(ScreenDisplay);
        double normalizedX = Math.Clamp(pos.X / ScreenDisplay.ActualWidth, 0, 1);
        double normalizedY = Math.Clamp(pos.Y / ScreenDisplay.ActualHeight, 0, 1);

        // Delta is passed through unchanged, with its sign giving the direction; WPF reports
        // multiples of 120 per notch.
        _ = _clientService.SendMouseInputAsync(new MouseInputPayload
        {
            Action = MouseAction.Wheel,
            NormalizedX = normalizedX,
            NormalizedY = normalizedY,
            WheelDelta = e.Delta
        });
    }

    // === CAPTURA DE EVENTOS DE TECLADO ===

    private void RemoteViewerWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (!_allowInput) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so that
        // key is the one converted to a Win32 virtual-key code.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);

        _ = _clientService.SendKeyboardInputAsync(new KeyboardInputPayload
        {
            Action = KeyAction.KeyDown,
            VirtualKey = vk
        });
    }

    private void RemoteViewerWindow_KeyUp(object sender, KeyEventArgs e)
    {
        if (!_allowInput) return;
        // Uses the same Alt handling as KeyDown, so each forwarded press is paired with a release
        // of the same code.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);

        _ = _clientService.SendKeyboardInputAsync(new KeyboardInputPayload
        {
            Action = KeyAction.KeyUp,
            VirtualKey = vk
        });
    }

    // === BARRA DE CONTROLES ===

    private void HandleMonitorListReceived(MonitorListPayload payload)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Clearing first means every new list replaces the buttons; with zero or one monitor
            // the panel stays empty and no selector is shown.
            MonitorSelectorPanel.Children.Clear();

            if (payload.Monitors == null || payload.Monitors.Count <= 1)
                return;

            foreach (var monitor in payload.Monitors)
            {
                // One button per monitor, labelled from a 1-based count (index 0 shows "Tela 1"),
                // with the monitor index stored in Tag. The highlight follows the payload's
                // selection, but _selectedMonitorIndex changes only when a button is clicked.
                var btn = new Button
                {
                    Content = $"🖥️ Tela {monitor.Index + 1}",
                    ToolTip = $"{monitor.Name} ({monitor.Width}x{monitor.Height})",
                    Tag = monitor.Index,
                    Height = 30,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = monitor.Index == payload.SelectedMonitorIndex ? (Brush)new BrushConverter().ConvertFromString("#89B4FA")! : (Brush)new BrushConverter().ConvertFromString("#313244")!,
                    Foreground = monitor.Index == payload.SelectedMonitorIndex ? (Brush)new BrushConverter().ConvertFromString("#11111B")! : (Brush)new BrushConverter().ConvertFromString("#CDD6F4")!,
                    FontWeight = FontWeights.SemiBold,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };

                btn.Click += async (s, e) =>
                {
                    // The index is read back from Tag.
                    int index = (int)((Button)s).Tag;
                    await _clientService.SelectMonitorAsync(index);
                    // The highlight and stored index change only after the selection request
                    // completes.
                    UpdateActiveMonitorButton(index);
                };

                MonitorSelectorPanel.Children.Add(btn);
            }

            // Botão de visão combinada (Todas as Telas)
            var btnAll = new Button
            {
                Content = "🖥️ Todas as Telas",
                ToolTip = "Visualizar todas as telas combinadas",
                Tag = -1,
                Height = 30,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = payload.SelectedMonitorIndex == -1 ? (Brush)new BrushConverter().ConvertFromString("#89B4FA")! : (Brush)new BrushConverter().ConvertFromString("#313244")!,
                Foreground = payload.SelectedMonitorIndex == -1 ? (Brush)new BrushConverter().ConvertFromString("#11111B")! : (Brush)new BrushConverter().ConvertFromString("#CDD6F4")!,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

            btnAll.Click += async (s, e) =>
            {
                await _clientService.SelectMonitorAsync(-1);
                UpdateActiveMonitorButton(-1);
            };

            MonitorSelectorPanel.Children.Add(btnAll);
        });
    }

    /// <summary>
    /// Stores the index for the watchdog's retries and recolors every button in the panel whose int
    /// Tag matches, using the same colors as the initial build.
    /// </summary>
    private void UpdateActiveMonitorButton(int selectedIndex)
    {
        _selectedMonitorIndex = selectedIndex;
        foreach (var child in MonitorSelectorPanel.Children)
        {
            if (child is Button btn && btn.Tag is int tagIndex)
            {
                bool isSelected = tagIndex == selectedIndex;
                btn.Background = isSelected ? (Brush)new BrushConverter().ConvertFromString("#89B4FA")! : (Brush)new BrushConverter().ConvertFromString("#313244")!;
                btn.Foreground = isSelected ? (Brush)new BrushConverter().ConvertFromString("#11111B")! : (Brush)new BrushConverter().ConvertFromString("#CDD6F4")!;
            }
        }
    }

    private void BtnFiles_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner keeps the file window above the viewer and tied to it; Show leaves the
        // viewer usable at the same time.
        var filesWindow = new FileTransferWindow(_clientService, _targetId)
        {
            Owner = this
        };
        filesWindow.Show();
    }

    private void BtnCtrlAltDel_Click(object sender, RoutedEventArgs e)
    {
        // Only explains the requirement; no key combination is sent.
        MessageBox.Show("A injeção de Ctrl+Alt+Del requer o FenraRio instalado como Serviço do Windows (Session 0).", "Informação", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Each click flips the mode, and the button text names the mode the next click will switch to.
    /// </summary>
    private void BtnToggleScale_Click(object sender, RoutedEventArgs e)
    {
        _isScaleUniform = !_isScaleUniform;

        if (_isScaleUniform)
        {
            ScreenDisplay.Stretch = Stretch.Uniform;
            ScreenScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ScreenScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            BtnToggleScale.Content = "🔍 Tamanho Real 1:1";
        }
        else
        {
            ScreenDisplay.Stretch = Stretch.None;
            ScreenScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            ScreenScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            BtnToggleScale.Content = "🔍 Ajustar Janela";
        }
    }

    private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        // The session is closed before the window; OnClosed then requests the close again without
        // awaiting it.
        await _clientService.CloseActiveSessionAsync();
        Close();
    }

    /// <summary>
    /// Ensures the favorite prompt appears at most once per window.
    /// </summary>
    private bool _favoritePrompted;

    /// <summary>
    /// For an unknown peer it shows a modal dialog with the code locked and an empty alias, saving
    /// only if the user confirms. A known favorite only gets its last-access time updated, and any
    /// failure is ignored so closing goes on.
    /// </summary>
    private void PromptSaveFavoriteIfNeeded()
    {
        if (_favoritePrompted || string.IsNullOrWhiteSpace(_targetId))
            return;
            
        _favoritePrompted = true;
        
        try
        {
            var favService = new FavoritesService();
            if (!favService.IsFavorite(_targetId))
            {
                var dialog = new SaveFavoriteDialog(_targetId, "", true);
                if (dialog.ShowDialog() == true)
                {
                    favService.AddOrUpdate(dialog.DeviceId, dialog.Alias);
                }
            }
            else
            {
                favService.UpdateLastAccessed(_targetId);
            }
        }
        catch
        {
            // Ignorar falhas não críticas
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Timer and subscriptions go first so no tick or frame reaches controls that are being
        // torn down.
        _watchdogTimer.Stop();
        _clientService.OnScreenFrameReceived -= HandleScreenFrame;
        _clientService.OnMonitorListReceived -= HandleMonitorListReceived;
        _clientService.OnSessionClosed -= HandleSessionClosed;
        _ = _clientService.CloseActiveSessionAsync();
        base.OnClosed(e);
        // Runs after base.OnClosed, so the viewer has already closed when the favorite dialog
        // appears.
        PromptSaveFavoriteIfNeeded();
    }
}
