/*
 * Maps registry hive values to root keys and back, and turns change notifications on a registry
 * key into an async stream of booleans. The hive-based Watch opens the sub key and passes it to
 * the key-based Watch. It stops at the first false item and closes the key however enumeration
 * ends. The key-based Watch loops over WatchBriefly, which registers a notification on one shared
 * event and waits for it on a pool thread for up to ten seconds. Each signal yields whether the
 * key handle is still open, and cancellation ends the stream without an exception.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reactive.Disposables;

namespace BelneVan.Adem.Agents.Core
{
    public static class RegistryTools
    {
        public static RegistryKey KeyFromHive(RegistryHive hive)
        {
            return hive switch
            {
                RegistryHive.ClassesRoot => Registry.ClassesRoot,
                RegistryHive.CurrentUser => Registry.CurrentUser,
                RegistryHive.LocalMachine => Registry.LocalMachine,
                RegistryHive.Users => Registry.Users,
                RegistryHive.CurrentConfig => Registry.CurrentConfig,
                _ => throw new ArgumentException($"Unhandled registry hive value '{hive}'.", nameof(hive)),
            };
        }
        
        /// <summary>
        /// Compares the full Name, so a sub key such as HKEY_CURRENT_USER\Software gives null, as
        /// does any unknown root.
        /// </summary>
        public static RegistryHive? HiveFromKey(RegistryKey rootKey)
        {
            switch (rootKey.Name)
            {
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;

                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;

                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;

                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;

                case "HKEY_PERFORMANCE_DATA":
                    return RegistryHive.PerformanceData;

                case "HKEY_USERS":
                    return RegistryHive.Users;

                default:
                    return null;
            }
        }

        public static class Watcher
        {
            /// <summary>
            /// Bounds each wait; when it expires, the outer loop registers the notification again
            /// instead of ending.
            /// </summary>
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

            public static async IAsyncEnumerable<bool> Watch(
                RegistryHive hive, string subKeyPath, WinApi.RegNotifyChange filter, bool watchSubtree, [EnumeratorCancellation] CancellationToken stoppingToken)
            {
                // OpenSubKey returns null for a missing path; the exception surfaces on the first
                // MoveNextAsync, before anything is yielded.
                var key = KeyFromHive(hive).OpenSubKey(subKeyPath) 
                    ?? throw new Exception($"Failed to open registry sub key[{subKeyPath}] in hive [{KeyFromHive(hive).Name}].");

                // Runs from the finally block when the consumer stops early, the stream ends, or
                // an exception escapes.
                var disposeSub = Disposable.Create(() =>
                {
                    key.Close();
                    key.Dispose();
                });

                try
                {
                    await foreach (var triggered in Watch(key, filter, watchSubtree, stoppingToken))
                    {
                        // A false item means the key handle was closed, so the stream ends there.
                        if (!triggered)
                            break;

                        yield return triggered;
                    }
                }
                finally
                {
                    disposeSub.Dispose();
                }
            }

            public static async IAsyncEnumerable<bool> Watch(
                RegistryKey key, WinApi.RegNotifyChange filter, bool watchSubtree, [EnumeratorCancellation] CancellationToken stoppingToken)
            {
                // One event is reused for every registration and is reset after each signal.
                using var @event = new ManualResetEvent(false);
                while (true)
                {
                    try
                    {
                        if (!await WatchBriefly(key, @event, filter, watchSubtree, stoppingToken))
                            continue;
                    }
                    catch (OperationCanceledException)
                    {
                        yield break;
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"Error occurred while watching registry [{key.Name}].", e);
                    }

                    // A manual-reset event stays signaled, so without this reset the next wait
                    // would return at once.
                    @event.Reset();
                    
                    bool bRet = false;
                    try
                    {
                        // A closed handle yields false, which the hive overload treats as the end.
                        bRet = !key.Handle.IsClosed;
                    }
                    catch (ObjectDisposedException)
                    {
                        yield break;
                    }

                    yield return bRet;
                }
            }

            private static async Task<bool> WatchBriefly(
                RegistryKey key, ManualResetEvent @event, WinApi.RegNotifyChange filter, bool watchSubtree, CancellationToken stoppingToken)
            {
                // Passing true as the last argument asks for the event to be signaled on a change
                // instead of blocking this call.
                WinApi.Win32Error ret = WinApi.RegNotifyChangeKeyValue(key.Handle, watchSubtree, filter, @event.SafeWaitHandle, true);
                if (ret != WinApi.Win32Error.ERROR_SUCCESS)
                    throw new Win32Exception((int)ret, "Error returned from RegNotifyChangeKeyValue API.");

                // WaitAny blocks, so it runs on the pool; an already canceled token makes Task.Run
                // throw, and Watch catches that as OperationCanceledException.
                return await Task.Run(() => WaitForEvent(@event, stoppingToken), stoppingToken);

                static bool WaitForEvent(ManualResetEvent @event, CancellationToken token)
                {
                    // Index 0 is the change event and index 1 is cancellation; after ten seconds
                    // with neither, WaitAny returns WaitTimeout.
                    int signaled = WaitHandle.WaitAny(new[] { @event, token.WaitHandle }, Timeout);
                    // Throw if canceled.
                    if (signaled == 1)
                        throw new OperationCanceledException("Registry watching is canceled.", token);

                    if (token.IsCancellationRequested)
                        token.ThrowIfCancellationRequested();

                    // True only when the change event fired; a timeout gives false, which makes
                    // Watch re-register.
                    return signaled != WaitHandle.WaitTimeout;
                }
            }
        }
    }
}
