/*
 * Keeps a client connection to the analytics service's named pipe alive and serves both directions
 * of it. Calls coming in from the service are passed to overridable hooks, and outgoing requests
 * go through the current Outbound. Run owns the reconnect loop. Stop and Start only flip the
 * stopped flag and cancel ctsBreak, which ends the current connection or idle wait so that Run
 * reads the flag again on its next pass. Every assignment of Outbound raises
 * ConnectionStateChanged, and a null value means disconnected.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Adem.Agents.IO;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using static BelneVan.Adem.Agents.IO.NamedPipeTools;


namespace BelneVan.Adem.Agents.SelfServe.Analytics
{
    public abstract class AnalyticClient : IAnalyticProviderClient
    {
        private const string PipeName = "Analytic-Process";


        /// <summary>
        /// Delay given to the retry counter between failed connection attempts; the same figure is
        /// reported in the error log.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Length of one idle wait while stopped, so Run checks the stopped flag at this interval,
        /// or sooner when Start cancels ctsBreak.
        /// </summary>
        private static readonly TimeSpan BreakDelay = TimeSpan.FromSeconds(2);


        /// <summary>
        /// Stop or Start cancels this source to break the current connection or idle wait. Run
        /// swaps in a fresh one after each break, because a cancelled source cannot be reused.
        /// </summary>
        private CancellationTokenSource ctsBreak = new();
        /// <summary>
        /// Starts false, so Run connects straight away. Start and Stop each return early when the
        /// flag already has the value they would set.
        /// </summary>
        private bool stopped;
        private Outbound<IAnalyticProvider> outbound;


        protected ILogger Logger { get; }
        public string Name { get; }

        protected AnalyticClient(ILogger logger, string name)
        {
            Logger = logger;
            Name = name;
        }

        protected Outbound<IAnalyticProvider> Outbound
        {
            get { return outbound; }
            // Every assignment raises the event, even when the value is unchanged, so handlers get
            // a disconnected notice again after each failed attempt.
            private set
            {
                outbound = value;

                if (ConnectionStateChanged is not null)
                {
                    var args = new ConnectionStateChangedEventArgs(value);

                    // Each handler is called on its own, so a throwing handler is logged and the
                    // remaining handlers still run. DynamicInvoke wraps a handler's exception in a
                    // TargetInvocationException, and that wrapper is what gets logged.
                    foreach (var handler in ConnectionStateChanged.GetInvocationList())
                    {
                        try
                        {
                            handler.DynamicInvoke(this, args);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e, "{name} caught error while raising event '{eventName}' - ignored.", Name, nameof(ConnectionStateChanged));
                        }
                    }
                }
            }
        }


        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;


        /// <summary>
        /// Stop followed by Start leaves stopped false. Their cancels make Run drop the current
        /// connection or pause and reconnect on its next pass.
        /// </summary>
        public void Restart()
        {
            Logger.LogDebug("{name} receives restart request.", Name);

            Stop();
            Start();
        }

        public void Stop()
        {
            Logger.LogDebug("{name} receives stop request.", Name);

            if (stopped)
            {
                //  Already stopped.
                return;
            }
            stopped = true;

            // Without a connection there is nothing to break: Run sees the flag on its next pass,
            // or breaks the connection it was making.
            if (Outbound is null)
            {
                return;
            }

            Logger.LogDebug("{name} handles stop request.", Name);
            ctsBreak.Cancel();
        }

        public void Start()
        {
            Logger.LogDebug("{name} receives start request.", Name);

            if (!stopped)
            {
                //  Already started.
                return;
            }
            stopped = false;

            Logger.LogDebug("{name} handles start request.", Name);
            // The cancel wakes Run from its BreakDelay wait, so it reconnects without sitting out
            // the pause.
            ctsBreak.Cancel();
        }


        /// <summary>
        /// Loops until stoppingToken is cancelled and then rethrows the OperationCanceledException.
        /// Every other failure is logged and followed by another connection attempt.
        /// </summary>
        public async Task Run(CancellationToken stoppingToken)
        {
            var retryCounter = RetryCounter.Constant(RetryDelay);
            Logger.LogInformation("{name} is running.", Name);

            var hasStopRequestBeenLogged = false;

            do
            {
                try
                {
                    // Linking the two tokens lets either a break request or host shutdown cancel
                    // the retry wait, the idle wait, the connect and the connection run through
                    // one token.
                    using var ctsLink = CancellationTokenSource.CreateLinkedTokenSource(ctsBreak.Token, stoppingToken);
                    var ctToken = ctsLink.Token;

                    await retryCounter.CheckDelay(ctToken);

                    if (stopped)
                    {
                        if (!hasStopRequestBeenLogged)
                        {
                            hasStopRequestBeenLogged = true;
                            Logger.LogInformation("{name} is requested to stop.", Name);
                        }
                        // Idles while stopped. A cancel from Start ends this wait early and lands
                        // in the OperationCanceledException handler, which renews ctsBreak.
                        await Task.Delay(BreakDelay, ctToken);

                        // Clears the retry state, so failures from before the stop do not carry
                        // into the next connection attempt.
                        retryCounter.Reset();
                        continue;
                    }
                    hasStopRequestBeenLogged = false;

                    // Passing this as the local endpoint lets the service call back into
                    // RaiseNotification, ForwardMeasurement and the other callback methods below.
                    var outbound = await NamedPipeTools.StartClient<IAnalyticProviderClient, IAnalyticProvider>(Logger, Name, PipeName, () => this, ctToken);
                    // The connection is disposed when its run ends or throws, before either catch
                    // block clears Outbound.
                    using (outbound)
                    {
                        Outbound = outbound;
                        retryCounter.Reset();
                        // A Stop that came while connecting found no connection to break.
                        if (stopped)
                            ctsBreak.Cancel();

                        await outbound.Run(ctToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Clears the connection and notifies handlers before deciding whether this is
                    // a shutdown or a break.
                    Outbound = null;

                    if (stoppingToken.IsCancellationRequested)
                        throw;

                    // The old source is already cancelled; a fresh one lets the next Stop or Start
                    // break the loop again.
                    ctsBreak?.Dispose();
                    ctsBreak = new CancellationTokenSource();

                    Logger.LogInformation("{name} processes break request.", Name);
                }
                catch (Exception e)
                {
                    Outbound = null;

                    Logger.LogError(e, "{name} caught error while running - reconnects to server in {retryDelay}.", Name, RetryDelay);
                    // Records the failure so that the next pass's CheckDelay can apply RetryDelay
                    // before reconnecting.
                    retryCounter.Increment();
                }
            } while (true);
        }


        /// <summary>
        /// Each callback from the service logs its payload, hands it to the matching hook and logs
        /// any exception from the hook instead of throwing it back to the caller.
        /// </summary>
        public void RaiseNotification(AnalyticNotification notification)
        {
            Logger.LogDebug("{name} received notification: {notification}", Name, notification);
            try
            {
                OnNotificationReceived(notification);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while handling notification - ignored.", Name);
            }
        }

        public void ForwardMeasurement(AnalyticMeasurementSnapshot snapshot)
        {
            Logger.LogDebug("{name} received measurement: {snapshot}", Name, snapshot);
            try
            {
                OnMeasurementSnapshotReceived(snapshot);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while processing measurement - ignored.", Name);
            };
        }

        public void Exit()
        {
            Logger.LogDebug("{name} receives exit-request.", Name);
            try
            {
                OnExit();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while processing exit-request - ignored.", Name);
            }
        }

        public void ForwardDataSecurityNotification(DataSecurityIncidentNotification notification)
        {
            Logger.LogDebug("{name} forwarding data security notification: {notification}", Name, notification);
            try
            {
                OnForwardDataSecurityNotification(notification);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while forwarding data security notification - ignored.", Name);
            }
        }

        public void RaiseDataSecurityNotification(DataSecurityIncidentNotification notification)
        {
            Logger.LogDebug("{name} raising data security notification: {notification}", Name, notification);
            try
            {
                OnRaiseDataSecurityNotification(notification);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while raising data security notification - ignored.", Name);
            }
        }

        public void RemoveDataSecurityNotification(DataSecurityIncidentNotification notification)
        {
            // Uuid is read before the try, so a null notification throws to the caller instead of
            // being logged and ignored.
            Logger.LogDebug("{name} removing data security notification: uuid = {uuid}", Name, notification.Uuid);
            try
            {
                OnRemoveDataSecurityNotification(notification);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while removing data security notification", Name);
            }
        }

        /// <summary>
        /// Reads Outbound once. With no connection set, the ?? throws InvalidOperationException,
        /// which surfaces as a faulted task; otherwise the call is forwarded over the pipe under
        /// the given token.
        /// </summary>
        public async Task RequestLatestMeasurement(CancellationToken stoppingToken)
        {
            await (Outbound?.Invoke(analytics => analytics.RequestLatestMeasurement(), stoppingToken) ??
                          throw new InvalidOperationException($"{Name} does not connect to the server while invoking 'RequestLatestMeasurement'."));
        }


        /// <summary>
        /// Follows the same pattern, returning the service's array for the given from and to values
        /// unchanged.
        /// </summary>
        public async Task<AnalyticMeasurementSnapshot[]> LoadMeasurements(DateTime from,
                                                                          DateTime to,
                                                                          CancellationToken stoppingToken)
        {
            return await (Outbound?.Invoke(analytics => analytics.LoadMeasurements(from, to), stoppingToken) ??
                          throw new InvalidOperationException($"{Name} does not connect to the server while invoking 'LoadMeasurements'."));
        }

        public async Task<AnalyticNotification[]> LoadNotifications(DateTime from,
                                                                    DateTime to,
                                                                    CancellationToken stoppingToken)
        {
            return await (Outbound?.Invoke(analytics => analytics.LoadNotifications(from, to), stoppingToken) ??
                          throw new InvalidOperationException($"{Name} does not connect to the server while invoking 'LoadNotifications'."));
        }

        /// <summary>
        /// Follows the same pattern, taking no range and returning every incident the service hands
        /// back.
        /// </summary>
        public async Task<DataSecurityIncidentNotification[]> LoadDataSecurityIncidentNotifications(CancellationToken stoppingToken)
        {
            return await (Outbound?.Invoke(analytics => analytics.LoadDataSecurityIncidentNotifications(), stoppingToken) ??
                          throw new InvalidOperationException($"{Name} does not connect to the server while invoking 'LoadDataSecurityIncidentNotifications'."));
        }

        /// <summary>
        /// Forwards the uuid and disposition as given; the service's reply is awaited but nothing
        /// is returned.
        /// </summary>
        public async Task SetDataSecurityIncidentDisposition(string uuid, Disposition disposition, CancellationToken cancellationToken)
        {
            await (Outbound?.Invoke(analytics => analytics.SetDataSecurityIncidentDisposition(uuid, disposition), cancellationToken) ??
                   throw new InvalidOperationException($"{Name} does not connect to the server while invoking 'SetDataSecurityIncidentDisposition'."));
        }


        /// <summary>
        /// The default hooks do nothing, and subclasses override only the ones they need.
        /// </summary>
        protected virtual void OnNotificationReceived(AnalyticNotification notification)
        { }

        protected virtual void OnMeasurementSnapshotReceived(AnalyticMeasurementSnapshot snapshot)
        { }

        protected virtual void OnExit()
        { }

        protected virtual void OnForwardDataSecurityNotification(DataSecurityIncidentNotification notification)
        { }

        protected virtual void OnRaiseDataSecurityNotification(DataSecurityIncidentNotification notification)
        { }

        protected virtual void OnRemoveDataSecurityNotification(DataSecurityIncidentNotification notification)
        { }
    }


    /// <summary>
    /// Carries the new connection state to ConnectionStateChanged handlers.
    /// </summary>
    public sealed class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Derived from Outbound, so a null connection reads as disconnected.
        /// </summary>
        public bool IsConnected => Outbound is not null;
        
        public Outbound<IAnalyticProvider> Outbound { get; }


        /// <summary>
        /// Internal, so only this assembly can build these arguments.
        /// </summary>
        internal ConnectionStateChangedEventArgs(Outbound<IAnalyticProvider> outbound)
        {
            Outbound = outbound;
        }
    }
}
