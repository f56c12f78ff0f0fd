/*
 * Static facade that forwards every cache call to one shared strategy object. InitializeStrategy
 * must run before Set, TryGet or Remove, because the strategy field starts as null and each of
 * those methods calls through it.
 */
using CryptoApp.Services.Interfaces;
using System;

namespace CryptoApp.Services.Caching;
public static class Cache
{
    private static ICacheStrategy _strategy = null;

    public static void InitializeStrategy(ICacheStrategy strategy)
    {
        _strategy = strategy;
    }

    public static void Set(string key, string value, TimeSpan? duration = null)
    {
        _strategy.Set(key, value, duration);
    }

    public static bool TryGet<T>(string key, out T value)
    {
        return _strategy.TryGet(key, out value);
    }

    public static void Remove(string key)
    {
        _strategy.Remove(key);
    }
}
