/*
 * Checks for component updates and, if the user agrees, runs the updater while a progress dialog
 * is shown. The check is queued on the UI dispatcher. It reads the persisted settings unless
 * forced, queries available updates, prompts with a ContentDialog, and on acceptance runs the
 * updater on the thread pool. Because the awaits use ConfigureAwait(false) and may resume off the
 * UI thread, every dialog is created, shown or hidden through DispatcherQueue.TryEnqueue. All
 * failures are logged or shown in a dialog, never thrown to the caller.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SyreTo.Winui3.Utilities
{
    public class UpdateManager
    {
        public static void CheckForUpdates(DispatcherQueue DispatcherQueue, XamlRoot xamlRoot, bool force = false)
        {
            // Low priority lets pending higher-priority UI work, such as rendering, go first. The
            // TryEnqueue result is discarded, so if the queue does not accept the work, no check
            // happens and nothing is logged.
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
            {
                try
                {
                    App.LogMessage("ShellPage: Rendering complete - starting update check");

                    // Respect user setting unless the check has been forced.
                    if (!force)
                    {
                        try
                        {
                            // Use the shared static loader so we don't require DI to expose
                            // the LiveGallerySettingsService concrete registration.
                            var persisted = await Core.Services.LiveGallerySettingsService.LoadSettingsFromDiskAsync().ConfigureAwait(false);
                            // Missing settings (null) let the check proceed; only an explicit
                            // false for CheckForUpdatesOnStartup skips it.
                            if (persisted != null && !persisted.CheckForUpdatesOnStartup)
                            {
                                App.LogMessage("UpdateManager: Auto update checks are disabled in settings; skipping check.");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An unreadable settings file does not block the check; it falls
                            // through to the update query.
                            App.LogMessage($"UpdateManager: Failed to read persisted settings; proceeding with update check. Error: {ex.Message}");
                        }
                    }
                    try
                    {
                        var products = await Services.UpdateService.GetAvailableUpdatesAsync().ConfigureAwait(false);
                        // A null or empty result both count as no updates.
                        if (products is not null && products.Count > 0)
                        {
                            // Each product appears on its own line, using the friendly name when
                            // present: one with ExeFriendlyName "Viewer" and one with an empty
                            // friendly name and Name "Core" give "Viewer" and "Core" on two lines.
                            var names = string.Join(Environment.NewLine, products.Select(u => string.IsNullOrEmpty(u.ExeFriendlyName) ? u.Name : u.ExeFriendlyName));
                            // Re-enqueued because the ConfigureAwait(false) continuation above may
                            // be on a pool thread, and ContentDialog must be created and shown on
                            // the UI thread.
                            DispatcherQueue.TryEnqueue(async () =>
                            {
                                try
                                {
                                    var dlg = new ContentDialog
                                    {
                                        Title = "Updates available",
                                        Content = $"The following components have updates: {Environment.NewLine}{names}{Environment.NewLine}Would you like to download and install them now?",
                                        PrimaryButtonText = "Update now",
                                        CloseButtonText = "Later",
                                        XamlRoot = xamlRoot
                                    };

                                    var result = await dlg.ShowAsync();
                                    if (result == ContentDialogResult.Primary)
                                    {
                                        // Show a blocking progress dialog while the updater runs
                                        var progressDlg = CreateProgressDialog(xamlRoot);
                                        // The progress dialog's ShowAsync task is kept and not
                                        // awaited yet, because awaiting it first would wait for
                                        // the dialog to close before the updater even starts. The
                                        // Close button dismisses only the dialog; the updater
                                        // keeps running, since nothing cancels it.
                                        try
                                        {
                                            // show non-blocking (we'll await background work separately)
                                            var dlgTask = progressDlg.ShowAsync().AsTask();

                                            // Run updater work on background thread to avoid blocking the UI
                                            await Task.Run(async () =>
                                            {
                                                try
                                                {
                                                    App.LogMessage("User accepted update - starting InstallOrUpdate");
                                                    var installer = new SyreTo.Installer.Core.InstallerManager();
                                                    // The call returns its result directly rather than a
                                                    // task, which is why it is wrapped in Task.Run to
                                                    // keep the UI thread responsive.
                                                    var result = installer.CallUpdaterService();

                                                    // The title depends only on IsSuccessful; the
                                                    // details are the result's Messages joined one per
                                                    // line.
                                                    var successMsg = result.IsSuccessful
                                                        ? "Updater Service installed successfully."
                                                        : "Updater Service update encountered issues.";
                                                    var messages = string.Join(Environment.NewLine, result.Messages);

                                                    // Marshal results back to the UI thread and hide the progress dialog
                                                    DispatcherQueue.TryEnqueue(async () =>
                                                    {
                                                        // The progress dialog is hidden before the result
                                                        // dialog is shown, because WinUI allows only one
                                                        // open ContentDialog per window at a time. Errors
                                                        // from Hide, for example when the user already
                                                        // closed it, are swallowed.
                                                        try { progressDlg.Hide(); } catch { }
                                                        var resultDlg = new ContentDialog
                                                        {
                                                            Title = successMsg,
                                                            Content = messages,
                                                            CloseButtonText = "OK",
                                                            XamlRoot = xamlRoot
                                                        };
                                                        await resultDlg.ShowAsync();
                                                    });
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Only the exception message is logged and shown;
                                                    // the stack trace is dropped.
                                                    App.LogMessage($"InstallOrUpdate failed: {ex.Message}");
                                                    DispatcherQueue.TryEnqueue(async () =>
                                                    {
                                                        try { progressDlg.Hide(); } catch { }
                                                        var errDlg = new ContentDialog
                                                        {
                                                            Title = "Update failed",
                                                            Content = ex.Message,
                                                            CloseButtonText = "OK",
                                                            XamlRoot = xamlRoot
                                                        };
                                                        await errDlg.ShowAsync();
                                                    });
                                                }
                                            }).ConfigureAwait(false);

                                            // ensure the dialog remains open until work completes; dialog will be hidden by the background continuation
                                            try { await dlgTask.ConfigureAwait(false); } catch { }

                                        }
                                        finally
                                        {
                                            // Runs even when showing the dialog or starting the
                                            // work throws, so the progress dialog is not left
                                            // open; hiding an already hidden dialog is tolerated
                                            // by the empty catch.
                                            try { progressDlg?.Hide(); } catch { }
                                        }

                                    } //User chose to update
                                }
                                catch (Exception ex)
                                {
                                    // Covers failures anywhere in the prompt and update path on
                                    // the UI thread, including exceptions thrown while showing the
                                    // dialogs.
                                    App.LogMessage($"Failed to show update dialog: {ex.Message}");
                                }
                            });
                        }
                        else
                        {
                            App.LogMessage("No updates found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogMessage($"Update check failed: {ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // Last-resort catch so that no exception escapes the dispatcher callback.
                    App.LogMessage($"Background update task failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Builds the progress dialog without showing it: wrapping text above an indeterminate bar,
        /// with the primary and secondary buttons disabled so Close is the only button. The caller
        /// is responsible for showing and hiding it.
        /// </summary>
        private static ContentDialog CreateProgressDialog(XamlRoot xamlRoot)
        {
            var progress = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 8,
                Margin = new Thickness(0, 6, 0, 6)
            };

            var text = new TextBlock
            {
                Text = "Downloading and installing updates. This may take a few minutes...",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6)
            };

            var panel = new StackPanel { Orientation = Orientation.Vertical };
            panel.Children.Add(text);
            panel.Children.Add(progress);

            var dlg = new ContentDialog
            {
                Title = "Updating...",
                Content = panel,
                CloseButtonText = "Close",
                XamlRoot = xamlRoot,
                IsPrimaryButtonEnabled = false,
                IsSecondaryButtonEnabled = false
            };

            return dlg;
        }
    }
}
