using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using SyreTo.Core.Models;

namespace SyreTo.Core.DataBase;

/// <summary>
/// The shapes in which the front end's screens call the database service.
/// </summary>
public partial class DatabaseService
{
    /// <summary>Feeds StreamLibraryStatsAsync's channel from the incremental statistics queries.</summary>
    private Task StreamLibraryStatsCoreAsync(ChannelWriter<LibraryStatsPatch> writer, CancellationToken cancellationToken)
        => GetLibraryStatsIncrementallyAsync(patch => writer.WriteAsync(patch, cancellationToken).AsTask(), cancellationToken);

    /// <summary>
    /// Renames a tag, keeping its description, metadata and type: <paramref name="tagType"/> is taken
    /// for the tag screen's call shape only, as a tag's type is not mutable from the editor UI.
    /// </summary>
    /// <returns>False when no tag has the id, or another tag already has the name.</returns>
    public async Task<bool> UpdateTagAsync(int tagId, string name, TagType? tagType, CancellationToken cancellationToken = default)
    {
        TagEntity? tag;
        await using (var context = _dbContextFactory.CreateDbContext())
            tag = await context.Tags.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tagId, cancellationToken).ConfigureAwait(false);
        return tag is not null
            && await UpdateTagAsync(tagId, name, tag.Description, tag.Metadata, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Creates a tag with the parameter names the gallery's tag dialog uses.</summary>
    public Task<TagEntity?> TryCreateTagAsync(string name, TagType type, TagDesignation designation)
        => TryCreateTagAsync(name, tagType: type, designation: designation, description: null);

    /// <summary>Merges every listed person other than the target into the target (faces move, the others go).</summary>
    public async Task<bool> MergePeopleOptimizedAsync(int[] personIds, int targetPersonId, CancellationToken cancellationToken = default)
    {
        foreach (var personId in personIds.Distinct().Where(id => id != targetPersonId))
            await MergePersonsAsync(personId, targetPersonId, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
