/*
 * Saves a blueprint as text: it writes the blueprint out, gzip-compresses the UTF-8 bytes and
 * Base64-encodes the result, and Unpack runs the same steps backwards. Rebased makes a shifted
 * copy, so that positions are measured from a new origin.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Broadside;

// How a built ship's blueprint is packed into a string for saving, and
// read back from one.
public static class KwShipData
{
    // The blueprint, squeezed small and made of plain words to save.
    public static string Pack(KwBlueprint blueprint)
    {
        byte[] raw = Encoding.UTF8.GetBytes(KwBpFile.Write(blueprint));
        using MemoryStream squeezed = new MemoryStream();
        // The gzip stream must be disposed before the array is read, so that its last compressed
        // block is flushed into the memory stream.
        using (GZipStream gzip = new GZipStream(
            squeezed, CompressionMode.Compress))
        {
            gzip.Write(raw, 0, raw.Length);
        }
        return System.Convert.ToBase64String(squeezed.ToArray());
    }

    // Back into a blueprint, or nothing if the words are empty.
    public static KwBlueprint Unpack(string saved)
    {
        // Both null and "" give null, so a ship with no saved blueprint unpacks to nothing.
        if (string.IsNullOrEmpty(saved))
        {
            return null;
        }
        using MemoryStream squeezed = new MemoryStream(
            System.Convert.FromBase64String(saved));
        using GZipStream gzip = new GZipStream(
            squeezed, CompressionMode.Decompress);
        using StreamReader reader = new StreamReader(
            gzip, Encoding.UTF8);
        // The text is read back as a blueprint under the name "ship"; malformed Base64 makes
        // FromBase64String throw before this point.
        return KwBpFile.Exact("ship", reader.ReadToEnd());
    }

    // The same ship, with every piece moved so that the given origin
    // becomes its zero point.
    public static KwBlueprint Rebased(KwBlueprint blueprint, Vector3 origin)
    {
        KwBlueprint rebased = new KwBlueprint(blueprint.Name);
        foreach (KwBpPiece piece in blueprint.Pieces)
        {
            // Only the position is shifted; prefab, rotation and data carry over unchanged. For
            // example, a piece at (5,0,2) with origin (4,0,0) lands at (1,0,2).
            rebased.Pieces.Add(new KwBpPiece(piece.Prefab,
                piece.Position - origin, piece.Rotation, piece.Data));
        }
        return rebased;
    }
}
