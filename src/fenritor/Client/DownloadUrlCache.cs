using System.Collections.Concurrent;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Keeps download transfer orders for a while, so that repeated downloads of the same content
/// reuse a signed URL. One cache is shared by every client of the same name.
/// </summary>
public sealed class DownloadUrlCache(TimeProvider time)
{
    private readonly ConcurrentDictionary<string, (TransferOrder Order, DateTimeOffset Until)> _orders = new();

    /// <summary>
    /// The order kept under <paramref name="key"/>, or null when there is none or it has expired.
    /// </summary>
    public TransferOrder? Get(string key)
    {
        if (_orders.TryGetValue(key, out var entry) && entry.Until > time.GetUtcNow())
            return entry.Order;

        _orders.TryRemove(key, out _);
        return null;
    }

    /// <summary>
    /// Keeps <paramref name="order"/> for <paramref name="seconds"/>, never past its own expiry.
    /// </summary>
    public void Put(string key, TransferOrder order, int seconds)
    {
        var until = time.GetUtcNow().AddSeconds(seconds);
        _orders[key] = (order, until < order.ExpiresAt ? until : order.ExpiresAt);
    }
}
