/*
 * Immutable positional records that carry per-stream properties for video, audio and subtitle
 * tracks, plus a direct-play verdict; they only hold data and have no behaviour of their own.
 */
using System;

namespace FileServer.Core.Media;

public sealed record VideoStreamInfo(
    int Index,
    string Codec,
    int Width,
    int Height,
    double FrameRate,
    long BitrateBps,
    string PixelFormat,
    string Profile,
    int Level,
    string CodecTag);

public sealed record AudioStreamInfo(
    int Index,
    string Codec,
    int Channels,
    long BitrateBps,
    string Language,
    string Title,
    bool IsDefault);

public sealed record SubtitleStreamInfo(
    int Index,
    string Codec,
    string Language,
    string Title);

/// <summary>
/// Carries the Safe flag with a code and a text reason; record equality compares all three values.
/// </summary>
public sealed record DirectPlayAssessment(
    bool Safe,
    string ReasonCode,
    string Reason);
