/*
 * Shows the application's log output on a settings page, drawing on three sources: a bounded
 * in-memory spool fed by LiveGalleryLogger.LogAppended, a live list shown newest first, and the
 * tail of the newest log file on disk. The page subscribes to the logger on Loaded and
 * unsubscribes on Unloaded. Each logger event adds lines to the spool under a lock and, when live
 * streaming is on, posts them to the UI thread. The load button reads from the spool first and
 * reads the file only when the spool is empty. CombinedLogText, the text that gets copied, is
 * rebuilt from the live list when it has lines, otherwise from the loaded lines, and each state
 * change reaches the view through Bindings.Update.
 */
namespace SyreTo.Winui3.Views
{
    public sealed partial class SettingsLogsPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Number of lines the load button shows, taken from the end of the spool or of the file.
        /// </summary>
        private const int MaxLoadedLines = 100;
        /// <summary>
        /// Cap on LiveStreamLines; when it is exceeded, the oldest entries, which sit at the end of
        /// the list, are removed.
        /// </summary>
        private const int MaxLiveLines = 500;
        /// <summary>
        /// Cap on the in-memory spool; each enqueue past this count drops the oldest line.
        /// </summary>
        private const int MaxSpoolLines = 2000;
        /// <summary>
        /// Static, so a new page instance starts with the toggle state the last instance left
        /// behind.
        /// </summary>
        private static bool persistedLiveStreamingState;
        /// <summary>
        /// Keeps a repeated Loaded event from attaching OnLogAppended twice, which would spool
        /// every line twice.
        /// </summary>
        private bool isSpoolSubscribed;
        public global::SyreTo.Winui3.ViewModels.SettingsViewModel ViewModel { get; }
        public bool IsLiveStreaming { get; private set; }
        public bool IsOutputPaused { get; private set; }
        public string PauseButtonLabel => IsOutputPaused ? "Resume" : "Pause";

        /// <summary>
        /// Guards the spool, which is written on whatever thread raises LogAppended and read on the
        /// UI thread by the load button.
        /// </summary>
        private readonly object spoolLock = new();
        private readonly global::System.Collections.Generic.Queue<string> inMemoryLogSpool = new();

        public string LogDirectoryPath { get; private set; } = string.Empty;
        public string SelectedLogFilePath { get; private set; } = string.Empty;
        public string LoadStatusText { get; private set; } = "Ready.";
        public string CombinedLogText { get; private set; } = string.Empty;
        public global::System.Collections.ObjectModel.ObservableCollection<string> LatestFileLines { get; } = new();
        public global::System.Collections.ObjectModel.ObservableCollection<string> LiveStreamLines { get; } = new();

        public SettingsLogsPage()
        {
            ViewModel = global::SyreTo.Winui3.App.GetService<global::SyreTo.Winui3.ViewModels.SettingsViewModel>();
            this.InitializeComponent();
            RefreshLogDirectory();
            // Restores the live-stream choice from earlier instances; output always starts
            // unpaused.
            IsLiveStreaming = persistedLiveStreamingState;
            IsOutputPaused = false;

            this.Loaded += SettingsLogsPage_Loaded;
            this.Unloaded += SettingsLogsPage_Unloaded;
        }

        private void SettingsLogsPage_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            EnsureSpoolSubscription();
            RaiseViewStateChanged();
        }

        private void SettingsLogsPage_Unloaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ReleaseSpoolSubscription();
        }

        private void LiveStreamToggle_Checked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SetLiveStreaming(true);
        }

        private void LiveStreamToggle_Unchecked(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SetLiveStreaming(false);
        }

        private void SetLiveStreaming(bool enabled)
        {
            // Returning early skips the status text and binding refresh when the toggle reports
            // the state already in effect.
            if (IsLiveStreaming == enabled)
            {
                return;
            }

            IsLiveStreaming = enabled;
            LoadStatusText = enabled ? "Live stream is on." : "Live stream is off.";
            // Saving to the static field lets the choice carry over to the next page instance.
            persistedLiveStreamingState = enabled;
            RaiseViewStateChanged();
        }

        private void OnLogAppended(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            // Splitting on '\n' and then trimming '\r' in the loop handles both LF and CRLF
            // payloads.
            string[] lines = payload.Split('\n', global::System.StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return;
            }

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // The lock is taken per line, so a reader may see part of a multi-line payload.
                lock (spoolLock)
                {
                    inMemoryLogSpool.Enqueue(line);
                    // Trims from the front, e.g. with 2000 queued, adding one line drops the
                    // single oldest entry.
                    while (inMemoryLogSpool.Count > MaxSpoolLines)
                    {
                        inMemoryLogSpool.Dequeue();
                    }
                }
            }

            // The spool is filled even while live streaming is off, so the load button still has
            // recent lines to show.
            if (!IsLiveStreaming)
            {
                return;
            }

            // The observable collections are bound to UI, so they are changed only on the page's
            // dispatcher thread; the lambda reuses the already split lines and cleans them again.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                foreach (string rawLine in lines)
                {
                    string cleaned = rawLine.TrimEnd('\r');
                    if (string.IsNullOrWhiteSpace(cleaned))
                    {
                        continue;
                    }

                    // Inserting at index 0 keeps the newest line at the top; a payload of lines A,
                    // B ends with B above A.
                    LiveStreamLines.Insert(0, cleaned);
                    while (LiveStreamLines.Count > MaxLiveLines)
                    {
                        LiveStreamLines.RemoveAt(LiveStreamLines.Count - 1);
                    }
                }

                // While paused, lines still collect in LiveStreamLines but CombinedLogText stays
                // frozen until Resume rebuilds it.
                if (!IsOutputPaused)
                {
                    UpdateCombinedLogText();
                    RaiseViewStateChanged();
                }
            });
        }

        private void PauseOutput_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            IsOutputPaused = !IsOutputPaused;
            LoadStatusText = IsOutputPaused ? "Output paused." : "Output resumed.";
            // Resuming rebuilds the text at once so it catches up with lines that arrived during
            // the pause.
            if (!IsOutputPaused)
            {
                UpdateCombinedLogText();
            }

            RaiseViewStateChanged();
        }

        private void CopyToClipboard_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                var dataPackage = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                // Copies CombinedLogText, not the on-screen lists, so a paused view copies the
                // frozen text.
                dataPackage.SetText(CombinedLogText ?? string.Empty);
                global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                LoadStatusText = "Copied log output to clipboard.";
            }
            catch (global::System.Exception ex)
            {
                LoadStatusText = "Failed to copy logs: " + ex.Message;
            }

            RaiseViewStateChanged();
        }

        private void OpenLogFolder_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            RefreshLogDirectory();
            // The directory is re-read first so a changed logger configuration is picked up before
            // the existence check.
            if (string.IsNullOrWhiteSpace(LogDirectoryPath) || !global::System.IO.Directory.Exists(LogDirectoryPath))
            {
                LoadStatusText = "Log directory not found.";
                RaiseViewStateChanged();
                return;
            }

            try
            {
                _ = global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo()
                {
                    // The path is wrapped in quotes so a directory with spaces reaches explorer as
                    // one argument.
                    FileName = "explorer.exe",
                    Arguments = $"\"{LogDirectoryPath}\"",
                    UseShellExecute = true,
                });
                LoadStatusText = "Opened log folder.";
            }
            catch (global::System.Exception ex)
            {
                LoadStatusText = "Failed to open folder: " + ex.Message;
            }

            RaiseViewStateChanged();
        }

        private void LoadLatestLines_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            RefreshLogDirectory();
            LatestFileLines.Clear();

            // The spool takes priority: if this session has logged anything, the file on disk is
            // not read.
            var spoolLines = GetLatestLinesFromSpool(MaxLoadedLines);
            if (spoolLines.Count > 0)
            {
                for (int i = 0; i < spoolLines.Count; i++)
                {
                    LatestFileLines.Add(spoolLines[i]);
                }

                UpdateCombinedLogText();
                LoadStatusText = $"Loaded {spoolLines.Count} line(s) from in-memory spool.";
                SelectedLogFilePath = "Live in-memory spool (current session)";
                RaiseViewStateChanged();
                return;
            }

            if (string.IsNullOrWhiteSpace(LogDirectoryPath) || !global::System.IO.Directory.Exists(LogDirectoryPath))
            {
                LoadStatusText = "Log directory not found.";
                SelectedLogFilePath = string.Empty;
                RaiseViewStateChanged();
                return;
            }

            string latestFile = GetLatestLogFilePath(LogDirectoryPath);
            if (string.IsNullOrWhiteSpace(latestFile) || !global::System.IO.File.Exists(latestFile))
            {
                LoadStatusText = "No log file found.";
                SelectedLogFilePath = string.Empty;
                RaiseViewStateChanged();
                return;
            }

            // Set before reading, so a failed read still shows which file was tried.
            SelectedLogFilePath = latestFile;

            try
            {
                // Returns at most MaxLoadedLines lines, oldest first; a 30-line file yields all
                // 30.
                var lines = ReadLatestLinesFromFileIntoMemorySpool(latestFile, MaxLoadedLines);
                foreach (string line in lines)
                {
                    LatestFileLines.Add(line);
                }

                UpdateCombinedLogText();
                LoadStatusText = $"Loaded {lines.Count} line(s) from latest log memory copy.";
            }
            catch (global::System.Exception ex)
            {
                LoadStatusText = "Failed to read latest log: " + ex.Message;
            }

            RaiseViewStateChanged();
        }

        private void EnsureSpoolSubscription()
        {
            if (isSpoolSubscribed)
            {
                return;
            }

            global::SyreTo.Core.Logging.LiveGalleryLogger.LogAppended += OnLogAppended;
            isSpoolSubscribed = true;
        }

        private void ReleaseSpoolSubscription()
        {
            if (!isSpoolSubscribed)
            {
                return;
            }

            global::SyreTo.Core.Logging.LiveGalleryLogger.LogAppended -= OnLogAppended;
            isSpoolSubscribed = false;
        }

        private global::System.Collections.Generic.List<string> GetLatestLinesFromSpool(int maxLines)
        {
            var lines = new global::System.Collections.Generic.List<string>();
            lock (spoolLock)
            {
                if (inMemoryLogSpool.Count == 0)
                {
                    return lines;
                }

                // Skips all but the last maxLines entries, e.g. 2000 spooled and maxLines 100
                // skips 1900 and returns the newest 100 in queue order; with 40 spooled, Max(0,
                // -60) skips none.
                lines = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Skip(inMemoryLogSpool, global::System.Math.Max(0, inMemoryLogSpool.Count - maxLines)));
            }

            return lines;
        }

        private static global::System.Collections.Generic.List<string> ReadLatestLinesFromFileIntoMemorySpool(string filePath, int maxLines)
        {
            // Works as a sliding window over the file that keeps only the last maxLines lines.
            var lastLines = new global::System.Collections.Generic.Queue<string>(maxLines);

            // Sharing ReadWrite and Delete lets the file be opened while another handle still
            // writes to it.
            using var fileStream = new global::System.IO.FileStream(
                filePath,
                global::System.IO.FileMode.Open,
                global::System.IO.FileAccess.Read,
                global::System.IO.FileShare.ReadWrite | global::System.IO.FileShare.Delete);
            using var memory = new global::System.IO.MemoryStream();
            // The whole file is copied to memory before parsing, so lines are read from a fixed
            // snapshot.
            fileStream.CopyTo(memory);
            memory.Position = 0;

            using var reader = new global::System.IO.StreamReader(memory, detectEncodingFromByteOrderMarks: true);
            while (!reader.EndOfStream)
            {
                string? line = reader.ReadLine();
                if (line == null)
                {
                    continue;
                }

                if (lastLines.Count == maxLines)
                {
                    _ = lastLines.Dequeue();
                }

                lastLines.Enqueue(line);
            }

            return global::System.Linq.Enumerable.ToList(lastLines);
        }

        /// <summary>
        /// Uses the logger's configured directory when it is set and readable; a null
        /// configuration, a blank path or any exception falls through to the fixed default.
        /// </summary>
        private void RefreshLogDirectory()
        {
            try
            {
                var cfg = global::SyreTo.Core.Logging.LiveGalleryLogger.CurrentConfiguration;
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.LogDirectory))
                {
                    LogDirectoryPath = cfg.LogDirectory;
                    return;
                }
            }
            catch
            {
            }

            LogDirectoryPath = @"C:\SyreTo\Logs";
        }

        private static string? GetLatestLogFilePath(string directory)
        {
            try
            {
                // Only files matching SyreTo_*.log in the top directory are considered, not
                // subfolders.
                string[] files = global::System.IO.Directory.GetFiles(directory, "SyreTo_*.log", global::System.IO.SearchOption.TopDirectoryOnly);
                if (files.Length == 0)
                {
                    return null;
                }

                // Picks the file with the latest UTC write time; a missing directory, access error
                // or empty match all give null.
                return global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OrderByDescending(
                    files,
                    path => global::System.IO.File.GetLastWriteTimeUtc(path)));
            }
            catch
            {
                return null;
            }
        }

        private void RaiseViewStateChanged()
        {
            // Refreshes the page's x:Bind bindings so the view reads the current property values
            // after each change.
            Bindings.Update();
        }

        private void UpdateCombinedLogText()
        {
            // LiveStreamLines holds newest first, so it is reversed to give oldest-first text;
            // lines C, B, A become A, B, C joined with newlines. When the live list is empty, the
            // loaded lines are used as they are.
            var collection = LiveStreamLines.Count > 0
                ? global::System.Linq.Enumerable.Reverse(LiveStreamLines)
                : LatestFileLines;

            CombinedLogText = global::System.String.Join(global::System.Environment.NewLine, collection);
        }
    }
}
