using System;
using System.IO;

namespace Intersect.Framework.Core.IO;

/// <summary>Seam d'injection pour tester sans système de fichiers.</summary>
public static class LectureDesRessources
{
    /// <summary>
    /// Tests may swap these delegates; the default reads the real file system.
    /// </summary>
    public static Func<string, bool> Existe { get; set; } = File.Exists;

    public static Func<string, string> LireTexte { get; set; } = File.ReadAllText;

    /// <summary>
    /// SpriteSheet uses this stamp as its cache key, so a replacement must change when content
    /// changes.
    /// </summary>
    public static Func<string, DateTime> DateUtc { get; set; } = File.GetLastWriteTimeUtc;
}
