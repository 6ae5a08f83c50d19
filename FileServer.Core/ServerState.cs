/*
 * Lifecycle states of the server, from Stopped through Running to Faulted.
 */
namespace FileServer.Core;

public enum ServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}
