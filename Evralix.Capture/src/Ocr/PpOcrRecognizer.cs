using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evralix.Capture.Ocr;

/// <summary>Character list in the way the training pipeline builds it:
/// <c>['blank'] + dict lines + [' ']</c>. Class 0 is blank for CTC, the last class is
/// the space, and the dictionary occupies the range in between.</summary>
public sealed class PpOcrDictionary
{
    public PpOcrDictionary(string[] chars) => Chars = chars;

    public string[] Chars { get; }

    /// <summary>The value of the dictionary's top-level `character_dict:` list, one scalar per
    /// line, without the YAML structure around it (indentation, `-`). Reading stops at the
    /// first non-blank line after the list that is not a list entry.</summary>
    public static string[] ParseYml(string yml)
    {
        var list = new List<string>();
        bool inList = false;
        foreach (var raw in yml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (!inList)
            {
                // Everything before the key is skipped, and the key may be indented.
                if (line.TrimStart().StartsWith("character_dict:", StringComparison.Ordinal)) inList = true;
                continue;
            }
            int dash = line.IndexOf("- ", StringComparison.Ordinal);
            // Only a dash preceded by nothing but whitespace starts an entry, so "a - b" ends the
            // list.
            if (dash >= 0 && line[..dash].Trim().Length == 0) { list.Add(Scalar(line[(dash + 2)..])); continue; }
            if (line.Trim() == "-") { list.Add(""); continue; }   // bare `-` is an empty entry
            if (line.Trim().Length == 0) continue;               // blank lines in/around a block are legal YAML
            break;                                               // next top-level key
        }
        return list.ToArray();
    }

    internal static string Scalar(string v)
    {
        // In single-quoted scalars a doubled quote is the only escape.
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'') return v[1..^1].Replace("''", "'");
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
        {
            var sb = new StringBuilder();
            for (int i = 1; i < v.Length - 1; i++)
            {
                char c = v[i];
                // A backslash that is the last character before the closing quote has nothing to
                // escape, so it is kept literally.
                if (c != '\\' || i + 1 >= v.Length - 1) { sb.Append(c); continue; }
                char e = v[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case 'u' when i + 4 < v.Length: sb.Append((char)Convert.ToInt32(v.Substring(i + 1, 4), 16)); i += 4; break;
                    // Unknown escapes are kept as written, backslash included.
                    default: sb.Append('\\').Append(e); break;
                }
            }
            return sb.ToString();
        }
        // Plain scalars lose only trailing whitespace; spaces after the "- " marker stay part of
        // the entry.
        return v.TrimEnd();
    }

    /// <summary>Wrap the YAML dictionary into the chars array the recogniser's class
    /// indices refer to: prepend `blank` at 0 and append the space at the end, and check
    /// the result against what the model says, not against the YAML's length.</summary>
    public static PpOcrDictionary FromLines(string[] dict, int classCount)
    {
        // Index 0 is the empty string, so decoding the CTC blank adds no text.
        var chars = new List<string>(dict.Length + 2) { "" };
        chars.AddRange(dict);
        // A model that counts the space has dict+2 classes; one that doesn't has dict+1. With 100
        // lines, 102 adds the space, 101 leaves it off, and anything else throws.
        if (classCount > 0 && classCount == dict.Length + 2) chars.Add(" ");
        else if (classCount <= 0) chars.Add(" ");
        else if (classCount != chars.Count)
            throw new InvalidDataException(
                $"recogniser has {classCount} classes but the dictionary gives {chars.Count} (blank + {dict.Length})");
        return new PpOcrDictionary(chars.ToArray());
    }
}

/// <summary>Everything that shapes the ONNX session, the worklist, the cache and the
/// failure policy.</summary>
public sealed class PpOcrSettings
{
    public string Name { get; set; } = "ppocr";
    public string DetPath { get; set; } = null!;
    public string RecPath { get; set; } = "";
    public string DictYmlPath { get; set; } = null!;

    public int Threads { get; set; } = 1;
    public int RecHeight { get; set; } = 48;

    public int RecMaxWidth { get; set; } = 2400;

    public int BatchSize { get; set; } = 1;
    public float DetThresh { get; set; } = 0.3f;
    public float BoxThresh { get; set; } = 0.5f;
    public float UnclipRatio { get; set; } = 1.5f;
    public int DetMaxSide { get; set; } = 960;
    public double WidthScale { get; set; } = 1.0;
    public PpOcrMode Mode { get; set; }
    public bool AllowSpinning { get; set; } = false;
    public bool AsciiOnly { get; set; } = false;
    public int RowCacheSize { get; set; }
    public bool PixelSnap { get; set; }
    public bool NearestResample { get; set; }

    public int OptLevel { get; set; } = 3;
    public int InterOpThreads { get; set; } = 1;
    public bool InkHash { get; set; } = true;
    public bool UseMemArena { get; set; } = true;

    public RowSegmenter.Options Segmenter { get; set; } = new();
    public int[] Buckets { get; set; }
    public Dictionary<string, string> SessionConfig { get; set; }
    public double PadReplicate { get; set; } = 0;
    public PpOcrFault Fault { get; set; }
    public int FaultSlowMs { get; set; } = 3000;
}

/// <summary>One recognised row. <see cref="RowRead.IsBlank"/> is a text-emptiness check.</summary>
public readonly record struct RowRead(Rectangle Rect, string Text, float Mean, float Min, float Low20)
{
    /// <summary>
    /// Whitespace-only text counts as blank whatever the confidence scores say.
    /// </summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(Text);
}
