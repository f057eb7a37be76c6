/*
 * Holds a track's file path.
 */
using System.IO;

namespace NoeulPlayer;

public record class Track(string Path)
{
    /// <summary>
    /// Fully qualified because the Path property hides System.IO.Path here.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
