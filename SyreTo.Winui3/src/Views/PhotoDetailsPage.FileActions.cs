/*
 * Copies the current image to the clipboard as bitmap, storage item and path text when its
 * absolute path resolves to an existing file; otherwise it logs a warning and does nothing.
 * File-not-found and access-denied failures are logged as warnings and invalid-operation failures
 * as errors, while any other exception reaches the awaiting caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SyreTo.Core.Logging;
#pragma warning disable SA1124 // Do not use regions
namespace SyreTo.Winui3.Views;

public sealed partial class PhotoDetailsPage
{
    /// <summary>
    /// Copies the current image to the clipboard as bitmap, file and path text.
    /// </summary>
    private async Task CopyCurrentImageToClipboardAsync()
    {
        // The existence check runs first so that a missing file is skipped without a storage call.
        // The try block still catches the file disappearing between this check and the open.
        if (!TryGetAbsoluteCurrentImagePath(out var absoluteImagePath) || !File.Exists(absoluteImagePath))
        {
            LiveGalleryLogger.Instance?.LogWarning($"[PhotoDetailsPage] Ctrl+C copy skipped — file unavailable: {absoluteImagePath}", nameof(CopyCurrentImageToClipboardAsync));
            return;
        }

        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(absoluteImagePath);
            var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dataPackage.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            // The bitmap is a stream reference to the file itself, so the image is not decoded
            // here.
            dataPackage.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(file));
            dataPackage.SetStorageItems(new System.Collections.Generic.List<Windows.Storage.IStorageItem> { file });
            dataPackage.SetText(absoluteImagePath);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
            // Flush keeps the content on the clipboard after the app closes.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            LiveGalleryLogger.Instance?.LogInformation($"[PhotoDetailsPage] Copied image to clipboard via Ctrl+C: {absoluteImagePath}", nameof(CopyCurrentImageToClipboardAsync));
        }
        catch (FileNotFoundException ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"[PhotoDetailsPage] Ctrl+C copy failed (file not found): {ex.Message}", nameof(CopyCurrentImageToClipboardAsync));
        }
        catch (UnauthorizedAccessException ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"[PhotoDetailsPage] Ctrl+C copy failed (access denied): {ex.Message}", nameof(CopyCurrentImageToClipboardAsync));
        }
        catch (InvalidOperationException ex)
        {
            LiveGalleryLogger.Instance?.LogError($"[PhotoDetailsPage] Ctrl+C copy failed: {ex.Message}", nameof(CopyCurrentImageToClipboardAsync));
        }
    }
}
