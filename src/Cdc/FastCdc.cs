using System.Security.Cryptography;

namespace CrimeAndPunishmentLauncher.Cdc;

/// Нарезка файла на куски FastCDC — по содержимому, так что вставка байтов в файл
/// меняет только куски возле неё, а не все после неё.
public static class FastCdc
{
    public const int MinSize = 16 * 1024;
    public const int AvgSize = 64 * 1024;
    public const int MaxSize = 256 * 1024;

    public const long MinFileSize = 8L * 1024 * 1024;

    // Нормализованная нарезка FastCDC: до среднего размера маска строже (18 бит),
    // после — мягче (14 бит).
    const ulong MaskHard = 0x03FFFF0000000000UL;
    /// <summary>
    /// MaskHard keeps bits 40–57 (18 bits) and MaskEasy bits 44–57 (14 bits). A match per byte is 1
    /// in 2^18 before AvgSize and 1 in 2^14 after, which pulls sizes toward the average.
    /// </summary>
    const ulong MaskEasy = 0x03FFF00000000000UL;

    /// <summary>
    /// Changing the seed or mixing constants moves every cut point, so lists built earlier would
    /// share almost no chunks with new ones.
    /// </summary>
    static readonly ulong[] Gear = BuildGear();

    static ulong[] BuildGear()
    {
        // Таблица gear — SplitMix64 от фиксированного начального значения.
        var g = new ulong[256];
        ulong state = 0x2545F4914F6CDD1DUL;
        for (int i = 0; i < g.Length; i++)
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            g[i] = z ^ (z >> 31);
        }
        return g;
    }

    /// Длина очередного куска от начала data; не больше MaxSize.
    public static int Cut(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        // Data of at most MinSize, such as the file tail, becomes one chunk.
        if (n <= MinSize) return n;
        if (n > MaxSize) n = MaxSize;
        int normal = Math.Min(AvgSize, n);
        var gear = Gear;
        ulong hash = 0;
        // Hashing starts at MinSize, so no chunk is shorter than 16 KiB. Returning i gives a chunk
        // of i bytes; byte i begins the next chunk.
        int i = MinSize;
        for (; i < normal; i++)
        {
            hash = (hash << 1) + gear[data[i]];
            if ((hash & MaskHard) == 0) return i;
        }
        for (; i < n; i++)
        {
            hash = (hash << 1) + gear[data[i]];
            if ((hash & MaskEasy) == 0) return i;
        }
        // With no match the chunk is MaxSize, or the rest of the data if that is shorter.
        return n;
    }

    /// Нарезает файл потоком и заодно считает SHA-256 всего файла.
    public static (ChunkList Chunks, string Sha256) Split(
        string path, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            AvgSize, FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The buffer must hold at least MaxSize bytes.
        var buf = new byte[16 * 1024 * 1024];
        // This is a capacity guess; for example, a 1 GiB file gives 16384 + 16 = 16400.
        var list = new List<Chunk>(checked((int)Math.Min(int.MaxValue, src.Length / AvgSize + 16)));
        int filled = 0;
        int start = 0;
        long offset = 0;
        bool eof = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Если в буфере осталось меньше MaxSize, сдвигаем хвост в начало и дочитываем.
            if (!eof && filled - start < MaxSize)
            {
                if (start > 0)
                {
                    Buffer.BlockCopy(buf, start, buf, 0, filled - start);
                    filled -= start;
                    start = 0;
                }
                while (filled < buf.Length)
                {
                    int read = src.Read(buf, filled, buf.Length - filled);
                    if (read == 0) { eof = true; break; }
                    // The hash is fed in read order, independent of cutting, so it covers the
                    // whole file.
                    sha.AppendData(buf, filled, read);
                    filled += read;
                    onBytes?.Invoke(read);
                }
            }
            // An empty file yields no chunks and a size of 0.
            if (start >= filled) break;
            var view = new ReadOnlySpan<byte>(buf, start, filled - start);
            int length = Cut(view);
            list.Add(new Chunk(ChunkId.Of(view[..length]), offset, length));
            start += length;
            offset += length;
        }
        // sha видел каждый прочитанный байт файла.
        string digest = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        return (new ChunkList { FileSize = offset, Chunks = list }, digest);
    }
}
