/*
 * Immutable audio record; record equality compares the byte array by reference, not by contents.
 */
namespace CalviNix.Core;

public sealed record AudioClip(byte[] M4aData, double DurationSec, float PeakDb);
