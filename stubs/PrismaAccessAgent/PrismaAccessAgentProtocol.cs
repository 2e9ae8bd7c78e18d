/*
 * STAND-IN for the Prisma Access Agent API protocol types (PANS.PrismaAccess.AgentProxyService.Protocol),
 * part of another program's client library that no package registry serves: the request and response
 * that PrismaAccessAgentClient (beside this file) passes to its RequestSent and ResponseReceived events.
 */
namespace PANS.PrismaAccess.AgentProxyService.Protocol;

public sealed record PrismaAccessAgentRequest(string Command, string Argument = "");

public sealed record PrismaAccessAgentResponse(string Command, string Result);
