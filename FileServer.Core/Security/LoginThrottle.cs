/*
 * Counts failed logins per client address in a concurrent map, with one lockable entry per
 * address. RecordFailure counts each failure and sets a lockout deadline, GetRetryAfter reads that
 * deadline, and RecordSuccess drops the entry. GetRetryAfter also prunes stale entries lazily, at
 * most once every five minutes.
 */
using System.Collections.Concurrent;
using System.Net;

namespace FileServer.Core.Security;

/// <summary>
/// Slows repeated failures from one address, so the shared password can't be brute-forced
/// at line speed. Successes and the passage of time both relieve the penalty.
/// </summary>
public sealed class LoginThrottle
{
    private const int FreeAttempts = 5;

    private static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan Forget = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<string, Entry> _entries = new();
    private DateTimeOffset _lastSweep = DateTimeOffset.UtcNow;

    /// <summary>When a caller must wait before trying again, or <c>null</c> if it may try now.</summary>
    public TimeSpan? GetRetryAfter(IPAddress? address)
    {
        Sweep();
        if (!_entries.TryGetValue(Key(address), out var entry)) return null;
        lock (entry)
        {
            var remaining = entry.LockedUntil - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : null;
        }
    }

    public void RecordFailure(IPAddress? address)
    {
        var entry = _entries.GetOrAdd(Key(address), _ => new Entry());
        lock (entry)
        {
            entry.Failures++;
            entry.LastSeen = DateTimeOffset.UtcNow;
            if (entry.Failures > FreeAttempts)
            {
                // The first five failures carry no wait. After that the wait doubles from one
                // second: the 6th failure waits 1 s, the 7th 2 s and the 15th 512 s. The 16th
                // would wait 1024 s, so it is capped at 15 minutes. Clamping at 20 keeps Math.Pow
                // small.
                var over = Math.Min(entry.Failures - FreeAttempts, 20);
                var seconds = Math.Pow(2, over - 1);
                var wait = TimeSpan.FromSeconds(seconds);
                if (wait > MaxLockout) wait = MaxLockout;
                entry.LockedUntil = DateTimeOffset.UtcNow.Add(wait);
            }
        }
    }

    public void RecordSuccess(IPAddress? address)
    {
        _entries.TryRemove(Key(address), out _);
    }

    public void Reset() => _entries.Clear();

    /// <summary>
    /// Every caller without an address shares the single "unknown" key, and so shares one throttle.
    /// </summary>
    private static string Key(IPAddress? address) => address?.ToString() ?? "unknown";

    private void Sweep()
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastSweep < TimeSpan.FromMinutes(5)) return;
        _lastSweep = now;
        foreach (var (key, entry) in _entries)
        {
            lock (entry)
            {
                // An entry is dropped only after an hour without failures and once no lockout is
                // still pending.
                if (now - entry.LastSeen > Forget && entry.LockedUntil < now)
                    _entries.TryRemove(key, out _);
            }
        }
    }

    private sealed class Entry
    {
        public int Failures;
        public DateTimeOffset LockedUntil;
        public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
    }
}
