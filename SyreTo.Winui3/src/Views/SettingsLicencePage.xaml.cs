using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views
{
    /// <summary>
    /// Page content for the Licence management section within the Settings window.
    ///
    /// Displays the current licence type, expiry date, image limit, formats, and
    /// allows the user to install a new licence file (.lic) via a file picker.
    /// Licence loading is async; the UI shows a progress ring until the state
    /// is resolved.
    /// </summary>
    public sealed partial class SettingsLicencePage : Page
    {
        // ── Fields ──────────────────────────────────────────────────────────

        private readonly Core.Interfaces.ILicenseService      _licenceService;
        /// <summary>
        /// Stays null until the first load completes; every display property falls back to "N/A",
        /// "Unknown" or false while it is null.
        /// </summary>
        private          Core.Models.LicenseInfo              _licenceInfo;

        // ── Public properties ───────────────────────────────────────────────

        /// <summary>
        /// True when the page has finished loading the licence state and the
        /// main content is ready to display.
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>Human-readable licence type string (e.g. "Pro", "Free").</summary>
        public string LicenceType =>
            _licenceInfo?.LicenseType ?? "Unknown";

        /// <summary>Formatted expiry date; "No expiry" for perpetual licences.</summary>
        public string LicenceExpiry
        {
            get
            {
                if (_licenceInfo is null) return "N/A";
                // DateTime.MaxValue marks a licence with no expiry date, so it is tested before
                // formatting.
                return _licenceInfo.Expiry == DateTime.MaxValue
                    ? "No expiry"
                    : _licenceInfo.Expiry.ToString("d MMMM yyyy");
            }
        }

        /// <summary>Image limit, e.g. "100 images".</summary>
        public string ImageLimitText
        {
            get
            {
                if (_licenceInfo is null) return "N/A";
                // N0 adds group separators with no decimals, so 1500 shows as "1,500 images" under
                // an English culture.
                return $"{_licenceInfo.ImageLimit:N0} images";
            }
        }

        /// <summary>Comma-separated list of supported image formats.</summary>
        public string SupportedFormatsText
            => _licenceInfo?.SupportedFormats?.Count > 0
                ? string.Join(", ", _licenceInfo.SupportedFormats)
                : "N/A";

        /// <summary>True when the licence is expired and the banner should be shown.</summary>
        public bool IsExpiredVisible
            => _licenceInfo?.IsExpired ?? false;

        /// <summary>
        /// Badge colour: dark green for a valid Pro licence, dark grey for
        /// everything else.
        /// </summary>
        public Microsoft.UI.Xaml.Media.Brush LicenceTypeBadgeBrush
        {
            get
            {
                // The lifted null check makes this false when no licence is loaded: a null
                // IsExpired negates to null, which is not equal to true.
                if (_licenceInfo?.LicenseType == "Pro" && !_licenceInfo?.IsExpired == true)
                {
                    return new Microsoft.UI.Xaml.Media.SolidColorBrush(
                        Windows.UI.Color.FromArgb(255, 16, 124, 16));   // dark green
                }
                return new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 100, 100, 100));     // dark grey
            }
        }

        // ── Loading state ───────────────────────────────────────────────────

        public bool IsLoading { get; private set; } = true;

        // ── Install state ────────────────────────────────────────────────────

        /// <summary>Human-readable install result shown below the install button.</summary>
        public string InstallStatus { get; private set; } = string.Empty;

        // ── Constructor ─────────────────────────────────────────────────────

        public SettingsLicencePage()
        {
            // The service is resolved before InitializeComponent so that it is already set when
            // the page's handlers run.
            _licenceService = App.GetService<Core.Interfaces.ILicenseService>();
            InitializeComponent();

            Loaded += SettingsLicencePage_Loaded;
        }

        private void SettingsLicencePage_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Loaded handlers return void, so the task is discarded and the load runs without
            // blocking the event.
            _ = LoadLicenceAsync();
        }

        // ── Async load ──────────────────────────────────────────────────────

        /// <summary>
        /// Loads the licence state asynchronously.
        /// Sets IsLoading=false when data is ready so the XAML progress ring
        /// is hidden and the main content is shown.
        /// </summary>
        private async Task LoadLicenceAsync()
        {
            IsLoading = true;
            IsLoaded  = false;
            // The x:Bind bindings on this page are one-time, so every state change needs
            // Bindings.Update to reach the UI.
            Bindings.Update();

            var info = await _licenceService.LoadLicenceAsync().ConfigureAwait(false);

            _licenceInfo = info;
            // The await above uses ConfigureAwait(false), so this code may run off the UI thread;
            // Bindings.Update must run on the dispatcher, so the state flip is queued there.
            DispatcherQueue.TryEnqueue(() =>
            {
                IsLoading = false;
                IsLoaded  = true;
                Bindings.Update();
            });
        }

        // ── Handlers ────────────────────────────────────────────────────────

        /// <summary>
        /// Opens a file picker so the user can select a .lic file.
        /// The file is then copied to the canonical licence path and the
        /// licence state is reloaded from disk.
        /// </summary>
        private async void OnInstallLicenceClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    FileTypeFilter =
                    {
                        ".lic"
                    },
                    SuggestedStartLocation =
                        Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
                };

                // WinUI 3 requires the window handle to be injected before
                // presenting the picker.  Access the window via App.MainWindow.
                var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);

                var file = await picker.PickSingleFileAsync();

                // PickSingleFileAsync returns null when the user cancels the picker.
                if (file is null)
                {
                    InstallStatus = "No file selected.";
                    Bindings.Update();
                    return;
                }

                // Copy the selected file to the canonical licence path.
                var destPath = Core.Services.LicenseService.GetLicenseFilePath();
                // The source stream is disposed before the reload, so the copied file is complete
                // and closed when the service reads it.
                using (var src = await file.OpenStreamForReadAsync())
                using (var dst = new System.IO.FileStream(
                    destPath,
                    System.IO.FileMode.Create,
                    System.IO.FileAccess.Write))
                {
                    await src.CopyToAsync(dst);
                }

                // Reload the licence state from disk.
                InstallStatus = "Licence file installed. Reloading…";
                Bindings.Update();

                // Resets the page to its loading state, hiding the main content, until the new
                // licence has been read.
                await LoadLicenceAsync();

                // Queued after the reload's own dispatcher update, so the success message replaces
                // the "Reloading…" text only after the licence fields have refreshed.
                DispatcherQueue.TryEnqueue(() =>
                {
                    InstallStatus = "Licence activated successfully.";
                    Bindings.Update();
                });
            }
            catch (Exception ex)
            {
                // This catch covers the picker, the copy and the reload, so any failure shows up
                // in the status text instead of escaping the async void handler.
                InstallStatus = $"Failed to install licence: {ex.Message}";
                Bindings.Update();
            }
        }
    }
}
