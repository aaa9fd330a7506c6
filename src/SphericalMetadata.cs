/*
 * Adds a spherical-video box to the first video track of an MP4/MOV. InjectXmp finds the top-level
 * moov box and loads it into memory. It rebuilds that track without any older spherical box and
 * with the new one appended, then splices the track back into a resized moov and corrects the
 * chunk offsets of media stored after it. The result is written to a side file, which then
 * replaces the original. Children, Descend and the big-endian helpers parse the in-memory box
 * tree; the file itself is only read until the rewrite.
 */
using System.Text;

namespace Max2Studio;

/// <summary>
/// Writes Spherical Video (V1) metadata into an MP4/MOV: a <c>uuid</c> box holding the
/// GSpherical RDF/XML inside the video track, which 360° players read to show the file as a
/// sphere. MKV outputs carry no such boxes and are left as they are.
/// </summary>
public static class SphericalMetadata
{
    /// <summary>
    /// The 16-byte identifier written after the "uuid" type; IsSphericalBox matches it to find an
    /// earlier copy.
    /// </summary>
    private static readonly byte[] SphericalUuid =
        { 0xff, 0xcc, 0x82, 0x63, 0xf8, 0x55, 0x4a, 0x93, 0x88, 0x14, 0x58, 0x7a, 0x02, 0x52, 0x1f, 0xdd };

    private const string Xmp =
        "<?xml version=\"1.0\"?><rdf:SphericalVideo xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" " +
        "xmlns:GSpherical=\"http://ns.google.com/videos/1.0/spherical/\">" +
        "<GSpherical:Spherical>true</GSpherical:Spherical>" +
        "<GSpherical:Stitched>true</GSpherical:Stitched>" +
        "<GSpherical:StitchingSoftware>Max2Studio</GSpherical:StitchingSoftware>" +
        "<GSpherical:ProjectionType>equirectangular</GSpherical:ProjectionType>" +
        "</rdf:SphericalVideo>";

    /// <summary>
    /// Adds (or replaces) the spherical box in the video track. Growing <c>moov</c> moves any
    /// media stored after it, so every chunk offset that points past it is shifted too. The
    /// file is rewritten through a side file, so a failure never leaves a broken output.
    /// </summary>
    public static void InjectXmp(string path)
    {
        if (Path.GetExtension(path).Equals(".mkv", StringComparison.OrdinalIgnoreCase)) return;
        // moovPos stays -1 when no moov box turns up, and the method then leaves the file
        // untouched.
        long moovPos = -1, moovSize = 0;
        byte[] moov;
        using (var fs = File.OpenRead(path))
        {
            var hdr = new byte[8];
            for (long pos = 0; pos + 8 <= fs.Length;)
            {
                fs.Position = pos;
                ReadExactly(fs, hdr, 8);
                // A size of 1 means a 64-bit size follows the 8-byte header; 0 means the box runs
                // to the end of the file.
                long size = BE32(hdr, 0);
                string type = Encoding.ASCII.GetString(hdr, 4, 4);
                if (size == 1) { ReadExactly(fs, hdr, 8); size = (long)BE64(hdr, 0); }
                else if (size == 0) size = fs.Length - pos;
                // A size below 8 would stop pos from advancing, so a malformed box ends the scan
                // without changes.
                if (size < 8) return;
                if (type == "moov") { moovPos = pos; moovSize = size; break; }
                pos += size;
            }
            if (moovPos < 0) return;
            moov = new byte[moovSize];
            fs.Position = moovPos;
            ReadExactly(fs, moov, moov.Length);
        }

        // Children starts at 8 to skip moov's own header; only the first track whose handler is
        // "vide" is edited.
        var trak = Children(moov, 8, moov.Length).FirstOrDefault(b => b.Type == "trak" && IsVideoTrack(moov, b));
        // The default tuple has a null Type, which means no video track was found.
        if (trak.Type == null) return;

        // The video track again, without any earlier spherical box and with the new one at its end.
        var payload = Encoding.UTF8.GetBytes(Xmp);
        var box = new MemoryStream();
        // Eight placeholder bytes reserve the trak header; its size and type are filled in once
        // the full length is known.
        box.Write(new byte[8], 0, 8);
        foreach (var c in Children(moov, trak.Start + 8, trak.Start + trak.Size))
            if (!IsSphericalBox(moov, c)) box.Write(moov, c.Start, c.Size);
        // The uuid box size is 8 header bytes, 16 identifier bytes and the payload, e.g. 8 + 16 +
        // 400 = 424.
        WriteBE32(box, 8 + 16 + payload.Length);
        box.Write(Encoding.ASCII.GetBytes("uuid"), 0, 4);
        box.Write(SphericalUuid, 0, 16);
        box.Write(payload, 0, payload.Length);
        var newTrak = box.ToArray();
        PutBE32(newTrak, 0, (uint)newTrak.Length);
        Encoding.ASCII.GetBytes("trak").CopyTo(newTrak, 4);

        // Example: a 5000-byte moov with a 3000-byte trak that grows to 3424 gives 5000 − 3000 +
        // 3424 = 5424 bytes.
        var newMoov = new byte[moov.Length - trak.Size + newTrak.Length];
        Buffer.BlockCopy(moov, 0, newMoov, 0, trak.Start);
        Buffer.BlockCopy(newTrak, 0, newMoov, trak.Start, newTrak.Length);
        Buffer.BlockCopy(moov, trak.Start + trak.Size, newMoov, trak.Start + newTrak.Length, moov.Length - trak.Start - trak.Size);
        PutBE32(newMoov, 0, (uint)newMoov.Length);
        // delta can be negative if a larger old spherical box was dropped. Offsets before the old
        // moov end (media stored ahead of moov) stay as they are.
        ShiftChunkOffsets(newMoov, moovPos + moov.Length, newMoov.Length - moov.Length);

        string tmp = path + ".360meta.tmp";
        try
        {
            using (var src = File.OpenRead(path))
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                // CopyBytes rewinds the source to 0 and copies everything before moov unchanged.
                CopyBytes(src, dst, moovPos);
                dst.Write(newMoov, 0, newMoov.Length);
                // The old moov is skipped and the rest of the file is copied byte for byte after
                // the new one.
                src.Position = moovPos + moov.Length;
                src.CopyTo(dst);
            }
            // The original is replaced only after the side file is fully written; after the move,
            // the cleanup in finally finds no side file.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Moves every stco/co64 entry that points at or past <paramref name="oldMoovEnd"/> by <paramref name="delta"/>.</summary>
    private static void ShiftChunkOffsets(byte[] moov, long oldMoovEnd, int delta)
    {
        foreach (var trak in Children(moov, 8, moov.Length).Where(b => b.Type == "trak"))
        {
            var stbl = Descend(moov, trak, "mdia", "minf", "stbl");
            if (stbl.Type == null) continue;
            foreach (var t in Children(moov, stbl.Start + 8, stbl.Start + stbl.Size))
            {
                int wide = t.Type == "stco" ? 4 : t.Type == "co64" ? 8 : 0;
                if (wide == 0) continue;
                // stco and co64 are full boxes: 8 header bytes and 4 version/flags bytes, then the
                // entry count at +12 and the entries from +16.
                uint count = BE32(moov, t.Start + 12);
                // The bound on the box size keeps a count that is too large from reading past the
                // box.
                for (long i = 0, p = t.Start + 16; i < count && p + wide <= t.Start + t.Size; i++, p += wide)
                {
                    ulong off = wide == 4 ? BE32(moov, (int)p) : BE64(moov, (int)p);
                    if (off < (ulong)oldMoovEnd) continue;
                    off += (ulong)delta;
                    if (wide == 4) PutBE32(moov, (int)p, (uint)off);
                    else for (int k = 0; k < 8; k++) moov[p + k] = (byte)(off >> (56 - 8 * k));
                }
            }
        }
    }

    private static bool IsVideoTrack(byte[] m, (string Type, int Start, int Size) trak)
    {
        var hdlr = Descend(m, trak, "mdia", "hdlr");
        // hdlr: header, version/flags, pre_defined, then the handler type
        return hdlr.Type != null && hdlr.Size >= 20 && Encoding.ASCII.GetString(m, hdlr.Start + 16, 4) == "vide";
    }

    /// <summary>
    /// The size check ensures the 16 identifier bytes after the header exist before they are
    /// compared.
    /// </summary>
    private static bool IsSphericalBox(byte[] m, (string Type, int Start, int Size) b) =>
        b.Type == "uuid" && b.Size >= 24 && m.Skip(b.Start + 8).Take(16).SequenceEqual(SphericalUuid);

    private static (string Type, int Start, int Size) Descend(byte[] m, (string Type, int Start, int Size) box, params string[] path)
    {
        foreach (var name in path)
        {
            // Each step takes the first child with that name; a missing level yields a null Type,
            // which callers test.
            box = Children(m, box.Start + 8, box.Start + box.Size).FirstOrDefault(c => c.Type == name);
            if (box.Type == null) break;
        }
        return box;
    }

    /// <summary>The boxes laid end to end in <c>m[start..end)</c>.</summary>
    private static IEnumerable<(string Type, int Start, int Size)> Children(byte[] m, int start, int end)
    {
        for (int p = start; p + 8 <= end;)
        {
            long size = BE32(m, p);
            if (size == 1) size = (long)BE64(m, p + 8);
            else if (size == 0) size = end - p;
            // A size below 8 or one that overruns the parent ends the walk instead of throwing.
            if (size < 8 || p + size > end) yield break;
            yield return (Encoding.ASCII.GetString(m, p + 4, 4), p, (int)size);
            p += (int)size;
        }
    }

    private static uint BE32(byte[] b, int p) => (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]);

    private static ulong BE64(byte[] b, int p) => (ulong)BE32(b, p) << 32 | BE32(b, p + 4);

    private static void PutBE32(byte[] b, int p, uint v)
    {
        b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v;
    }

    private static void WriteBE32(Stream s, int v)
    {
        var b = new byte[4];
        PutBE32(b, 0, (uint)v);
        s.Write(b, 0, 4);
    }

    private static void ReadExactly(Stream s, byte[] buf, int count)
    {
        // Stream.Read may return fewer bytes than asked for, so it loops; a zero return means the
        // file ended early.
        for (int got = 0, n; got < count; got += n)
            if ((n = s.Read(buf, got, count - got)) == 0) throw new EndOfStreamException();
    }

    private static void CopyBytes(Stream src, Stream dst, long count)
    {
        src.Position = 0;
        // Copies in 1 MiB blocks, so media before moov is streamed rather than loaded whole.
        var buf = new byte[1 << 20];
        while (count > 0)
        {
            int n = src.Read(buf, 0, (int)Math.Min(buf.Length, count));
            if (n == 0) throw new EndOfStreamException();
            dst.Write(buf, 0, n);
            count -= n;
        }
    }
}
