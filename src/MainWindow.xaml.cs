/*
 * Runs a launcher window that, on a click of its start button, compares a local version.txt and
 * the files listed in a remote JSON manifest with what is on disk. It then either downloads the
 * needed files and restarts itself, or starts the game executable from the current directory.
 * CheckForUpdates and DownloadAndInstallUpdate each fetch and parse the manifest separately
 * through one shared HttpClient, and both read version.txt through ReadLocalVersion. The new
 * version is written only after every selected file is saved, so an update that fails midway is
 * detected again on the next click.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenreDor
{
    public class UpdateFileInfo
    {
        public string url { get; set; }
        /// <summary>
        /// Tested with File.Exists to decide whether the file is missing; a relative path resolves
        /// against the process's current directory.
        /// </summary>
        public string path { get; set; }
        /// <summary>
        /// When true, this entry is downloaded only if its path is missing; a version change alone
        /// does not replace it.
        /// </summary>
        public bool isLauncher { get; set; }
    }

    public class VersionInfo
    {
        /// <summary>
        /// Compared as an exact string with the trimmed contents of version.txt, with no ordering,
        /// so any difference counts as an update.
        /// </summary>
        public string version { get; set; }
        public UpdateFileInfo[] files { get; set; }
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Written to version.txt when that file is absent, and returned by ReadLocalVersion when
        /// the file cannot be read.
        /// </summary>
        private const string VERSION = "1.0.0";
        private const string UPDATE_URL = "https://updates.example/client/version.json";
        private static readonly HttpClient client = new HttpClient();

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true when the remote version string differs from the local one or any listed
        /// file is absent, stopping at the first missing file. Any failure shows a message and
        /// returns false, which sends the click handler to its game-start branch.
        /// </summary>
        private async Task<bool> CheckForUpdates()
        {
            try
            {
                // Проверяем, есть ли локальная версия файла
                TextBlock_StartGame.Text = "Проверка...";
                string localVersion = ReadLocalVersion();
                var response = await client.GetStringAsync(UPDATE_URL);
                var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(response);

                // Проверяем наличие всех файлов, которые нужно обновить
                bool needsUpdate = false;
                foreach (var fileInfo in versionInfo.files)
                {
                    if (!File.Exists(fileInfo.path))
                    {
                        needsUpdate = true;
                        break;
                    }
                }

                if (localVersion != versionInfo.version || needsUpdate)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при проверке обновлений: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates version.txt holding VERSION on first run, so a fresh install reports 1.0.0 and
        /// updates only if the manifest differs or files are missing.
        /// </summary>
        private string ReadLocalVersion()
        {
            try
            {
                string versionPath = Path.Combine(Environment.CurrentDirectory, "version.txt");
                string directoryPath = Path.GetDirectoryName(versionPath);

                // Проверяем и создаем директорию, если её нет
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Если файла нет, создаем его с версией по умолчанию
                if (!File.Exists(versionPath))
                {
                    File.WriteAllText(versionPath, VERSION);
                }

                // Trimming drops a trailing newline, so a file holding "1.0.1" followed by a line
                // break equals a manifest version of "1.0.1".
                return File.ReadAllText(versionPath).Trim();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при работе с файлом версии: {ex.Message}", "ZenreDor");
                return VERSION; // Возвращаем текущую версию в случае ошибки
            }
        }

        /// <summary>
        /// Errors are only shown, so the update still goes on to restart, and the next check sees
        /// the old version again.
        /// </summary>
        private void UpdateLocalVersion(string newVersion)
        {
            try
            {
                string versionPath = Path.Combine(Environment.CurrentDirectory, "version.txt");
                string directoryPath = Path.GetDirectoryName(versionPath);

                // Проверяем и создаем директорию, если её нет
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Записываем новую версию
                File.WriteAllText(versionPath, newVersion);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при обновлении версии: {ex.Message}", "ZenreDor");
            }
        }

        /// <summary>
        /// Buffers the whole response in memory before writing, and rethrows any failure as a plain
        /// Exception whose message carries the URL.
        /// </summary>
        private async Task DownloadFile(string fileUrl, string destinationPath)
        {
            try
            {
                byte[] fileData = await client.GetByteArrayAsync(fileUrl);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)); // Создаем родительскую папку
                using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    await fileStream.WriteAsync(fileData, 0, fileData.Length);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка скачивания {fileUrl}: {ex.Message}");
            }
        }

        /// <summary>
        /// Streams each selected file to disk in 8 KB chunks, refreshing the speed and size labels
        /// at most every 100 ms, then records the version, shows the done text for a second and
        /// restarts the executable.
        /// </summary>
        private async Task DownloadAndInstallUpdate()
        {
            try
            {
                UpdateInfo.Visibility = Visibility.Visible;
                var response = await client.GetStringAsync(UPDATE_URL);
                var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(response);
                long totalBytes = 0;
                DateTime startTime = DateTime.Now;
                DateTime lastUpdate = startTime;
                long lastBytes = 0;
                string localVersion = ReadLocalVersion();

                foreach (var fileInfo in versionInfo.files)
                {
                    // With local 1.0.0 and remote 1.0.1, every non-launcher file is replaced,
                    // while an existing launcher file is kept; with equal versions, only missing
                    // files are fetched.
                    if (!File.Exists(fileInfo.path) || (localVersion != versionInfo.version && !fileInfo.isLauncher))
                    {
                        // ResponseHeadersRead returns once headers arrive so the body can be
                        // streamed; a failing status code throws and aborts the whole update
                        // through the catch below.
                        var fileResponse = await client.GetAsync(fileInfo.url, HttpCompletionOption.ResponseHeadersRead);
                        fileResponse.EnsureSuccessStatusCode();
                        long totalBytesForFile = fileResponse.Content.Headers.ContentLength ?? 0;
                        totalBytes += totalBytesForFile;
                        // Reset because totalBytesRead restarts at zero for each file; a count
                        // left from the previous file would make the first speed delta negative.
                        lastBytes = 0;

                        // Создаем родительскую папку
                        string parentDirectory = Path.GetDirectoryName(fileInfo.path);
                        // Skipped for a bare file name, whose directory part is empty and would
                        // make CreateDirectory throw.
                        if (!string.IsNullOrEmpty(parentDirectory))
                        {
                            Directory.CreateDirectory(parentDirectory);
                        }

                        using (var stream = await fileResponse.Content.ReadAsStreamAsync())
                        {
                            using (var fileStream = new FileStream(fileInfo.path, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                            {
                                byte[] buffer = new byte[8192];
                                int bytesRead;
                                long totalBytesRead = 0;

                                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                                    totalBytesRead += bytesRead;

                                    // Обновляем скорость загрузки и размер каждые 100 мс
                                    DateTime now = DateTime.Now;
                                    // lastUpdate carries across files, so the 100 ms throttle
                                    // spans the whole update, not each file.
                                    if ((now - lastUpdate).TotalMilliseconds >= 100)
                                    {
                                        // Bytes since the last refresh over elapsed time: 307,200
                                        // bytes in 0.15 s gives 2,048,000 B/s, above 1,048,576, so
                                        // it shows as 1.95 MB/s.
                                        double speed = (totalBytesRead - lastBytes) / (now - lastUpdate).TotalSeconds;
                                        string speedText = speed > 1024 * 1024
                                            ? $"{speed / (1024 * 1024):F2} MB/s"
                                            : $"{speed / 1024:F2} KB/s";

                                        // Counts the current file only, not the total across
                                        // files.
                                        double totalMB = totalBytesRead / (1024.0 * 1024.0);
                                        // The dispatcher runs the label writes on the UI thread.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            DownloadSpeed.Text = speedText;
                                            DownloadSize.Text = $"{totalMB:F2} MB";
                                        });

                                        lastUpdate = now;
                                        lastBytes = totalBytesRead;
                                    }
                                }
                            }
                        }
                    }
                }

                UpdateLocalVersion(versionInfo.version);
                TextBlock_Update.Text = "Готово!";
                await Task.Delay(1000);
                var startInfo = new ProcessStartInfo();
                // Starting this executable's own path launches a second instance, and Shutdown
                // then ends this one so the new copy runs with the freshly written files.
                startInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Restores the start button and its text so the user can retry.
                UpdateInfo.Visibility = Visibility.Hidden;
                Button_StartGame.Visibility = Visibility.Visible;
                Button_StartGame.IsEnabled = true;
                TextBlock_StartGame.Text = "Играть";
                MessageBox.Show($"Ошибка при установке обновления: {ex.Message}");
            }
        }

        /// <summary>
        /// Both hover handlers check the sender, so any other element raising them leaves the text
        /// color unchanged.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender == Button_StartGame) TextBlock_StartGame.Foreground = new SolidColorBrush(Colors.LightGray);
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender == Button_StartGame) TextBlock_StartGame.Foreground = new SolidColorBrush(Colors.White);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Проверка обновлений запускается только при нажатии Button_StartGame
        }

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Environment.Exit ends the process at once with exit code 0, without the window's normal
        /// close sequence.
        /// </summary>
        private void Ellipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// The button stays disabled through checking and downloading so a second click cannot
        /// start a parallel run; it is re-enabled by the missing-executable branch or the update's
        /// error handler.
        /// </summary>
        private async void Button_StartGame_Click(object sender, RoutedEventArgs e)
        {
            Button_StartGame.IsEnabled = false;
            bool hasUpdate = await CheckForUpdates();
            if (hasUpdate)
            {
                Button_StartGame.Visibility = Visibility.Hidden;
                UpdateInfo.Visibility = Visibility.Visible;
                await DownloadAndInstallUpdate();
            }
            else
            {
                // Resolved against the current directory, the same base used for version.txt and
                // relative manifest paths.
                if (File.Exists(Environment.CurrentDirectory + "\\RustClient.exe"))
                {
                    var startArguments = @"-logfile Rust.log -show-screen-selector";
                    var gameProcess = new Process()
                    {
                        StartInfo =
                        {
                            Arguments = startArguments,
                            FileName = Environment.CurrentDirectory + "\\RustClient.exe"
                        }
                    };
                    gameProcess.Start();
                    Close();
                }
                else
                {
                    MessageBox.Show("Файл запуска игры отсутствует", "ZenreDor");
                    Button_StartGame.IsEnabled = true;
                    TextBlock_StartGame.Text = "Играть";
                }
            }
        }

        private void Discord_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each of the three link handlers only hands a fixed web address to Process.Start.
            Process.Start("https://discord.gg/YOUR_DISCORD_INVITE");
        }

        private void VK_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://vk.com/YOUR_VK_GROUP");
        }

        private void Shop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://YOUR_SHOP_URL");
        }
    }
}
