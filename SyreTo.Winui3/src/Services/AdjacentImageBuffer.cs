using SyreTo.Core.Models;

namespace SyreTo.Winui3.Services;

/// <summary>
/// Holds the most recently loaded adjacent-image window and serves attractive-scroll
/// navigation by slicing from the cache rather than hitting the database every time the
/// user steps one image. Callers refill via <see cref="Replace"/> after a DB window load.
/// </summary>
internal sealed class AdjacentImageBuffer
{
    /// <summary>
    /// _before ends with the image nearest the centre, so TailSlice picks the closest left
    /// neighbours. _after starts with the nearest right neighbour, so HeadSlice does the same on
    /// that side.
    /// </summary>
    private List<ImageModel> _before = [];
    private List<ImageModel> _after = [];
    private ImageModel? _centre;
    private bool _isAtStart;
    private bool _isAtEnd;

    /// <summary>
    /// Replaces the buffer with a freshly loaded adjacency result and records the image that
    /// sits between <paramref name="result"/>.Before and <paramref name="result"/>.After.
    /// </summary>
    public void Replace(AdjacentImagesResult result, ImageModel centreImage)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The spreads copy the items into new lists, so later changes to the result's collections
        // leave the cached window unchanged.
        _before = [.. result.Before];
        _after = [.. result.After];
        _isAtStart = result.IsAtStart;
        _isAtEnd = result.IsAtEnd;
        // The centre image is the only field IsEmpty reads (through CentreImageId), so setting it
        // is what marks the buffer as holding data.
        _centre = centreImage;
    }

    /// <summary>
    /// Invalidates the buffer. Called when the gallery filter changes or after a refresh,
    /// so a subsequent attractive-scroll step will do a fresh DB load.
    /// </summary>
    public void Flush()
    {
        _before = [];
        _after = [];
        _centre = null;
        _isAtStart = false;
        _isAtEnd = false;
    }

    /// <summary>True when the buffer holds no usable data.</summary>
    public bool IsEmpty => CentreImageId is null;

    /// <summary>
    /// The Id of the image that was the centre of the most recently loaded window, or
    /// <see langword="null"/> if the buffer is empty.
    /// </summary>
    public int? CentreImageId => _centre?.Id;

    /// <summary>
    /// Tries to produce a new centred window for <paramref name="currentImageId"/> by
    /// slicing the cached buffer (no DB round-trip needed). Returns <see langword="null"/>
    /// when the required image is not in the buffer or would itself require an edge
    /// extension.
    /// </summary>
    /// <remarks>
    /// Three cases can be handled:
    /// <list type="number">
    /// <item>
    ///   <description>
    ///     <c>currentImageId == CentreImageId</c>: a simple tail-slice of <see cref="_before"/>
    ///     (and head-slice of <see cref="_after"/> for symmetry).
    ///   </description>
    /// </item>
    /// <item>
    ///   <description>
    ///     <c>currentImageId</c> is in <see cref="_after"/>: the caller's centre has shifted
    ///     rightward. We build the new before/after from: old-Before + old centre +
    ///     old-After[0..newCentreIndex-1] for the before side, and
    ///     old-After[newCentreIndex+1..] for the after side.
    ///   </description>
    /// </item>
    /// <item>
    ///   <description>
    ///     <c>currentImageId</c> is in <see cref="_before"/>: the caller's centre has shifted
    ///     leftward. We slice: old-Before[0..newCentreIndex-1] for the before side; and
    ///     old-Before[newCentreIndex+1..] + old centre + old-After for the after side.
    ///   </description>
    /// </item>
    /// </list>
    /// </remarks>
    public AdjacentImagesResult? TrySlice(int currentImageId, int sideCount)
    {
        if (IsEmpty)
            return null;

        // The centre image is matched by Id before either side list is searched.
        if (CentreImageId == currentImageId)
            return BuildSlice(currentImageId, sideCount);

        var afterIndex = FindIndexById(_after, currentImageId);
        if (afterIndex >= 0)
            return SliceAroundAfterIndex(afterIndex, sideCount);

        var beforeIndex = FindIndexById(_before, currentImageId);
        if (beforeIndex >= 0)
            return SliceAroundBeforeIndex(beforeIndex, sideCount);

        return null;
    }

    private AdjacentImagesResult? BuildSlice(int currentImageId, int sideCount)
    {
        var before = TailSlice(_before, sideCount);
        var after = HeadSlice(_after, sideCount);

        // A side is at its edge only if the loaded window already reached it. For example, with
        // sideCount 5 and 3 cached items, before holds all 3, and atStart follows the loaded window.
        var atStart = _isAtStart;
        var atEnd = _isAtEnd;

        // A short side that is not known to be an edge means the cache lacks neighbours. Returning
        // null sends the caller back to a database load.
        if (!atStart && before.Count < sideCount)
            return null;
        if (!atEnd && after.Count < sideCount)
            return null;

        return new AdjacentImagesResult
        {
            Before = before,
            After = after,
            IsAtStart = atStart,
            IsAtEnd = atEnd,
        };
    }

    private AdjacentImagesResult? SliceAroundAfterIndex(int afterIndex, int sideCount)
    {
        // Current centre is now one step right: everything before it (old _before + old centre + old _after[0..afterIndex-1]) is its new left side.
        var leftAll = new List<ImageModel>(_before.Count + 1 + afterIndex);
        leftAll.AddRange(_before);
        leftAll.Add(_centre!);
        leftAll.AddRange(_after.Take(afterIndex));
        // The items after the new centre: old _after[afterIndex+1..].
        var rightAll = _after.Skip(afterIndex + 1).ToList();

        // For example, with 5 items in _before, afterIndex 2 and sideCount 5, leftAll holds 8
        // items and before takes the last 5. rightAll then begins at _after[3].
        var before = TailSlice(leftAll, sideCount);
        var after = HeadSlice(rightAll, sideCount);

        var atStart = before.Count < sideCount && _isAtStart && afterIndex == 0;
        // The end is reported only if the loaded window had reached it and every remaining
        // right-side item fits within sideCount.
        var atEnd = _isAtEnd && after.Count < sideCount && after.Count == rightAll.Count;

        if (!atStart && before.Count < sideCount) return null;
        if (!atEnd && after.Count < sideCount) return null;

        return new AdjacentImagesResult { Before = before, After = after, IsAtStart = atStart, IsAtEnd = atEnd };
    }

    private AdjacentImagesResult? SliceAroundBeforeIndex(int beforeIndex, int sideCount)
    {
        // Current centre is one step left: everything up to old _before[0..beforeIndex-1] is its new left side.
        var leftAll = _before.Take(beforeIndex).ToList();
        // Items after the new centre: old _before[beforeIndex+1..], the old centre, then old _after.
        var rightAll = new List<ImageModel>(_before.Count - beforeIndex + 1 + _after.Count);
        // For example, with 5 items in _before and beforeIndex 3, rightAll holds _before[4], the
        // old centre, then all of _after.
        rightAll.AddRange(_before.Skip(beforeIndex + 1));
        rightAll.Add(_centre!);
        rightAll.AddRange(_after);

        var before = TailSlice(leftAll, sideCount);
        var after = HeadSlice(rightAll, sideCount);

        var atStart = _isAtStart && before.Count < sideCount && before.Count == leftAll.Count;
        var atEnd = after.Count < sideCount && _isAtEnd && beforeIndex == _before.Count - 1;

        if (!atStart && before.Count < sideCount) return null;
        if (!atEnd && after.Count < sideCount) return null;

        return new AdjacentImagesResult { Before = before, After = after, IsAtStart = atStart, IsAtEnd = atEnd };
    }

    private static int FindIndexById(List<ImageModel> list, int id)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i].Id == id) return i;
        // -1 marks an Id that is not in the list; TrySlice treats it as a miss.
        return -1;
    }

    private static List<ImageModel> TailSlice(List<ImageModel> list, int count)
    {
        // Math.Max keeps the start at 0 when the list is shorter than count, so the whole list is
        // returned.
        var start = Math.Max(0, list.Count - count);
        return list.Skip(start).ToList();
    }

    private static List<ImageModel> HeadSlice(List<ImageModel> list, int count)
        => list.Take(count).ToList();
}
