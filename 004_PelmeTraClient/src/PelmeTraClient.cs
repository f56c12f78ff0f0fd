/*
 * Queues tracked events in a bounded in-memory channel, and one background task started in the
 * constructor posts each as JSON to the "track" path. Track never waits: when the queue is full,
 * the oldest event is dropped. Failed sends are retried with exponential backoff. Disposal stops
 * new events, lets the worker drain for up to three seconds, then cancels it.
 */
using System.Net.Http.Json;
using System.Threading.Channels;

namespace PelmeTra.Client;

public class PelmeTraOptions
{
    public string Endpoint { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public int QueueCapacity { get; set; } = 1000;
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(2);
    public int MaxRetries { get; set; } = 5;
}

public sealed class PelmeTraClient : IAsyncDisposable
{
    private record TrackPayload(string EventName, string? UserId, object? Properties);

    private readonly HttpClient _http;
    private readonly PelmeTraOptions _opts;
    private readonly Channel<TrackPayload> _queue;
    private readonly Task _worker;
    private readonly CancellationTokenSource _cts = new();
    private readonly bool _ownsHttp;

    public PelmeTraClient(PelmeTraOptions opts, HttpClient? http = null)
    {
        _opts = opts;
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { BaseAddress = new Uri(opts.Endpoint) };
        // Removing first keeps a caller-supplied HttpClient from collecting a second key value if
        // it is shared by several clients.
        _http.DefaultRequestHeaders.Remove("X-Api-Key");
        _http.DefaultRequestHeaders.Add("X-Api-Key", opts.ApiKey);
        _queue = Channel.CreateBounded<TrackPayload>(new BoundedChannelOptions(opts.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        _worker = Task.Run(ProcessQueueAsync);
    }

    public void Track(string eventName, string? userId = null, object? properties = null)
    {
        var payload = new TrackPayload(eventName, userId, properties);
        // After disposal completes the writer, this write fails and the event is silently lost.
        _queue.Writer.TryWrite(payload);
    }

    private async Task ProcessQueueAsync()
    {
        await foreach (var payload in _queue.Reader.ReadAllAsync(_cts.Token))
        {
            // Runs attempts 0 through MaxRetries, so an event gets at most MaxRetries + 1 sends.
            for (int attempt = 0; attempt <= _opts.MaxRetries; attempt++)
            {
                try
                {
                    using var resp = await _http.PostAsJsonAsync("track", payload, _cts.Token);
                    if (resp.IsSuccessStatusCode) break;
                    var code = (int)resp.StatusCode;
                    // Client errors other than 429 are treated as permanent, so the event is
                    // dropped without retrying.
                    if (code >= 400 && code < 500 && resp.StatusCode != System.Net.HttpStatusCode.TooManyRequests) break;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { return; }
                catch { /* retry */ }
                if (attempt == _opts.MaxRetries) break;
                // With the 2-second base, the waits after attempts 0 to 4 are 2, 4, 8, 16 and 32
                // seconds.
                var delay = TimeSpan.FromMilliseconds(_opts.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt));
                try { await Task.Delay(delay, _cts.Token); } catch (OperationCanceledException) { return; }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        // Completing the writer ends ReadAllAsync once the backlog is read. The timed cancel
        // aborts any send or backoff still running after three seconds.
        _cts.CancelAfter(TimeSpan.FromSeconds(3));
        try { await _worker; } catch { }
        _cts.Dispose();
        if (_ownsHttp) _http.Dispose();
    }
}
