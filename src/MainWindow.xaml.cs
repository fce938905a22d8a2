/*
 * Drives the launcher window through choosing a folder, checking, updating and launching. The
 * Loaded handler creates the settings and an UpdateManager whose callbacks write to the UI through
 * the Dispatcher, and every handler relies on both. The play button's label doubles as its state:
 * it decides whether a click starts a check, cancels a download or launches the game. The flags
 * keep checks and downloads from overlapping, and they block folder changes during a download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LantaRex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both fields are assigned in MainWindow_Loaded, so handlers that run before Loaded would
        /// see null.
        /// </summary>
        private UpdateManager _updater = null!;
        private UpdaterSettings _settings = null!;
        private VersionManifest? _pendingManifest;
        /// <summary>
        /// True only while DownloadAndInstallAsync runs. It turns a click on the play button into a
        /// cancel, blocks folder changes and opening the folder, and makes closing ask for
        /// confirmation.
        /// </summary>
        private bool _isUpdating;
        private bool _hasChosenFolder;
        /// <summary>
        /// Stops a second automatic check from starting while one is already running.
        /// </summary>
        private bool _isAutoChecking;
        /// <summary>
        /// Set only on the startup path, so the game starts by itself only after the first check
        /// that follows a saved folder.
        /// </summary>
        private bool _autoLaunchAfterCheck;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _settings = UpdaterSettings.Load();

            // Dispatcher.Invoke lets UpdateManager call these from any thread; on the UI thread it
            // runs the delegate directly.
            _updater = new UpdateManager(
                log: msg => Dispatcher.Invoke(() => AppendLog(msg)),
                setStatus: msg => Dispatcher.Invoke(() => StatusText.Text = msg),
                setDetail: msg => Dispatcher.Invoke(() => DetailText.Text = msg),
                setProgress: pct => Dispatcher.Invoke(() => SetProgress(pct)));

            // A saved folder equal to the default counts as not chosen. Because Load returns the
            // default folder when no settings file exists, a first run asks the user to pick a
            // folder.
            if (!string.IsNullOrEmpty(_settings.InstallDir) && _settings.InstallDir != Config.DefaultInstallDir)
            {
                _hasChosenFolder = true;
                InstallPathText.Text = _settings.InstallDir;
                VersionText.Text = $"v{_settings.LocalVersion}";
                PlayButton.IsEnabled = false;
                PlayButton.Content = "ĐANG KIỂM TRA...";
                StatusText.Text = "Đang khởi tạo";
                DetailText.Text = "Đang tự động kiểm tra cập nhật...";
                _autoLaunchAfterCheck = true;
                // Discarding the task lets Loaded return at once while the check runs on the UI
                // thread's context.
                _ = AutoCheckAndUpdateAsync();
            }
            else
            {
                _hasChosenFolder = false;
                InstallPathText.Text = "Chưa chọn — bấm để chọn thư mục";
                StatusText.Text = "Chào mừng đến TALRETEC Roleplay";
                DetailText.Text = "Vui lòng chọn thư mục cài đặt game";
                PlayButton.IsEnabled = false;
                PlayButton.Content = "CẬP NHẬT";
                AppendLog("[TALRETEC Updater] Vui lòng chọn thư mục cài đặt game.");
                AppendLog("[TALRETEC Updater] Bấm vào đường dẫn bên dưới hoặc nút 📂 để chọn.");
            }
        }

        private async Task AutoCheckAndUpdateAsync()
        {
            // Only this automatic path has the guard; a button click calls CheckAndUpdate
            // directly.
            if (_isAutoChecking || !_hasChosenFolder || _isUpdating) return;
            _isAutoChecking = true;
            try { await CheckAndUpdate(); }
            // The startup auto-launch applies to the first check only, even if that check failed.
            finally { _isAutoChecking = false; _autoLaunchAfterCheck = false; }
        }

        private async Task CheckAndUpdate()
        {
            PlayButton.IsEnabled = false;
            PlayButton.Content = "ĐANG KIỂM TRA...";

            // Null covers both "already current" and every failed check, so the else branch
            // handles both cases.
            _pendingManifest = await _updater.CheckForUpdateAsync(_settings);

            if (_pendingManifest != null)
            {
                _isUpdating = true;
                PlayButton.Content = "⏸ HỦY";
                // The button stays enabled during the download so that a click reaches the cancel
                // branch in PlayBtn_Click.
                PlayButton.IsEnabled = true;

                bool ok = await _updater.DownloadAndInstallAsync(_pendingManifest, _settings);
                _isUpdating = false;

                if (ok)
                {
                    VersionText.Text = $"v{_settings.LocalVersion}";
                    PlayButton.Content = "▶ CHƠI";
                    PlayButton.IsEnabled = true;

                    if (_autoLaunchAfterCheck)
                    {
                        _autoLaunchAfterCheck = false;
                        await LaunchGameAsync();
                    }
                }
                else
                {
                    // Cancel, a hash mismatch and any other download error all end here with the
                    // retry label.
                    PlayButton.Content = "THỬ LẠI";
                    PlayButton.IsEnabled = true;
                }
            }
            else
            {
                var exe = ResolveGameExecutable();
                // "0.0.1" is the default LocalVersion, so a folder that contains the executable
                // but has never finished an install is not offered as playable. For example, a
                // first run with no network and a copied executable shows retry, not play.
                if (File.Exists(exe) && _settings.LocalVersion != "0.0.1")
                {
                    VersionText.Text = $"v{_settings.LocalVersion}";
                    StatusText.Text = "Đã sẵn sàng";
                    DetailText.Text = $"Phiên bản hiện tại: v{_settings.LocalVersion}";
                    PlayButton.Content = "▶ CHƠI";
                    PlayButton.IsEnabled = true;

                    if (_autoLaunchAfterCheck)
                    {
                        _autoLaunchAfterCheck = false;
                        await LaunchGameAsync();
                    }
                }
                else
                {
                    AppendLog($"[ERROR] Không tìm thấy launcher game: {exe}");
                    PlayButton.Content = "THỬ LẠI";
                    PlayButton.IsEnabled = true;
                }
            }
        }

        private async void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                _updater.Cancel();
                return;
            }

            // The label is matched by substring. The checking, retry and update labels start a new
            // check; anything else, such as the play label, launches.
            var btnText = (string)PlayButton.Content;
            if (btnText.Contains("THỬ LẠI") || btnText.Contains("KIỂM TRA") || btnText.Contains("CẬP NHẬT"))
            {
                await CheckAndUpdate();
                return;
            }

            await LaunchGameAsync();
        }

        private async Task LaunchGameAsync()
        {
            var exe = ResolveGameExecutable();
            if (File.Exists(exe))
            {
                AppendLog("[Launch] Đang khởi động TALRETEC Roleplay...");
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = _settings.InstallDir,
                        UseShellExecute = true
                    });
                    // The app waits 1.5 seconds after starting the game, then closes itself. If
                    // Process.Start throws, the app stays open and shows the error.
                    await Task.Delay(1500);
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    AppendLog($"[ERROR] Không thể khởi động: {ex.Message}");
                    MessageBox.Show($"Không thể khởi động game:\n{ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                AppendLog($"[ERROR] Không tìm thấy {Config.GameLauncherExe}");
                MessageBox.Show($"Không tìm thấy file {Config.GameLauncherExe} trong thư mục cài đặt.\n\nĐường dẫn: {exe}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string ResolveGameExecutable()
        {
            // With an empty InstallDir this is just the file name, which resolves against the
            // current directory.
            return Path.Combine(_settings.InstallDir, Config.GameLauncherExe);
        }

        private void InstallPath_Click(object sender, RoutedEventArgs e) => ChooseInstallFolder();
        /// <summary>
        /// A mouse-event overload so the same chooser opens from controls that raise mouse events.
        /// </summary>
        private void InstallPath_Click(object sender, MouseButtonEventArgs e) => ChooseInstallFolder();

        private void ChooseInstallFolder()
        {
            if (_isUpdating) return;
            try
            {
                // An open-file dialog serves as a folder picker. The filter hides real files,
                // CheckFileExists false lets the placeholder name be accepted, and only the
                // directory part of the result is kept. Navigating to D:\Games and pressing Open
                // yields D:\Games.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Chọn thư mục cài đặt — chọn bất kỳ file rồi nhấn Open",
                    CheckFileExists = false,
                    CheckPathExists = true,
                    FileName = "Chọn thư mục này",
                    Filter = "Folder|*.folder",
                    InitialDirectory = !string.IsNullOrEmpty(_settings.InstallDir) && Directory.Exists(_settings.InstallDir)
                        ? _settings.InstallDir
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                if (dlg.ShowDialog() == true)
                {
                    var dir = Path.GetDirectoryName(dlg.FileName);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        _settings.InstallDir = dir;
                        _settings.Save();
                        InstallPathText.Text = _settings.InstallDir;
                        _hasChosenFolder = true;
                        AppendLog($"[Settings] Thư mục: {_settings.InstallDir}");
                        StatusText.Text = "Sẵn sàng";
                        DetailText.Text = "Đang tự động kiểm tra cập nhật...";
                        PlayButton.Content = "ĐANG KIỂM TRA...";
                        PlayButton.IsEnabled = false;
                        _ = AutoCheckAndUpdateAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[ERROR] Lỗi chọn thư mục: {ex.Message}");
                // If the dialog throws, the user is asked to type a path instead. The typed path
                // is trimmed but not checked for existence, and accepting the offered default
                // makes the next startup treat the folder as not chosen.
                var input = Microsoft.VisualBasic.Interaction.InputBox(
                    "Nhập đường dẫn thư mục cài đặt:",
                    Config.AppName,
                    Config.DefaultInstallDir);
                if (!string.IsNullOrWhiteSpace(input))
                {
                    _settings.InstallDir = input.Trim();
                    _settings.Save();
                    InstallPathText.Text = _settings.InstallDir;
                    _hasChosenFolder = true;
                    PlayButton.Content = "ĐANG KIỂM TRA...";
                    PlayButton.IsEnabled = false;
                    AppendLog($"[Settings] Thư mục: {_settings.InstallDir}");
                    _ = AutoCheckAndUpdateAsync();
                }
            }
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            try
            {
                // Any failure to open the folder is swallowed, so this button never shows an
                // error.
                if (Directory.Exists(_settings.InstallDir))
                    Process.Start("explorer.exe", _settings.InstallDir);
                else
                    MessageBox.Show("Thư mục chưa tồn tại. Game sẽ được tải vào đây khi bạn cập nhật.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private void AppendLog(string msg)
        {
            LogText.Text += msg + "\n";
            // Keeps the newest line in view; the text grows with every message.
            LogScroll.ScrollToEnd();
        }

        private void SetProgress(double percent)
        {
            // Clamping keeps rounding overshoot in range, so 100.4 becomes 100. Before layout the
            // parent width is 0, so only the text changes. At 37.4 percent the fill gets 0.374 of
            // the parent's width and the text reads "37%".
            percent = Math.Clamp(percent, 0, 100);
            var parentWidth = ProgressFill.Parent is FrameworkElement f ? f.ActualWidth : 0;
            if (parentWidth > 0)
                ProgressFill.Width = parentWidth * (percent / 100.0);
            ProgressPercent.Text = $"{percent:0}%";
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by this element.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                var result = MessageBox.Show("Đang tải cập nhật. Bạn có chắc muốn thoát?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
                // Cancel only signals the token; shutdown follows at once without waiting for the
                // download to stop.
                _updater.Cancel();
            }
            Application.Current.Shutdown();
        }
    }
}
