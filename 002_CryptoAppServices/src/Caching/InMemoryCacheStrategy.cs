/*
 * Holds entries in a static ConcurrentDictionary, so every instance in the process shares one
 * cache. Set stores the text with an absolute expiration, and TryGet JSON-deserializes it into the
 * requested type.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using CryptoApp.Services.Interfaces;

namespace CryptoApp.Services.Caching;
public class InMemoryCacheStrategy : ICacheStrategy
{
    private static readonly ConcurrentDictionary<string, (DateTime Expiration, object? Value)> _cache = new();
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public void Set(string key, string value, TimeSpan? duration = null)
    {
        var expiration = duration.HasValue ? DateTime.Now.Add(duration.Value) : DateTime.MaxValue;
        _cache[key] = (expiration, value);
    }

    public bool TryGet<T>(string key, out T? value)
    {
        value = default;
        if (_cache.TryGetValue(key, out var entry))
        {
            if (DateTime.Now <= entry.Expiration)
            {
                value = JsonSerializer.Deserialize<T>(entry.Value.ToString(), _jsonOptions);
                return true;
            }
            else
            {
                // Expired entries are removed only here, when they are looked up; keys that are
                // never read again stay in memory.
                _cache.TryRemove(key, out _);
            }
        }
        return false;
    }

    public void Remove(string key)
    {
        _cache.TryRemove(key, out _);
    }
}
