/*
 * An empty record that asks for shutdown and carries no data.
 */
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record ShutDownRequest;
