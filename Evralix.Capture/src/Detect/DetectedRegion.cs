/*
 * Immutable record pairing a rectangle (X, Y, W, H) with a SpeakerStyle and a score; records
 * compare by value.
 */
using Evralix.Capture.Extract;

namespace Evralix.Capture.Detect;

public sealed record DetectedRegion(double X, double Y, double W, double H, SpeakerStyle Style, double Score);
