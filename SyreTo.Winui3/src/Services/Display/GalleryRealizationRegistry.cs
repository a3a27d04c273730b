/*
 * Tracks which realized UI element currently shows which gallery row, both by row index and by row
 * identity key. Four dictionaries are kept in step: two map index and key to an element, and two
 * map each element back to its index and identity. Every registration first evicts any older
 * mapping that would collide, so each index, key and element appears at most once. Elements can be
 * dropped singly, dropped in bulk when they are no longer realized, or all cleared at once.
 */
using SyreTo.Core.Models.Gallery;
using Microsoft.UI.Xaml;

namespace SyreTo.Winui3.Services.Display;

internal sealed class GalleryRealizationRegistry
{
    /// <summary>
    /// The forward maps (index and key to element) and reverse maps (element to index and identity)
    /// are always written and removed together by the methods below.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> elementByIndex = [];
    private readonly Dictionary<string, FrameworkElement> elementByIdentity = new(StringComparer.Ordinal);
    private readonly Dictionary<FrameworkElement, int> indexByElement = [];
    private readonly Dictionary<FrameworkElement, GalleryRowIdentity> identityByElement = [];

    /// <summary>
    /// Incremented on every full clear, so a value read before InvalidateAndClear differs from any
    /// value read after it.
    /// </summary>
    internal int Generation { get; private set; }

    internal int Count => this.elementByIndex.Count;

    internal void RegisterRealizedElement(
        int rowIndex,
        IGalleryRow row,
        FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(element);

        // Registering an element again at the same index is a no-op, and its stored identity is
        // kept as is; at a new index, its old entries are removed first.
        if (this.indexByElement.TryGetValue(element, out int previousIndex))
        {
            if (previousIndex == rowIndex)
                return;

            UnregisterElement(element);
        }

        // Evicting whatever element held this index, and below whatever held this identity key,
        // keeps all four maps one-to-one. Example: if A moves from index 3 to 5, A's index-3
        // entries go, then the element at 5 goes.
        if (this.elementByIndex.TryGetValue(rowIndex, out FrameworkElement? previousElement))
            UnregisterElement(previousElement);

        GalleryRowIdentity identity = GalleryRowIdentity.Create(row, rowIndex);
        if (this.elementByIdentity.TryGetValue(identity.Key, out FrameworkElement? previousIdentityElement))
            UnregisterElement(previousIdentityElement);

        this.elementByIndex[rowIndex] = element;
        this.elementByIdentity[identity.Key] = element;
        this.indexByElement[element] = rowIndex;
        this.identityByElement[element] = identity;
    }

    internal bool TryGetElementByIndex(int rowIndex, out FrameworkElement? element)
    {
        bool found = this.elementByIndex.TryGetValue(rowIndex, out FrameworkElement? mapped);
        element = found ? mapped : null;
        return found;
    }

    internal bool TryGetElementByIdentity(string identityKey, out FrameworkElement? element)
    {
        // Null, empty or whitespace keys are treated as not found rather than looked up.
        if (string.IsNullOrWhiteSpace(identityKey))
        {
            element = null;
            return false;
        }

        bool found = elementByIdentity.TryGetValue(identityKey, out FrameworkElement? mapped);
        element = found ? mapped : null;
        return found;
    }

    internal bool TryGetIdentityForElement(
        FrameworkElement element,
        out GalleryRowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(element);
        return this.identityByElement.TryGetValue(element, out identity);
    }

    internal bool UnregisterElement(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // An element is removed from each pair of maps where it is found; false means it was not
        // registered at all.
        bool removedByIndex = this.indexByElement.TryGetValue(element, out int rowIndex);
        bool removedByIdentity = this.identityByElement.TryGetValue(element, out GalleryRowIdentity identity);

        if (!removedByIndex && !removedByIdentity)
            return false;

        if (removedByIndex)
        {
            this.elementByIndex.Remove(rowIndex);
            this.indexByElement.Remove(element);
        }

        if (removedByIdentity)
        {
            this.elementByIdentity.Remove(identity.Key);
            this.identityByElement.Remove(element);
        }

        return true;
    }

    internal int UnregisterMissingElements(ISet<FrameworkElement> currentlyRealizedElements)
    {
        ArgumentNullException.ThrowIfNull(currentlyRealizedElements);

        // Matches are collected first and removed afterward, because UnregisterElement changes
        // indexByElement and the dictionary cannot be changed while it is being enumerated.
        var removeElements = new List<FrameworkElement>();
        foreach ((FrameworkElement element, _) in this.indexByElement)
        {
            if (!currentlyRealizedElements.Contains(element))
                removeElements.Add(element);
        }

        int removedCount = 0;
        foreach (FrameworkElement element in removeElements)
        {
            if (UnregisterElement(element))
                removedCount++;
        }

        return removedCount;
    }

    internal void InvalidateAndClear()
    {
        this.Generation++;
        this.elementByIndex.Clear();
        this.elementByIdentity.Clear();
        this.indexByElement.Clear();
        this.identityByElement.Clear();
    }
}
