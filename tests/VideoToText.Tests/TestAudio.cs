/*
 * Builds a throwaway WAV file in the temp folder for tests. The header and data length come first,
 * and the file is zero-filled so that it is silent. Then each tone burst is written at its start
 * offset.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using VideoToText.Services;

namespace VideoToText.Tests;

/// <summary>测试辅助：写一个 16k/16bit/单声道 WAV，静音里夹着若干 440 Hz 音段（起点秒, 时长秒）。</summary>
public static class TestAudio
{
    public static string WriteWav(double seconds, params (double Start, double Length)[] bursts)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        // Two bytes per sample: at the stated 16 kHz, 2 seconds gives 32000 samples and 64000
        // bytes.
        long dataLen = (long)(seconds * WavUtil.SampleRate) * 2;
        using FileStream fs = File.Create(path);
        fs.Write(WavUtil.BuildHeader((int)dataLen));
        // Extending the file zero-fills the data region, so silence needs no explicit writes.
        fs.SetLength(44 + dataLen);
        foreach ((double start, double length) in bursts)
        {
            byte[] tone = new byte[(int)(length * WavUtil.SampleRate) * 2];
            for (int i = 0; i < tone.Length / 2; i++)
                BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / WavUtil.SampleRate)));
            // The seek is measured from the end of the 44-byte header; a burst that runs past
            // `seconds` makes the file longer than its header says.
            fs.Seek(44 + (long)(start * WavUtil.SampleRate) * 2, SeekOrigin.Begin);
            fs.Write(tone);
        }
        return path;
    }
}
