using CryptoApp.Services.LocalDatabase;
using System;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;
/// <summary>
/// Wraps the database context so callers can serialize access to it.
/// </summary>
public interface IDBContextWrapper
{
    /// <summary>
    /// Switches Instance to the database at path.
    /// </summary>
    void LoadNewDB(string path);
    ICryptoDBContext Instance { get; }

    /// <summary>
    /// Exactly the same as RunExclusive, except that an await is used
    /// </summary>
    Task<T> RunExclusiveAsync<T>(Func<T> operation);

    /// <summary>
    /// Action overload of RunExclusiveAsync with no result.
    /// </summary>
    Task RunExclusiveAsync(Action operation);

    /// <summary>
    /// Ensures exclusive access to the database via SemaphoreSlim.
    /// Expects a function and returns its return value as T.
    /// </summary>
    T RunExclusive<T>(Func<T> operation);
    /// <summary>
    /// Ensures exclusive access to the database via SemaphoreSlim.
    /// Expects an action and exectues it
    /// </summary>
    void RunExclusive(Action operation);
}
