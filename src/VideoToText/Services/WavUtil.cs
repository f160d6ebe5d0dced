/*
 * Helpers for 16 kHz, 16-bit mono PCM WAV. FindDataChunk walks the RIFF chunks to locate the
 * samples, BuildHeader writes a 44-byte header for a given data length, and FindQuietSplit scans a
 * window of the data for its quietest 100 ms block. FindQuietSplit takes offsets relative to the
 * data start, so callers pass the offset and length found by FindDataChunk. It moves the position
 * of the stream it is given.
 */
using System;
using System.IO;

namespace VideoToText.Services;

/// <summary>WAV（16k/16bit/单声道 PCM）辅助：定位data块、生成标准44字节头、静音点探测。</summary>
public static class WavUtil
{
    public const int SampleRate = 16000;
    /// <summary>
    /// 16000 samples per second times 2 bytes per sample gives 32000 bytes per second, which is 32
    /// bytes per millisecond.
    /// </summary>
    public const int BytesPerSecond = 32000;   // 16000 * 1ch * 2byte
    public const int BytesPerMs = 32;

    /// <summary>遍历RIFF块，返回 data 块的 (offset, length)。</summary>
    public static (long Offset, long Length) FindDataChunk(string wavPath)
    {
        using var fs = File.OpenRead(wavPath);
        using var br = new BinaryReader(fs);
        if (br.ReadUInt32() != 0x46464952) throw new InvalidDataException("不是有效的WAV文件（缺少RIFF头）"); // "RIFF"
        // Skips the RIFF size field, because chunk sizes are read individually instead.
        br.ReadUInt32();
        if (br.ReadUInt32() != 0x45564157) throw new InvalidDataException("不是有效的WAV文件（缺少WAVE标识）"); // "WAVE"

        // A chunk header needs 8 bytes, so a trailing fragment shorter than that ends the scan.
        while (fs.Position + 8 <= fs.Length)
        {
            uint chunkId = br.ReadUInt32();
            uint chunkSize = br.ReadUInt32();
            if (chunkId == 0x61746164) // 'data'
            {
                long len = chunkSize;
                // 流式编码器常把 data 块大小写成 0xFFFFFFFF（未知），此时取剩余文件长度
                if (chunkSize == 0xFFFFFFFF || fs.Position + len > fs.Length)
                    len = fs.Length - fs.Position;
                return (fs.Position, len);
            }
            // RIFF chunks are padded to an even length, so a 25-byte chunk skips 26 bytes.
            fs.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
        }
        throw new InvalidDataException("WAV文件中未找到data块");
    }

    /// <summary>生成标准 44 字节 WAV 头。</summary>
    public static byte[] BuildHeader(int dataLen)
    {
        using var ms = new MemoryStream(44);
        using var bw = new BinaryWriter(ms);
        bw.Write(0x46464952);            // "RIFF"
        // The RIFF size counts everything after its own 8-byte header: 44 − 8 = 36 header bytes
        // plus the data.
        bw.Write(36 + dataLen);
        bw.Write(0x45564157);            // "WAVE"
        bw.Write(0x20746D66);            // "fmt "
        bw.Write(16);                    // fmt size
        bw.Write((short)1);             // PCM
        bw.Write((short)1);             // 单声道
        bw.Write(SampleRate);
        bw.Write(BytesPerSecond);
        bw.Write((short)2);             // block align
        bw.Write((short)16);            // bits per sample
        bw.Write(0x61746164);            // "data"
        bw.Write(dataLen);
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// 在 [targetOffset±windowBytes] 内按100ms步长寻找最安静的那块起始偏移（相对data起点）。
    /// 用于在切分点附近的静音处断开，减少断句对识别的影响。
    /// </summary>
    public static long FindQuietSplit(FileStream fs, long dataOffset, long dataLength, long targetOffset, long windowBytes)
    {
        long lo = Math.Max(0, targetOffset - windowBytes);
        long hi = Math.Min(dataLength, targetOffset + windowBytes);
        const int chunk = BytesPerMs * 100; // 100ms

        var buf = new byte[chunk];
        // If no full block fits inside the window, the result falls back to the target, capped at
        // the data length.
        long best = Math.Min(targetOffset, dataLength);
        double bestEnergy = double.MaxValue;

        // For example, a target of 320000 (10 s) with a window of 32000 scans 288000 to 352000 in
        // 20 blocks of 3200 bytes.
        for (long off = lo; off + chunk <= hi; off += chunk)
        {
            fs.Seek(dataOffset + off, SeekOrigin.Begin);
            int got = fs.Read(buf, 0, chunk);
            if (got < chunk) break;
            double e = 0;
            // Energy is the sum of absolute sample values. A strict comparison below keeps the
            // earliest block when blocks tie.
            for (int i = 0; i + 1 < got; i += 2) e += Math.Abs(BitConverter.ToInt16(buf, i));
            if (e < bestEnergy)
            {
                bestEnergy = e;
                best = off + chunk / 2; // 切在块中点
            }
        }
        // 保证落在偏移2字节对齐
        return (best & ~1L);
    }
}
