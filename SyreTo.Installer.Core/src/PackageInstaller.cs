/*
 * Installs a zip package by merging its contents into an install folder, either after downloading
 * it over HTTP or from a local file. Both public methods use a fresh GUID-named folder under the
 * system temp directory. There they optionally check a SHA-256 hex digest and extract the archive,
 * then CopyDirectory copies the tree into the target. Same-named files are overwritten and other
 * existing files are left in place.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace SyreTo.Installer.Core;

public static class PackageInstaller
{
    /// <summary>Download the package zip from <paramref name="url"/> and extract into <paramref name="installFolder"/>.
    /// If expectedSha256 is provided it will verify the downloaded file.</summary>
    public static async Task<bool> DownloadAndInstallAsync(string url, string expectedSha256, string installFolder, IProgress<int>? progress = null)
    {
        var temp = Path.Combine(Path.GetTempPath(), "LiveGalleryInstaller", Guid.NewGuid().ToString());
        Directory.CreateDirectory(temp);
        var zipPath = Path.Combine(temp, "package.zip");

        using var client = new HttpClient();
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk instead
        // of buffered. A non-success status makes EnsureSuccessStatusCode throw
        // HttpRequestException, so HTTP errors propagate rather than returning false.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await response.Content.CopyToAsync(fs).ConfigureAwait(false);
            // The file is opened with FileShare.None, so it must be closed before the hash pass
            // and extraction reopen it.
            fs.Close();

            if (!string.IsNullOrEmpty(expectedSha256))
            {
                using var sha = SHA256.Create();
                using var zipStream = File.OpenRead(zipPath);
                var hash = sha.ComputeHash(zipStream);
                // Both digests become lowercase hex without dashes: bytes AB 01 give "ab01", so an
                // expected value of "AB-01" still matches. A null or empty expected value skips
                // the check.
                var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                var expected = expectedSha256.Replace("-", string.Empty).ToLowerInvariant();
                if (hex != expected) return false;
            }

            // Extract
            var extractTo = Path.Combine(temp, "extract");
            Directory.CreateDirectory(extractTo);
            // extractTo was just created, so no leftover files from earlier runs are in the way.
            ZipFile.ExtractToDirectory(zipPath, extractTo);

            // Copy files from extractTo into the install folder
            CopyDirectory(extractTo, installFolder);

            // cleanup temp
            try { Directory.Delete(temp, true); } catch (Exception) { }

            return true;
        }
    }

    /// <summary>Install from a local zip file (offline install). Verifies SHA if provided.</summary>
    public static bool InstallFromZip(string zipPath, string expectedSha256, string installFolder)
    {
        if (!File.Exists(zipPath)) return false;

        // Optional integrity check
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            try
            {
                using var fs = File.OpenRead(zipPath);
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(fs);
                var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                // Any error while opening or hashing the file also yields false through the catch
                // below.
                if (hex != expectedSha256.Replace("-", string.Empty).ToLowerInvariant())
                    return false;
            }
            catch { return false; }
        }

        var temp = Path.Combine(Path.GetTempPath(), "LiveGalleryInstaller", Guid.NewGuid().ToString());
        Directory.CreateDirectory(temp);
        var extractTo = Path.Combine(temp, "extract");
        Directory.CreateDirectory(extractTo);

        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractTo);
            // Copy files from extractTo into the install folder
            CopyDirectory(extractTo, installFolder);

            // cleanup temp
            try { Directory.Delete(temp, true); } catch { }

            return true;
        }
        catch
        {
            // A failed extraction or copy removes the temp folder and reports false; files already
            // copied into installFolder stay there.
            try { Directory.Delete(temp, true); } catch { }
            return false;
        }
    }
    static void CopyDirectory(string sourceDirName, string destDirName)
    {
        var dir = new DirectoryInfo(sourceDirName);
        // A missing source copies nothing and returns without error.
        if (!dir.Exists) return;

        // Subdirectories are listed before the destination is created, so a destination that this
        // call creates inside the source is not in the list and is not recursed into.
        DirectoryInfo[] dirs = dir.GetDirectories();
        Directory.CreateDirectory(destDirName);

        // Copy files
        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDirName, file.Name);
            file.CopyTo(targetFilePath, true);
        }

        // Recursively copy subdirectories
        foreach (DirectoryInfo subDir in dirs)
        {
            string newDestDirName = Path.Combine(destDirName, subDir.Name);
            CopyDirectory(subDir.FullName, newDestDirName);
        }
    }
}
