/*
 * Shared by the database and in-memory caches: store text with an optional lifetime, read it back
 * typed, and remove it.
 */
using System;

namespace CryptoApp.Services.Interfaces;
public interface ICacheStrategy
{
    void Set(string key, string value, TimeSpan? duration = null);
    bool TryGet<T>(string key, out T? value);
    void Remove(string key);
}
