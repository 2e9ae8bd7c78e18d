/*
 * STAND-IN for the Prisma Access Agent API client (PANS.PrismaAccess.AgentProxyService.Client), part
 * of another program's client library that no package registry serves. Only the members that
 * UserInterfaceStateManager calls. The agent is played by two environment variables:
 *
 *   PRISMA_ACCESS_AGENT_VERSION     the version the agent reports (e.g. 6.3.0); unset or unreadable
 *                                   makes GetVersion fail as an API error.
 *   PRISMA_ACCESS_AGENT_STATE_FILE  the text file that holds the Access Experience hook (default
 *                                   prisma-access-agent-state.txt in the working directory): first
 *                                   line "enabled" or "disabled", then the app path when enabled.
 *
 * Each call raises RequestSent before its work and ResponseReceived after it, or Error and throws.
 */
using PANS.PrismaAccess.AgentProxyService.Protocol;

namespace PANS.PrismaAccess.AgentProxyService.Client;

public sealed class PrismaAccessAgentClient
{
    public static Version MinimumPrismaAccessAgentVersion { get; } = new(6, 3, 0);

    private bool connected;

    public event EventHandler<string> Error;

    public event EventHandler<PrismaAccessAgentRequest> RequestSent;

    public event EventHandler<PrismaAccessAgentResponse> ResponseReceived;

    private static string StateFilePath =>
        Environment.GetEnvironmentVariable("PRISMA_ACCESS_AGENT_STATE_FILE") is { Length: > 0 } path ? path : "prisma-access-agent-state.txt";

    public Task Connect() => Call(new("connect"), () => { connected = true; return "connected"; }, needsConnection: false);

    public Task Disconnect() => Call(new("disconnect"), () => { connected = false; return "disconnected"; }, needsConnection: false);

    public async Task<Version> GetVersion() => Version.Parse(await Call(new("get-version"), () =>
        Version.TryParse(Environment.GetEnvironmentVariable("PRISMA_ACCESS_AGENT_VERSION"), out var version)
            ? version.ToString()
            : throw new InvalidOperationException("Prisma Access Agent did not report a readable version")));

    public Task EnableAccessExperience(string path) => Call(new("enable-access-experience", path), () =>
    {
        File.WriteAllLines(StateFilePath, ["enabled", path]);
        return "enabled";
    });

    public Task DisableAccessExperience() => Call(new("disable-access-experience"), () =>
    {
        File.WriteAllLines(StateFilePath, ["disabled"]);
        return "disabled";
    });

    private Task<string> Call(PrismaAccessAgentRequest request, Func<string> work, bool needsConnection = true)
    {
        RequestSent?.Invoke(this, request);

        try
        {
            if (needsConnection && !connected)
                throw new InvalidOperationException("Prisma Access Agent client is not connected");

            var result = work();
            ResponseReceived?.Invoke(this, new PrismaAccessAgentResponse(request.Command, result));
            return Task.FromResult(result);
        }
        catch (Exception e)
        {
            Error?.Invoke(this, e.Message);
            throw;
        }
    }
}
