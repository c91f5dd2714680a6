namespace Intersect.Models;

/// <summary>A record the editor files in a folder.</summary>
public interface IFolderable
{
    string Folder { get; set; }
}
