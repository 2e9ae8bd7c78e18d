/*
 * Calls between two processes over a named pipe. Each end holds an Outbound: it serves the calls
 * that arrive for its local object through the local contract, and invokes the remote contract by
 * sending a MethodCall and awaiting the reply with the same id. Messages are JSON, one per line,
 * written with JsonTools' local options.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.IO;

public static class NamedPipeTools
{
    public static class Basic
    {
        /// <summary>
        /// A call when Method is set, otherwise the reply to the call with the same Id: its Result,
        /// or the Error the callee raised.
        /// </summary>
        public sealed record MethodCall
        {
            /// <summary>
            /// Each end counts its own ids from 1, so both ends may use the same id. They do not
            /// clash, because a message with Method is a call, and a reply is looked up only in the
            /// receiving end's own pending table.
            /// </summary>
            public long Id { get; init; }
            public string? Method { get; init; }
            /// <summary>
            /// One element per parameter, in declaration order, serialised with the parameter's
            /// declared type.
            /// </summary>
            public JsonElement[]? Arguments { get; init; }
            public JsonElement? Result { get; init; }
            public string? Error { get; init; }
        }
    }

    /// <summary>
    /// Connects to the pipe server and returns the connection; the object from localFactory
    /// serves the server's calls through the TLocal contract once Run is called.
    /// </summary>
    public static async Task<Outbound<TRemote>> StartClient<TLocal, TRemote>(ILogger logger, string name, string pipeName,
        Func<TLocal> localFactory, CancellationToken stoppingToken)
    {
        // If ConnectAsync fails or is cancelled, the pipe is disposed here. Otherwise the Outbound
        // takes ownership and disposes it in Dispose.
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(stoppingToken);
        }
        catch
        {
            await pipe.DisposeAsync();
            throw;
        }

        logger.LogInformation("{name} connected to pipe '{pipeName}'.", name, pipeName);
        return new Outbound<TRemote>(logger, name, pipe, typeof(TLocal), localFactory()!);
    }

    /// <summary>
    /// Replies arrive only through Run, so Run must be running for any Invoke to complete. Without
    /// it, an Invoke waits until its token is cancelled or the Outbound is disposed.
    /// </summary>
    public sealed class Outbound<TRemote> : IDisposable
    {
        private readonly ILogger logger;
        private readonly string name;
        private readonly Stream pipe;
        private readonly Type localContract;
        private readonly object local;
        /// <summary>
        /// Calls and replies can be written from several tasks at once. The lock keeps each
        /// message's bytes together on one line.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement?>> pending = new();
        private long lastId;

        public Outbound(ILogger logger, string name, Stream pipe, Type localContract, object local)
        {
            this.logger = logger;
            this.name = name;
            this.pipe = pipe;
            this.localContract = localContract;
            this.local = local;
        }

        /// <summary>
        /// Reads messages until the other end closes the pipe, which ends in EndOfStreamException.
        /// </summary>
        public async Task Run(CancellationToken stoppingToken)
        {
            // leaveOpen keeps the pipe alive after the reader is disposed, because Dispose owns
            // it. A null line means end of stream.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(stoppingToken) is { } line)
            {
                // A line that is not valid JSON throws out of Run and ends the connection.
                var message = JsonSerializer.Deserialize<Basic.MethodCall>(line, JsonTools.SimpleOptions)!;
                if (message.Method is null)
                {
                    // A reply whose id is no longer pending, because its caller was cancelled and
                    // removed it, is dropped.
                    if (pending.TryRemove(message.Id, out var reply))
                    {
                        if (message.Error is null)
                            reply.TrySetResult(message.Result);
                        else
                            reply.TrySetException(new Exception($"{name}: the remote call failed: {message.Error}"));
                    }
                    continue;
                }

                // Served apart from the read loop, so a call may itself call back and await its reply.
                _ = Task.Run(() => Serve(message, stoppingToken), stoppingToken);
            }

            throw new EndOfStreamException($"{name}: the pipe was closed by the other end.");
        }

        /// <summary>
        /// call.Body must be a method call, such as r =&gt; r.Exit(); any other body throws
        /// InvalidCastException.
        /// </summary>
        public async Task Invoke(Expression<Action<TRemote>> call, CancellationToken stoppingToken) =>
            await Send((MethodCallExpression)call.Body, stoppingToken);

        public async Task<TResult> Invoke<TResult>(Expression<Func<TRemote, TResult>> call, CancellationToken stoppingToken)
        {
            var result = await Send((MethodCallExpression)call.Body, stoppingToken);
            return (TResult)JsonSerializer.Deserialize(result!.Value, typeof(TResult), JsonTools.SimpleOptions)!;
        }

        private async Task<JsonElement?> Send(MethodCallExpression call, CancellationToken stoppingToken)
        {
            // Each argument expression is compiled and run locally. For r =>
            // r.LoadMeasurements(from, to), the captured from and to are read when the call is
            // sent and serialised as DateTime.
            var parameters = call.Method.GetParameters();
            var arguments = call.Arguments
                .Select((argument, i) => JsonSerializer.SerializeToElement(
                    Expression.Lambda(argument).Compile().DynamicInvoke(), parameters[i].ParameterType, JsonTools.SimpleOptions))
                .ToArray();

            var id = Interlocked.Increment(ref lastId);
            // Without RunContinuationsAsynchronously, TrySetResult in Run's read loop would run
            // the awaiting caller inline and stall reading of later messages.
            var reply = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The call is registered before it is written, so a reply that comes back quickly
            // still finds its entry.
            pending[id] = reply;
            try
            {
                await Write(new Basic.MethodCall { Id = id, Method = call.Method.Name, Arguments = arguments }, stoppingToken);
                // Cancellation only abandons the wait. The finally removes the entry, and a late
                // reply is then dropped by Run.
                return await reply.Task.WaitAsync(stoppingToken);
            }
            finally
            {
                pending.TryRemove(id, out _);
            }
        }

        private async Task Serve(Basic.MethodCall call, CancellationToken stoppingToken)
        {
            Basic.MethodCall reply;
            try
            {
                // Methods are matched by name alone. An unknown name, or two overloads with that
                // name, throws and is sent back as an error reply.
                var method = localContract.GetMethods().SingleOrDefault(m => m.Name == call.Method)
                             ?? throw new MissingMethodException(localContract.Name, call.Method);
                var arguments = method.GetParameters()
                    .Select((parameter, i) => JsonSerializer.Deserialize(call.Arguments![i], parameter.ParameterType, JsonTools.SimpleOptions))
                    .ToArray();
                var result = method.Invoke(local, arguments);
                reply = new Basic.MethodCall
                {
                    Id = call.Id,
                    Result = method.ReturnType == typeof(void)
                        ? null
                        : JsonSerializer.SerializeToElement(result, method.ReturnType, JsonTools.SimpleOptions)
                };
            }
            catch (Exception e)
            {
                // Reflection wraps the callee's exception in TargetInvocationException. Unwrapping
                // it sends the callee's own message.
                var error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
                logger.LogError(error, "{name} caught error while serving '{method}'.", name, call.Method);
                reply = new Basic.MethodCall { Id = call.Id, Error = error.Message };
            }

            try
            {
                // A reply that cannot be written is only logged. The remote caller then waits
                // until its own cancellation or disposal.
                await Write(reply, stoppingToken);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "{name} could not reply to '{method}'.", name, call.Method);
            }
        }

        private async Task Write(Basic.MethodCall message, CancellationToken stoppingToken)
        {
            // The trailing newline makes one message per line, which ReadLineAsync in Run splits
            // on. Serialising before taking the lock keeps the lock held only for the write.
            var bytes = Encoding.UTF8.GetBytes(JsonTools.Serialise(message, JsonTools.SimpleOptions) + "\n");
            await writeLock.WaitAsync(stoppingToken);
            try
            {
                await pipe.WriteAsync(bytes, stoppingToken);
                // Each message is flushed at once, so the other end reads it without waiting for
                // more data.
                await pipe.FlushAsync(stoppingToken);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// After closing the pipe, every call still awaiting a reply fails with
        /// ObjectDisposedException, so its Invoke does not hang.
        /// </summary>
        public void Dispose()
        {
            pipe.Dispose();
            foreach (var reply in pending.Values)
                reply.TrySetException(new ObjectDisposedException(name));
        }
    }
}
