using System;
using System.Drawing;

namespace Evralix.Capture.Bubbles;

/// <summary>A line read out of a detected bubble.</summary>
public sealed record BubbleLine(string Speaker, string Text, float Confidence, DateTimeOffset Time, Rectangle Box);
