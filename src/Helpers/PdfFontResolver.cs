using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Fonts;

namespace PelsaTor.Helpers
{
    /// <summary>
    /// Gives PDFsharp the font files where it finds none by itself (Mono on Linux): Arial-like
    /// families map to Liberation Sans, Times to Liberation Serif, Courier to Liberation Mono,
    /// with DejaVu as the fallback. Families it cannot find are left to PDFsharp (null).
    /// </summary>
    public class PdfFontResolver : IFontResolver
    {
        private static readonly string[] FontFolders =
        {
            "/usr/share/fonts/truetype/liberation",
            "/usr/share/fonts/truetype/liberation2",
            "/usr/share/fonts/truetype/dejavu"
        };

        private static readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>();

        public static void Register()
        {
            // A resolver of this type that is already installed is kept, not replaced.
            if (!(GlobalFontSettings.FontResolver is PdfFontResolver))
                GlobalFontSettings.FontResolver = new PdfFontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string family = (familyName ?? "").ToLowerInvariant();
            // && binds tighter than ||. A name containing "times" is Serif, but one containing
            // "serif" is Serif only without "sans", so "Microsoft Sans Serif" stays Sans.
            string kind = family.Contains("times") || family.Contains("serif") && !family.Contains("sans") ? "Serif"
                : family.Contains("courier") || family.Contains("mono") || family.Contains("consolas") ? "Mono"
                : "Sans";

            string liberation = "Liberation" + kind + "-" +
                (bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "Regular");
            // DejaVu names italics Oblique except for Serif. Bold italic Arial tries
            // LiberationSans-BoldItalic, then DejaVuSans-BoldOblique.
            string dejavu = (kind == "Sans" ? "DejaVuSans" : kind == "Serif" ? "DejaVuSerif" : "DejaVuSansMono") +
                (bold && italic ? (kind == "Serif" ? "-BoldItalic" : "-BoldOblique") : bold ? "-Bold"
                    : italic ? (kind == "Serif" ? "-Italic" : "-Oblique") : "");

            foreach (string face in new[] { liberation, dejavu })
            {
                if (FindFile(face) != null)
                    return new FontResolverInfo(face);
            }
            return null;
        }

        public byte[] GetFont(string faceName)
        {
            lock (_cache)
            {
                // Missing faces are cached as null too, so the folders are searched only once per
                // face name.
                if (!_cache.TryGetValue(faceName, out byte[] data))
                {
                    string path = FindFile(faceName);
                    data = path != null ? File.ReadAllBytes(path) : null;
                    _cache[faceName] = data;
                }
                return data;
            }
        }

        private static string FindFile(string faceName)
        {
            // Folders are searched in order, and the first matching .ttf wins.
            foreach (string folder in FontFolders)
            {
                string path = Path.Combine(folder, faceName + ".ttf");
                if (File.Exists(path))
                    return path;
            }
            return null;
        }
    }
}
