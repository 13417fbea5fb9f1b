/*
 * Builds and applies delta patches between two chunked versions of a file. Write walks the new
 * list in order and copies out each chunk whose id is neither in the old index nor already
 * written, as an id, a length and the raw bytes after a magic header. Apply first scans the patch
 * to record where each chunk's data sits. It then rebuilds the new file chunk by chunk from patch
 * or old-file bytes, hashing as it writes, and deletes the output if the SHA-256 differs from the
 * expected value.
 */
using System.Security.Cryptography;
using System.Text;

namespace CrimeAndPunishmentLauncher.Cdc;

/// Заплатка обновления — только куски нового файла, которых нет в старом;
/// при сборке куски ищутся по идентификатору.
public static class ChunkPatch
{
    const uint Magic = 0x31485450; // 'PTH1'

    /// Пишет заплатку: куски нового файла, которых нет в старом, каждый по разу.
    /// Возвращает объём данных кусков в заплатке.
    public static long Write(string newFile, ChunkList newList, ChunkList oldList, string patchPath)
    {
        var old = oldList.ToIndex();
        var sent = new HashSet<ChunkId>();
        long bytes = 0;
        using var src = File.OpenRead(newFile);
        using var dst = File.Create(patchPath);
        using var w = new BinaryWriter(dst);
        w.Write(Magic);
        var buf = new byte[FastCdc.MaxSize];
        foreach (var c in newList.Chunks)
        {
            // Skips chunks the old file already has. sent.Add fails for a repeated id, so
            // identical chunks are written once and Apply reuses that one entry.
            if (old.ContainsKey(c.Id) || !sent.Add(c.Id)) continue;
            src.Position = c.Offset;
            src.ReadExactly(buf, 0, c.Length);
            w.Write(c.Id.A);
            w.Write(c.Id.B);
            w.Write(c.Length);
            w.Write(buf, 0, c.Length);
            bytes += c.Length;
        }
        return bytes;
    }

    /// Собирает новый файл из старого и заплатки и сверяет его SHA-256 с ожидаемым.
    public static void Apply(
        string oldFile, ChunkList oldList, string patchPath, ChunkList newList,
        string outFile, string expectedSha)
    {
        var old = oldList.ToIndex();
        var fromPatch = new Dictionary<ChunkId, (long Offset, int Length)>();
        using var p = File.OpenRead(patchPath);
        // leaveOpen keeps p usable, because chunk bytes are later read from it directly.
        using (var r = new BinaryReader(p, Encoding.UTF8, leaveOpen: true))
        {
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("Неизвестный формат заплатки");
            while (p.Position < p.Length)
            {
                var id = new ChunkId(r.ReadUInt64(), r.ReadUInt64());
                int length = r.ReadInt32();
                // Stores where the chunk's bytes begin, just after its 20-byte header, then jumps
                // over them.
                fromPatch[id] = (p.Position, length);
                p.Position += length;
            }
        }
        using var src = File.OpenRead(oldFile);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[FastCdc.MaxSize];
        using (var dst = File.Create(outFile))
        {
            foreach (var c in newList.Chunks)
            {
                Stream source;
                long at;
                // Patch data wins over an old-file copy with the same id.
                if (fromPatch.TryGetValue(c.Id, out var cut)) { source = p; at = cut.Offset; }
                else if (old.TryGetValue(c.Id, out var here)) { source = src; at = here.Offset; }
                else throw new InvalidDataException($"Нет куска {c.Id} ни в старом файле, ни в заплатке");
                source.Position = at;
                source.ReadExactly(buf, 0, c.Length);
                dst.Write(buf, 0, c.Length);
                sha.AppendData(buf, 0, c.Length);
            }
        }
        // expectedSha must be lowercase hex to compare equal.
        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != expectedSha)
        {
            File.Delete(outFile);
            throw new InvalidDataException(outFile + ": собранный файл не совпал по SHA-256");
        }
    }
}
