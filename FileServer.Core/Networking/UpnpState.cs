/*
 * Phases of a UPnP port mapping attempt, including two unsuccessful outcomes.
 */
namespace FileServer.Core.Networking;

public enum UpnpState
{
    Disabled,
    Searching,
    Mapped,
    NoRouterFound,
    Failed
}
