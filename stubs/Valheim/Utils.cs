// Stand-in for Valheim's Utils: GZip packing, the main camera and a prefab's name from an instance.
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static partial class Utils
{
    /// <summary>GZip-compresses the bytes; Decompress gives them back.</summary>
    public static byte[] Compress(byte[] inputArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest, true))
            {
                zip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (MemoryStream input = new MemoryStream(inputArray))
        using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            zip.CopyTo(output);
            return output.ToArray();
        }
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    /// <summary>
    /// The object's name up to its first space or parenthesis, so "Beech1(Clone)" and
    /// "Beech1 (3)" both give "Beech1".
    /// </summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name ?? "";
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
