/*
 * Lists the video encoder back ends: software or a hardware vendor's.
 */
namespace FileServer.Core.Media;

public enum HardwareBackend
{
    Software,
    Nvenc,
    QuickSync,
    Amf,
    Vaapi
}
