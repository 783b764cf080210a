namespace KillerPDF.Controls;

/// <summary>
/// Cache key for the per-page link region map (link rects in screen-pixel space).
/// Holds weak references to the owner and entry so the cache does
/// not pin disposed docs/entries. The <see cref="Matches"/> comparator does all the
/// lifetime work.
/// </summary>
internal readonly record struct LinkCacheKey(int W, int H,
    System.WeakReference<object>? Owner, System.WeakReference<object> Entry,
    int? UnresolvedAt = null) {
    /// <summary>
    /// Build a key from the parameters the hit-test already has on hand.
    /// </summary>
    internal static LinkCacheKey For(int w, int h, object? owner, object entry,
        int? unresolvedAt = null)
        => new(w, h, owner is null ? null : new(owner), new(entry), unresolvedAt);

    /// <summary>
    /// True when the key was built for the same size, the same live entry and owner,
    /// and, if it recorded an unresolved position, the same pagination value.
    /// </summary>
    internal bool Matches(object entry, int w, int h, object? owner, int pagination = 0) {
        // Size is checked first because it is the cheapest test and rules out a resize before any
        // weak reference is touched.
        if (W != w || H != h) {
            return false;
        }
        // This is a reference comparison on object. A collected entry never matches. A default key
        // has a null Entry and is rejected.
        if (Entry is null || !Entry.TryGetTarget(out object? cachedEntry) || cachedEntry != entry) {
            return false;
        }
        // A key stored without an owner matches only a null owner. A collected owner fails.
        bool ownerMatches = Owner is null
            ? owner is null
            : Owner.TryGetTarget(out object? cachedOwner) && cachedOwner == owner;
        if (!ownerMatches) {
            return false;
        }
        // A key without UnresolvedAt ignores pagination. Omitting pagination compares against 0.
        return UnresolvedAt is not int unresolvedAt || unresolvedAt == pagination;
    }
}
