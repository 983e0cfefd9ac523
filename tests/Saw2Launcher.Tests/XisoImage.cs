using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Saw2Launcher.Tests;

/// <summary>
/// Writes a tiny trimmed Xbox DVD file system (XDVDFS) image. A folder is a dictionary
/// of name → byte[] (file) or dictionary (sub-folder); its entries form a binary tree.
/// </summary>
public static class XisoImage
{
    private const int Sector = 2048;

    public static void Write(string path, Dictionary<string, object> root)
    {
        using var image = new MemoryStream();
        image.SetLength(33 * Sector); // volume descriptor at sector 32, data after it
        image.Position = image.Length;
        var (sector, size) = WriteFolder(image, root);

        image.Position = 0x10000;
        var writer = new BinaryWriter(image);
        writer.Write(Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"));
        writer.Write(sector);
        writer.Write(size);
        File.WriteAllBytes(path, image.ToArray());
    }

    private static (uint Sector, uint Size) WriteFolder(Stream image, Dictionary<string, object> folder)
    {
        var names = folder.Keys.OrderBy(n => n.ToUpperInvariant(), StringComparer.Ordinal).ToList();
        var located = names.ToDictionary(n => n, n => folder[n] is byte[] data
            ? WriteSectors(image, data)
            : WriteFolder(image, (Dictionary<string, object>)folder[n]));
        if (names.Count == 0)
            return (0, 0);

        var table = new MemoryStream();
        WriteNode(table, names, n => (located[n], folder[n] is not byte[]));
        return WriteSectors(image, table.ToArray());
    }

    /// <summary>Writes the middle name as the sub-tree's root; returns its offset in 4-byte units.</summary>
    private static ushort WriteNode(MemoryStream table, List<string> names,
        Func<string, ((uint Sector, uint Size) Location, bool IsFolder)> lookup)
    {
        if (names.Count == 0)
            return 0;
        table.Position = table.Length;
        while (table.Length % 4 != 0)
            table.WriteByte(0xFF);
        var offset = table.Length;
        var mid = names.Count / 2;
        var name = names[mid];
        table.SetLength(offset + 14 + name.Length); // the entry is filled in below
        var left = WriteNode(table, names[..mid], lookup);
        var right = WriteNode(table, names[(mid + 1)..], lookup);

        var (location, isFolder) = lookup(name);
        table.Position = offset;
        var writer = new BinaryWriter(table);
        writer.Write(left);
        writer.Write(right);
        writer.Write(location.Sector);
        writer.Write(location.Size);
        writer.Write((byte)(isFolder ? 0x10 : 0x80));
        writer.Write((byte)name.Length);
        writer.Write(Encoding.ASCII.GetBytes(name));
        return (ushort)(offset / 4);
    }

    private static (uint Sector, uint Size) WriteSectors(Stream image, byte[] data)
    {
        var sector = (uint)(image.Length / Sector);
        image.Position = image.Length;
        image.Write(data);
        image.SetLength((image.Length + Sector - 1) / Sector * Sector);
        return (sector, (uint)data.Length);
    }
}
