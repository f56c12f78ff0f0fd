/*
 * Wraps a WPF Dispatcher so callers can test whether they run on its thread, and run an action on
 * it either synchronously or queued without waiting.
 */
using System.Threading;
using System.Windows.Threading;
using CryptoApp.Services.Interfaces;

namespace EvneRen.PlatformSpecificServices;

internal class DispatcherHelper : IDispatcherHelper
{
	private readonly Dispatcher _dispatcher;
	public bool IsSynchronized => _dispatcher.Thread == Thread.CurrentThread;

	/// <summary>
	/// Binds to the dispatcher of whichever thread constructs this object.
	/// </summary>
	public DispatcherHelper() : this(Dispatcher.CurrentDispatcher)
	{
	}

	public DispatcherHelper(Dispatcher dispatcher) => _dispatcher = dispatcher;

	public void Invoke(System.Action action) => _dispatcher.Invoke(action);

	public void BeginInvoke(System.Action action) => _dispatcher.BeginInvoke(action);
}
