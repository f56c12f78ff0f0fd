/*
 * Persists cache entries in the database's CacheEntries table as a key, a text value and an
 * absolute expiration. Each operation does its lookup and save inside the wrapper's RunExclusive.
 * Exceptions are caught and sent as an ErrorMessage on the default WeakReferenceMessenger instead
 * of being thrown. TryGet JSON-deserializes the stored text, so Set must be given JSON for the
 * type that will later be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.LocalDatabase;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services;

namespace CryptoApp.Services.Caching;

public class DatabaseCacheStrategy : ICacheStrategy
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly DBContextWrapper _context;

    public DatabaseCacheStrategy(DBContextWrapper context)
    {
        _context = context;
    }

    public void Set(string key, string value, TimeSpan? duration = null)
    {
        _context.RunExclusive(() =>
        {
            try
            {
                // Without a duration the expiration is DateTime.MaxValue, so the entry never
                // expires; with one, a call at time t with 10 minutes expires at t plus 10
                // minutes, local time.
                var expiration = duration.HasValue ? DateTime.Now.Add(duration.Value) : DateTime.MaxValue;

                // Looking the key up first makes Set an upsert, so an existing row is overwritten
                // rather than a second row with the same key being added.
                var entry = _context.Instance.CacheEntries.FirstOrDefault(e => e.Key == key);
                if (entry != null)
                {
                    entry.Value = value;
                    entry.Expiration = expiration;
                }
                else
                {
                    _context.Instance.CacheEntries.Add(new DbCacheEntry
                    {
                        Key = key,
                        Value = value,
                        Expiration = expiration
                    });
                }
                _context.Instance.SaveChanges();
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in DatabaseCacheStrategy.Set {ex.Message}"));
            }
        });
    }

    public bool TryGet<T>(string key, out T? value)
    {
        // An out parameter cannot be captured in a lambda, so the result passes through this local
        // and is copied to value afterwards.
        T? result = default;
        var found = _context.RunExclusive(() =>
        {
            try
            {
                var entry = _context.Instance.CacheEntries.FirstOrDefault(e => e.Key == key);
                // The check is inclusive, so an entry is still valid at its exact expiry moment;
                // expired rows stay in the table and only return false.
                if (entry != null && DateTime.Now <= entry.Expiration)
                {
                    result = JsonSerializer.Deserialize<T>(entry.Value, _jsonOptions);
                    return true;
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in DatabaseCacheStrategy.TryGet {ex.Message}"));
            }
            // Reached for a missing or expired key, and after a caught query or deserialization
            // error.
            return false;
        });

        value = result;
        return found;
    }

    public void Remove(string key)
    {
        _context.RunExclusive(() =>
        {
            try
            {
                var entry = _context.Instance.CacheEntries.FirstOrDefault(e => e.Key == key);
                if (entry != null)
                {
                    _context.Instance.CacheEntries.Remove(entry);
                    _context.Instance.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in DatabaseCacheStrategy.Remove {ex.Message}"));
            }
        });
    }
}
