/*
 * Categories a shared file can fall into; Other is the default value.
 */
namespace FileServer.Core.Shares;

public enum FileKind
{
    Other,
    Video,
    Audio,
    Image,
    Document,
    Archive,
    Subtitle
}
