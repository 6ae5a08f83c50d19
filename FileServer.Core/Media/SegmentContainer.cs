/*
 * Names the two container formats a streamed segment can use.
 */
namespace FileServer.Core.Media;

public enum SegmentContainer
{
    MpegTs,
    FragmentedMp4
}
