/*
 * Fetches live gallery settings through the service that the app's container supplies.
 */
using System.Threading.Tasks;
using SyreTo.Core.Configuration;
using SyreTo.Core.Services;
using SyreTo.Winui3;

public static class LiveGallerySettingsUtil
{
    public static async Task<LiveGallerySettings> GetLiveGallerySettingsAsync()
    {
        // The lookup runs on each call; this class caches nothing.
        var settingService = App.GetService<LiveGallerySettingsService>();
        return await settingService.LoadSettingsAsync();
    }
}
