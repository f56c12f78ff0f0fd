/*
 * Holds the current database context and runs work on it one operation at a time. All four Run
 * methods share one single-permit semaphore, so a synchronous call and an asynchronous call never
 * overlap. The async forms move both the wait and the work onto a thread-pool thread.
 */
using CryptoApp.Services.Helper;
using CryptoApp.Services.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Services.LocalDatabase
{
    public class DBContextWrapper : IDBContextWrapper
    {
        IDispatcherHelper dispatcher;

        private ICryptoDBContext instance;
        public ICryptoDBContext Instance
        {
            get { return instance; }
            set
            {
                instance = value;
            }
        }

        /// <summary>
        /// Not reentrant: an operation that calls a Run method on the same wrapper waits on itself
        /// forever.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);


        public DBContextWrapper(string path, IDispatcherHelper dispatcher)
        {
            this.Instance = new CryptoDBContext(path);
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// The swap is made outside the gate, so it should only be called while no exclusive
        /// operation is running. The new context is opened first, so a file that cannot be
        /// opened leaves the current one in use.
        /// </summary>
        public void LoadNewDB(string path)
        {
            var newInstance = new CryptoDBContext(path);
            this.Instance.Dispose();
            this.Instance = newInstance;
        }

        public Task<T> RunExclusiveAsync<T>(Func<T> operation)
        {
            // The operation's result or exception comes back through the returned task, and the
            // finally block frees the gate either way.
            return Task.Run(async () =>
            {

                await _gate.WaitAsync();
                try
                {
                    return operation();
                }
                finally
                {
                    _gate.Release();
                }
            });

        }

        public Task RunExclusiveAsync(Action operation)
        {
            return Task.Run(async () =>
            {
                await _gate.WaitAsync();
                try
                {
                    operation();
                }
                finally
                {
                    _gate.Release(); // Wichtig: Lock nach Ausführung freigeben
                }
            });
        }

        /// <summary>
        /// Blocks the calling thread until the gate is free, so on a UI thread the interface stalls
        /// while another operation runs.
        /// </summary>
        public T RunExclusive<T>(Func<T> operation)
        {
            _gate.Wait();
            try
            {
                return operation();
            }
            finally
            {
                _gate.Release();
            }
        }

        public void RunExclusive(Action operation)
        {
            _gate.Wait();
            try
            {
                operation();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
