namespace Dratetra.Core.Services;

/// <summary>Image bytes in a sheet cell.</summary>
public sealed class CellImage
{
    /// <summary>
    /// Extension includes the leading dot and defaults to ".png".
    /// </summary>
    public string Id = "";
    public string Extension = ".png";
    public byte[] Data = System.Array.Empty<byte>();
}
