/*
 * Contract with Invoke and BeginInvoke for running an Action, plus an IsSynchronized flag.
 */
using System;

namespace CryptoApp.Services.Interfaces;
public interface IDispatcherHelper
{
    bool IsSynchronized { get; }
    void Invoke(Action action);
    void BeginInvoke(Action action);
}
