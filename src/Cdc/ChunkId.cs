/*
 * Identifies chunks by the first 128 bits of their SHA-256 and stores a file's ordered chunk list
 * as a gzip-compressed binary record. Save writes a magic value, the file size and the count, then
 * each chunk's two id halves and its length; offsets are not stored. Load reads the same layout
 * and rebuilds offsets as a running sum of lengths, so entries must stay in file order. ToIndex
 * turns the list into an id lookup for patch code.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace CrimeAndPunishmentLauncher.Cdc;

/// 128-битный идентификатор куска — первые 128 бит SHA-256. Собранный файл
/// всё равно сверяется по SHA-256 целиком.
public readonly record struct ChunkId(ulong A, ulong B)
{
    public static ChunkId Of(ReadOnlySpan<byte> data)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(data, hash);
        // Bytes 0–7 of the hash become A and bytes 8–15 become B, read in the platform's byte
        // order; the other 16 hash bytes are dropped.
        return new ChunkId(BitConverter.ToUInt64(hash[..8]), BitConverter.ToUInt64(hash[8..]));
    }

    public override string ToString() => $"{A:x16}{B:x16}";
}

public readonly record struct Chunk(ChunkId Id, long Offset, int Length);

/// Список кусков файла в порядке следования; смещения восстанавливаются из длин.
public sealed class ChunkList
{
    const uint Magic = 0x31434443; // 'CDC1'

    /// <summary>Сохраняет список в файл, сжатый gzip.</summary>
    public void Save(string path)
    {
        using var file = File.Create(path);
        using var gz = new GZipStream(file, CompressionLevel.Optimal);
        using var w = new BinaryWriter(gz);
        w.Write(Magic);
        w.Write(FileSize);
        w.Write(Chunks.Count);
        foreach (var c in Chunks)
        {
            w.Write(c.Id.A);
            w.Write(c.Id.B);
            w.Write(c.Length);
        }
    }

    public static ChunkList Load(Stream stream)
    {
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        using var r = new BinaryReader(gz);
        if (r.ReadUInt32() != Magic) throw new InvalidDataException("Неизвестный формат списка кусков");
        long size = r.ReadInt64();
        int n = r.ReadInt32();
        var chunks = new List<Chunk>(n);
        long offset = 0;
        for (int i = 0; i < n; i++)
        {
            var id = new ChunkId(r.ReadUInt64(), r.ReadUInt64());
            int length = r.ReadInt32();
            chunks.Add(new Chunk(id, offset, length));
            // Lengths 100 and 50 give offsets 0 and 100 and a final sum of 150, which must equal
            // the stored size.
            offset += length;
        }
        if (offset != size) throw new InvalidDataException("Список кусков не сходится с размером файла");
        return new ChunkList { FileSize = size, Chunks = chunks };
    }

    public static ChunkList Load(string path)
    {
        using var file = File.OpenRead(path);
        return Load(file);
    }

    public Dictionary<ChunkId, Chunk> ToIndex()
    {
        var index = new Dictionary<ChunkId, Chunk>(Chunks.Count);
        // TryAdd keeps the first chunk when an id repeats, instead of throwing.
        foreach (var c in Chunks) index.TryAdd(c.Id, c);
        return index;
    }

    public long FileSize { get; init; }
    public List<Chunk> Chunks { get; init; } = new();
}
