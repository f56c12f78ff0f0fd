/*
 * Delays and collapses repeated calls: each call cancels the wait of the call before it, then runs
 * its action once at least minSeconds have passed since the last action started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Services.Helper
{
    public class SpamProofAsyncCallHelper
    {

        private DateTime _lastActionTime = DateTime.MinValue;
        private CancellationTokenSource _cancellationTokenSource;

        public async Task CallSpamProofAsyncAction(Action<CancellationTokenSource> action, int minSeconds = 0)
        {
            // Cancelling the previous token ends its pending delay, whose
            // OperationCanceledException is swallowed below, so of several quick calls only the
            // last runs; an action already running stops only if it watches the token.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            
            var cts = _cancellationTokenSource;

            try
            {
                var now = DateTime.Now;
                // With minSeconds 2 and the last action 1.5 seconds ago, the call waits the
                // remaining 0.5 seconds.
                if (_lastActionTime.AddSeconds(minSeconds) > now)
                {
                    await Task.Delay(_lastActionTime.AddSeconds(minSeconds) - now, cts.Token);
                }

                _lastActionTime = DateTime.Now; 
                action(cts);
            }
            catch (OperationCanceledException)
            {
               
            }
        }

        public async Task CallSpamProofAsyncAction(Func<CancellationTokenSource, Task> action, int minSeconds = 0)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();

            var cts = _cancellationTokenSource;

            try
            {
                var now = DateTime.Now;
                if (_lastActionTime.AddSeconds(minSeconds) > now)
                {
                    await Task.Delay(_lastActionTime.AddSeconds(minSeconds) - now, cts.Token);
                }

                _lastActionTime = DateTime.Now;
                await action(cts);
            }
            catch (OperationCanceledException)
            {

            }
        }
    }
}
