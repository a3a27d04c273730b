/*
 * Gives consumers one place to reach the database service and settings.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;

namespace SyreTo.Core.Interfaces;

public interface ILiveGalleryManager
{
    DatabaseService DatabaseService { get; }
    LiveGallerySettings LiveGallerySettings { get; }
}
