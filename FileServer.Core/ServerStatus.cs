namespace FileServer.Core;

/// <summary>
/// Represents the current status of the server.
/// </summary>
/// <param name="State">The server state.</param>
/// <param name="Message">Status message.</param>
/// <param name="Port">Server port.</param>
/// <param name="Urls">List of access URLs.</param>
public sealed record ServerStatus(ServerState State, string Message, int Port, IReadOnlyList<string> Urls);
