/*
 * Main window of a remote-access client: it connects a RemoteClientService to the server, shows
 * this machine's ID and server status, and reacts to the service's events for registration, status
 * changes, incoming requests and connection responses. Outgoing connections start from the ID text
 * box, and the ID being requested is remembered so later responses can open a viewer, ask for a
 * password or report an error for that target. Closing only hides the window to the tray until
 * ExitApplication is called. The window also manages a favorites list, an unattended password,
 * self-installation and a delayed background update check that may show an update banner.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenraRio.App.Services;

namespace FenraRio.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Event handlers are attached in the constructor, so every status and request callback for
        /// this service goes through this window's handlers.
        /// </summary>
        private readonly RemoteClientService _clientService = new RemoteClientService();
        /// <summary>
        /// Created only in the Loaded handler, so it is null before the window loads and again
        /// after ExitApplication; every use goes through the null-conditional operator.
        /// </summary>
        private TrayIconService _trayIconService;
        /// <summary>
        /// Set only by ExitApplication; while false, OnClosing cancels the close and hides the
        /// window instead.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// Last ID passed to a connect or file-transfer request; HandleConnectionResponse uses it
        /// because the response is not matched to a target here.
        /// </summary>
        private string _pendingConnectTargetId = string.Empty;

        // Atualizacao
        private readonly UpdateService _updateService = new UpdateService();
        /// <summary>
        /// Stays null until the background check finds an update; the banner click handler returns
        /// at once while it is null.
        /// </summary>
        private UpdateInfo _availableUpdate = null;

        /// <summary>
        /// The constructor only wires UI text and event subscriptions; tray setup, server
        /// connection and the update check wait for Loaded, when the window's controls and handle
        /// exist.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            TxtDeviceName.Text = $"Computador: {Environment.MachineName}";
            TxtAppVersion.Text = $"v{UpdateService.CurrentVersion}";

            _clientService.OnRegistered += HandleRegistered;
            _clientService.OnServerStatusChanged += HandleServerStatus;
            _clientService.OnIncomingConnectionRequest += HandleIncomingConnectionRequest;
            _clientService.OnConnectionResponse += HandleConnectionResponse;

            // Reloads favorites every time the window is activated, so the list shows the store's
            // current contents when the user returns to it.
            this.Activated += (s, e) => LoadFavorites();

            // Async lambda: the steps before the awaited connect run synchronously on load, and
            // the update check is queued only after the connection attempt finishes or fails.
            this.Loaded += async (s, e) =>
            {
                _trayIconService = new TrayIconService(this);
                _trayIconService.Initialize();
                _trayIconService.OpenRequested += () => RestoreWindow();
                _trayIconService.ExitRequested += () => ExitApplication();

                // Se passar o argumento --startup (modo servico/inicializacao), minimiza pra tray
                var args = Environment.GetCommandLineArgs();
                // With --startup the window is hidden right after loading and the app keeps
                // running from the tray; connecting and the update check still run.
                if (args.Contains("--startup"))
                {
                    this.Hide();
                }

                if (!InstallerService.IsRunningInstalled())
                {
                    BtnInstallBanner.Visibility = Visibility.Visible;
                }

                // The label is changed only when a hash already exists; otherwise the text set in
                // the markup stays.
                if (!string.IsNullOrEmpty(_clientService.UnattendedPasswordHash))
                {
                    TxtPasswordStatus.Text = "Senha não supervisionada: Ativa (Protegido)";
                    TxtPasswordStatus.Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161));
                }

                LoadFavorites();
                await InitializeConnectionAsync();

                // Checar atualizacoes silenciosamente em background (com atraso de 2.5s pra nao pesar o boot)
                _ = Task.Run(async () =>
                {
                    // The 2500 ms delay runs on the thread pool, and the task is discarded so the
                    // Loaded handler does not wait for the check.
                    await Task.Delay(2500);
                    await CheckForUpdatesSilentlyAsync();
                });
            };
        }

        /// <summary>
        /// The X button and Alt+F4 hide the window and notify the tray. Only after ExitApplication
        /// has set the flag does the close go through, and then the tray icon is disposed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                this.Hide();
                _trayIconService?.OnMinimizedToTray();
                return;
            }
            _trayIconService?.Dispose();
            base.OnClosing(e);
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke so it works from any thread; Show alone does not undo a
        /// minimized state, so the state is reset before the window is activated.
        /// </summary>
        public void RestoreWindow()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.Show();
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }
                this.Activate();
                this.Focus();
            });
        }

        /// <summary>
        /// The flag is set before Shutdown because Shutdown closes this window and OnClosing would
        /// otherwise cancel it. Nulling the tray field makes the Dispose in OnClosing a no-op, so
        /// the icon is disposed only once.
        /// </summary>
        public void ExitApplication()
        {
            _isExplicitExit = true;
            _trayIconService?.Dispose();
            _trayIconService = null;
            App.Current.Shutdown();
        }

        public void LoadFavorites()
        {
            // Dispatcher.Invoke allows calls from any thread. The count label picks singular or
            // plural: 1 gives "(1 computador)", 0 or 3 gives the plural form.
            this.Dispatcher.Invoke(() =>
            {
                var favsList = _favoritesService.GetAll();
                TxtFavoritesCount.Text = $"({favsList.Count} {(favsList.Count == 1 ? "computador" : "computadores")})";

                if (favsList.Count == 0)
                {
                    EmptyFavoritesPanel.Visibility = Visibility.Visible;
                    ScrollFavorites.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyFavoritesPanel.Visibility = Visibility.Collapsed;
                    ScrollFavorites.Visibility = Visibility.Visible;
                    // Clearing ItemsSource first makes the list rebuild its items even when GetAll
                    // returns the same collection object, because assigning the same reference
                    // again does not refresh the view.
                    LstFavorites.ItemsSource = null;
                    LstFavorites.ItemsSource = favsList;
                }
            });
        }

        /// <summary>
        /// A server URL saved in the config replaces the text box value. Otherwise whatever the box
        /// already holds is used, and the trimmed text becomes the service's URL. A failed connect
        /// is shown in the status label, with the full exception in its tooltip, and the ID shows
        /// OFFLINE.
        /// </summary>
        private async Task InitializeConnectionAsync()
        {
            if (!string.IsNullOrWhiteSpace(_clientService.IdentityService.CurrentConfig.ServerUrl))
            {
                TxtServerUrl.Text = _clientService.IdentityService.CurrentConfig.ServerUrl;
            }
            _clientService.ServerUrl = TxtServerUrl.Text.Trim();

            try
            {
                TxtServerStatus.Text = "Conectando ao servidor...";
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(249, 226, 175));
                await _clientService.ConnectToServerAsync();
            }
            catch (Exception ex)
            {
                TxtServerStatus.Text = $"Falha: {ex.Message}";
                TxtServerStatus.ToolTip = ex.ToString();
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(243, 139, 168));
                TxtMyId.Text = "OFFLINE";
            }
        }

        /// <summary>
        /// Nine-character IDs are shown in groups of three for readability, for example "123456789"
        /// becomes "123 456 789"; any other length is shown unchanged. The connect handlers strip
        /// spaces again, so a copied grouped ID still works.
        /// </summary>
        private void HandleRegistered(string deviceId)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (deviceId.Length == 9)
                    TxtMyId.Text = $"{deviceId.Substring(0, 3)} {deviceId.Substring(3, 3)} {deviceId.Substring(6, 3)}";
                else
                    TxtMyId.Text = deviceId;
                    
                TxtServerStatus.Text = "Pronto para conexões";
                DotStatus.Fill = new SolidColorBrush(Color.FromRgb(166, 227, 161));
            });
        }

        /// <summary>
        /// The status dot follows the service's IsConnectedToServer flag at the moment of the
        /// event, not the text of the status message.
        /// </summary>
        private void HandleServerStatus(string status)
        {
            this.Dispatcher.Invoke(() =>
            {
                TxtServerStatus.Text = status;
                bool isConnected = _clientService.IsConnectedToServer;
                DotStatus.Fill = new SolidColorBrush(isConnected ? Color.FromRgb(166, 227, 161) : Color.FromRgb(243, 139, 168));
            });
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the modal dialog closes, so the
        /// callback runs only once the local user decides. Closing the dialog without a true result
        /// counts as a rejection, but the input and file permission flags are passed through
        /// unchanged.
        /// </summary>
        private void HandleIncomingConnectionRequest(FenraRio.Core.Models.ConnectRequestPayload req, Action<bool, bool, bool> responseCallback)
        {
            this.Dispatcher.Invoke(() =>
            {
                var authDialog = new FenraRio.App.Views.AuthorizationDialog(req.RequesterId, req.RequesterName);
                var result = authDialog.ShowDialog();

                bool accepted = result == true && authDialog.IsAccepted;
                responseCallback(accepted, authDialog.AllowInput, authDialog.AllowFiles);
            });
        }

        /// <summary>
        /// The connect button is re-enabled for every decision, including ones not listed in the
        /// switch, which change nothing else on screen.
        /// </summary>
        private void HandleConnectionResponse(FenraRio.Core.Models.ConnectResponsePayload response)
        {
            this.Dispatcher.Invoke(() =>
            {
                BtnConnect.IsEnabled = true;
                switch (response.Decision)
                {
                    case FenraRio.Core.Enums.ConnectDecision.Aprovado:
                        // The viewer gets the permissions the remote side granted in the response,
                        // and opens for the last requested ID.
                        var viewWindow = new FenraRio.App.Views.RemoteViewerWindow(
                            _clientService,
                            _pendingConnectTargetId,
                            response.AllowKeyboardMouse,
                            response.AllowFileTransfer
                        );
                        viewWindow.Show();
                        break;

                    case FenraRio.Core.Enums.ConnectDecision.SenhaRequerida:
                        var pwdDialog = new FenraRio.App.Views.PasswordPromptDialog();
                        // The password is sent without awaiting, so send errors are not reported
                        // here. If the prompt is cancelled, no further request is made.
                        if (pwdDialog.ShowDialog() == true)
                        {
                            _ = _clientService.SendPasswordAsync(_pendingConnectTargetId, pwdDialog.Password);
                        }
                        break;

                    case FenraRio.Core.Enums.ConnectDecision.Rejeitado:
                        MessageBox.Show("A conexão foi recusada pelo usuário remoto.", "Conexão Recusada", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;

                    case FenraRio.Core.Enums.ConnectDecision.NaoEncontrado:
                        MessageBox.Show($"O dispositivo '{_pendingConnectTargetId}' não foi encontrado ou está offline.", "Dispositivo Não Encontrado", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case FenraRio.Core.Enums.ConnectDecision.Ocupado:
                        MessageBox.Show("O dispositivo remoto já está em uma sessão de acesso remoto.", "Dispositivo Ocupado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            });
        }

        /// <summary>
        /// Also called directly from the Enter key and favorite handlers, which put the target ID
        /// in the text box first. Spaces are removed so a grouped ID such as "123 456 789" compares
        /// equal to the device's own ungrouped ID.
        /// </summary>
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            string targetId = TxtTargetId.Text.Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(targetId))
            {
                MessageBox.Show("Por favor, digite o código do parceiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (targetId == _clientService.DeviceId)
            {
                MessageBox.Show("Você não pode conectar a este mesmo computador.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _pendingConnectTargetId = targetId;
            // The button stays disabled while the request is pending and is enabled again only by
            // HandleConnectionResponse or by the catch block below.
            BtnConnect.IsEnabled = false;
            try
            {
                await _clientService.RequestConnectionAsync(targetId);
            }
            catch (Exception ex)
            {
                BtnConnect.IsEnabled = true;
                MessageBox.Show($"Falha ao solicitar conexão: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the file transfer window right away, with no request or response round trip in
        /// this method; the window receives the service and the target ID.
        /// </summary>
        private void BtnFileTransferOnly_Click(object sender, RoutedEventArgs e)
        {
            string targetId = TxtTargetId.Text.Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(targetId))
            {
                MessageBox.Show("Por favor, digite o código do parceiro para abrir os arquivos.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _pendingConnectTargetId = targetId;
            var fileWindow = new FenraRio.App.Views.FileTransferWindow(_clientService, targetId);
            fileWindow.Show();
        }

        /// <summary>
        /// Only a dialog that returns true changes anything. An empty result clears the hash and
        /// turns unattended access off; otherwise only the hash of the password is kept on the
        /// service, never the plain text.
        /// </summary>
        private void BtnConfigurePassword_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FenraRio.App.Views.SetPasswordDialog();
            if (dialog.ShowDialog() == true)
            {
                if (string.IsNullOrEmpty(dialog.ResultPassword))
                {
                    _clientService.UnattendedPasswordHash = null;
                    TxtPasswordStatus.Text = "Senha não supervisionada: Inativa";
                    TxtPasswordStatus.Foreground = new SolidColorBrush(Color.FromRgb(249, 226, 175));
                }
                else
                {
                    _clientService.UnattendedPasswordHash = FenraRio.Core.Security.CryptoHelper.HashPassword(dialog.ResultPassword);
                    TxtPasswordStatus.Text = "Senha não supervisionada: Ativa (Protegido)";
                    TxtPasswordStatus.Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161));
                }
            }
        }

        private void BtnCopyId_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the server has assigned an ID, so an empty ID is never copied.
            if (!string.IsNullOrEmpty(_clientService.DeviceId))
            {
                System.Windows.Clipboard.SetText(_clientService.DeviceId);
                MessageBox.Show("Código de acesso copiado para a área de transferência!", "Copiado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// F3 toggles the hidden server settings panel and focuses the URL box when the panel
        /// opens. The key is marked handled so other handlers do not process it.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                PanelServerConfig.Visibility = PanelServerConfig.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                if (PanelServerConfig.Visibility == Visibility.Visible)
                {
                    TxtServerUrl.Focus();
                    TxtServerUrl.SelectAll();
                }
                e.Handled = true;
            }
        }

        private async void BtnReconnect_Click(object sender, RoutedEventArgs e)
        {
            // The URL is saved before reconnecting because InitializeConnectionAsync copies the
            // saved config URL back into the text box; reversing the order would put the old URL
            // back.
            _clientService.IdentityService.SaveServerUrl(TxtServerUrl.Text.Trim());
            await InitializeConnectionAsync();
        }

        // === Instalacao / Atualizacao do proprio app ===

        private void BtnInstallBanner_Click(object sender, RoutedEventArgs e)
        {
            // Without admin rights, a new elevated process is started with --install and this
            // instance exits. With admin rights it installs in place and, on success, starts the
            // installed copy before exiting. A failed direct install shows nothing here.
            if (!InstallerService.IsAdministrator())
            {
                // Eleva e pede a instalacao
                InstallerService.ElevateProcess("--install");
                ExitApplication();
            }
            else
            {
                if (InstallerService.PerformInstallationDirect())
                {
                    MessageBox.Show("TELVINO Acesso Remoto instalado com sucesso!\nAtalhos criados na Área de Trabalho e Firewall configurado.", "Instalação Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = InstallerService.InstalledExePath,
                        UseShellExecute = true
                    });
                    ExitApplication();
                }
            }
        }

        // === Auxiliar de Acesso / Favoritos (Estilo AnyDesk) ===

        private readonly FavoritesService _favoritesService = new FavoritesService();

        /// <summary>
        /// Enter acts like the connect button; KeyEventArgs derives from RoutedEventArgs, so it can
        /// be passed straight to the click handler.
        /// </summary>
        private void TxtTargetId_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                BtnConnect_Click(sender, e);
            }
        }

        private void BtnAddFavoriteManual_Click(object sender, RoutedEventArgs e)
        {
            // Opens an empty dialog; the last argument is false here and true in the quick-save
            // and edit handlers. Whatever ID and alias the dialog returns are stored, and the list
            // is reloaded.
            var dlg = new FenraRio.App.Views.SaveFavoriteDialog("", "", false);
            if (dlg.ShowDialog() == true)
            {
                _favoritesService.AddOrUpdate(dlg.DeviceId, dlg.Alias);
                LoadFavorites();
            }
        }

        private void BtnSaveFavoriteQuick_Click(object sender, RoutedEventArgs e)
        {
            string targetId = TxtTargetId.Text.Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(targetId))
            {
                MessageBox.Show("Digite o código do parceiro no campo antes de salvar nos favoritos.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtTargetId.Focus();
                return;
            }

            // If the ID is already a favorite, its alias is offered as the default, so saving
            // again updates that entry through AddOrUpdate.
            var existing = _favoritesService.Get(targetId);
            string defaultAlias = existing?.Alias ?? "";

            var dlg = new FenraRio.App.Views.SaveFavoriteDialog(targetId, defaultAlias, true);
            if (dlg.ShowDialog() == true)
            {
                _favoritesService.AddOrUpdate(dlg.DeviceId, dlg.Alias);
                LoadFavorites();
                MessageBox.Show($"Computador '{dlg.Alias}' salvo nos favoritos com sucesso!", "Favorito Salvo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FavoriteItem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking a favorite only fills the ID box with the item's formatted ID; connecting
            // still needs a separate action.
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is FenraRio.App.Services.FavoriteItem fav)
            {
                TxtTargetId.Text = fav.FormattedId;
            }
        }

        private void BtnFavoriteConnect_Click(object sender, RoutedEventArgs e)
        {
            // The favorite's ID comes from the element's Tag. It is written into the text box
            // first because BtnConnect_Click reads the target from there.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string id)
            {
                TxtTargetId.Text = id;
                BtnConnect_Click(sender, e);
            }
        }

        private void BtnFavoriteFiles_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string id)
            {
                TxtTargetId.Text = id;
                BtnFileTransferOnly_Click(sender, e);
            }
        }

        private void BtnFavoriteEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string id)
            {
                // Edits only IDs the service still knows; if Get returns null the click is
                // ignored.
                var fav = _favoritesService.Get(id);
                if (fav != null)
                {
                    var dlg = new FenraRio.App.Views.SaveFavoriteDialog(fav.DeviceId, fav.Alias, true);
                    if (dlg.ShowDialog() == true)
                    {
                        _favoritesService.AddOrUpdate(dlg.DeviceId, dlg.Alias);
                        LoadFavorites();
                    }
                }
            }
        }

        private void BtnFavoriteDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is string id)
            {
                var fav = _favoritesService.Get(id);
                // Shows the favorite's display name in the confirmation, or the raw ID when the
                // favorite is no longer found.
                string nome = fav?.DisplayName ?? id;
                var result = MessageBox.Show($"Deseja realmente remover '{nome}' dos seus favoritos?", "Remover Favorito", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    _favoritesService.Remove(id);
                    LoadFavorites();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the URL box is read and the banner updated through
        /// Dispatcher.Invoke. Any exception is swallowed, so the banner appears only when a result
        /// arrives and reports an update.
        /// </summary>
        private async Task CheckForUpdatesSilentlyAsync()
        {
            try
            {
                string serverUrl = this.Dispatcher.Invoke(() => TxtServerUrl.Text.Trim());
                var info = await _updateService.CheckForUpdateAsync(serverUrl);
                if (info != null && info.UpdateAvailable)
                {
                    _availableUpdate = info;
                    this.Dispatcher.Invoke(() =>
                    {
                        BtnUpdateBanner.Content = $"🚀 Atualizar para v{info.LatestVersion}";
                        BtnUpdateBanner.ToolTip = $"Clique para atualizar.\nNotas: {info.ReleaseNotes}";
                        BtnUpdateBanner.Visibility = Visibility.Visible;
                    });
                }
            }
            catch
            {
                // Ignora falhas em background
            }
        }

        /// <summary>
        /// Asks for confirmation, then disables the banner during the download so it cannot be
        /// started twice. The progress callback goes through the dispatcher because it may be
        /// called off the UI thread. On failure the banner and its label are restored so the user
        /// can retry.
        /// </summary>
        private async void BtnUpdateBanner_Click(object sender, RoutedEventArgs e)
        {
            if (_availableUpdate == null) return;

            var result = MessageBox.Show(
                $"Uma nova versão ({_availableUpdate.LatestVersion}) está disponível no servidor!\n\n" +
                $"Novidades:\n{_availableUpdate.ReleaseNotes}\n\n" +
                $"Deseja atualizar agora?",
                "Atualização Disponível - TELVINO Acesso Remoto",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result != MessageBoxResult.Yes) return;

            BtnUpdateBanner.IsEnabled = false;
            BtnUpdateBanner.Content = "Baixando...";

            var success = await _updateService.DownloadAndApplyUpdateAsync(_availableUpdate.DownloadUrl, (progress) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnUpdateBanner.Content = $"Baixando ({progress}%)...";
                });
            });

            if (!success)
            {
                this.Dispatcher.Invoke(() =>
                {
                    BtnUpdateBanner.IsEnabled = true;
                    BtnUpdateBanner.Content = $"🚀 Atualizar para v{_availableUpdate.LatestVersion}";
                    MessageBox.Show("Não foi possível concluir o download da atualização. Verifique sua conexão e tente novamente.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
        }
    }
}
