/*
 * STAND-IN portal as a program (see PortalServer.cs):
 *   BelneVan.Stubs.Portal <folder> <certificate folder> <subtenant id> <http port> <https port>
 * runs until Ctrl+C or SIGTERM.
 */
using BelneVan.Stubs.Portal;

await using var portal = await PortalServer.Start(args[0], args[1], args[2], int.Parse(args[3]), int.Parse(args[4]));
Console.WriteLine($"portal: serving '{Path.GetFullPath(args[0])}' at {portal.HttpUrl} and {portal.HttpsUrl}; client certificate '{portal.ClientCertificatePath}'");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.TrySetResult(); });
await stopped.Task;
