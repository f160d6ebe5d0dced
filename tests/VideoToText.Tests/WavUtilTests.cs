/*
 * Tests WavUtil's data-chunk lookup and quiet-split search on temp files that are written and then
 * deleted. One check reads back a BuildHeader header. One checks the unknown-size marker. One
 * confirms that non-WAV text is rejected. The last builds loud audio with a single silent gap and
 * expects the split there.
 */
using System;
using System.IO;
using VideoToText.Services;
using Xunit;

namespace VideoToText.Tests;

public class WavUtilTests
{
    [Fact]
    public void FindDataChunk_ReadsHeaderAndUnknownSize_RejectsNonWav()
    {
        string path = Path.GetTempFileName();
        try
        {
            // BuildHeader 写出的头再读回：data 紧跟 44 字节头
            File.WriteAllBytes(path, [.. WavUtil.BuildHeader(6400), .. new byte[6400]]);
            // FindDataChunk returns the data offset and data length as a pair.
            Assert.Equal((44L, 6400L), WavUtil.FindDataChunk(path));

            // 流式编码器把 data 大小写成 0xFFFFFFFF：取文件剩余长度
            byte[] wav = [.. WavUtil.BuildHeader(0), .. new byte[1000]];
            // Offset 40 is the data-size field of the 44-byte header, which is overwritten here
            // with the unknown-size marker.
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(wav, 40);
            File.WriteAllBytes(path, wav);
            Assert.Equal((44L, 1000L), WavUtil.FindDataChunk(path));

            File.WriteAllText(path, "not a wave file at all");
            Assert.Throws<InvalidDataException>(() => WavUtil.FindDataChunk(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void FindQuietSplit_PicksQuietStretchNearTarget()
    {
        // 10 秒全程有声，只有 6.0~6.1 秒静音；目标 5 秒、窗口 ±2 秒 → 切在静音块中点 6.05 秒
        byte[] data = new byte[10 * WavUtil.BytesPerSecond];
        // A ±3000 square wave that flips every 16 samples keeps every stretch loud.
        for (int i = 0; i < data.Length; i += 2) BitConverter.GetBytes((short)(i % 64 < 32 ? 3000 : -3000)).CopyTo(data, i);
        // This zeroes 100 ms of samples starting at 6 seconds, which is the only quiet stretch.
        Array.Clear(data, 6 * WavUtil.BytesPerSecond, WavUtil.BytesPerMs * 100);
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, [.. WavUtil.BuildHeader(data.Length), .. data]);
            using FileStream fs = File.OpenRead(path);
            // The arguments are the stream, the data start (44), the data length, a target of 5 s,
            // and a search window of ±2 s, all in bytes.
            long split = WavUtil.FindQuietSplit(fs, 44, data.Length, 5 * WavUtil.BytesPerSecond, 2 * WavUtil.BytesPerSecond);
            // The expected value excludes the 44-byte header, so the split is measured from the
            // start of the data.
            Assert.Equal(6050L * WavUtil.BytesPerMs, split);
        }
        finally { File.Delete(path); }
    }
}
