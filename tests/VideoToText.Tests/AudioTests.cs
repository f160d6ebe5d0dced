/*
 * Tests audio extraction and the whole video-to-sentences chain against a real ffmpeg and the
 * stub. Each test builds a six-second MP4 whose tones sit at known times, then checks the
 * extracted WAV or the recognized sentence starts against those times.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoToText.Services;
using Xunit;

namespace VideoToText.Tests;

public class AudioTests
{
    public AudioTests()
    {
        // 像用户那样把 ffmpeg.exe 放在程序目录：这里是指向 Debian ffmpeg 的链接
        string link = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // xUnit creates a new instance for every test, so this runs before each one; the existence
        // check stops later runs from trying to create the link again.
        if (!File.Exists(link)) File.CreateSymbolicLink(link, "/usr/bin/ffmpeg");
    }

    /// <summary>同步记录进度的最大值（Progress&lt;T&gt; 是异步回调，测试里看不准最后一次）。</summary>
    private sealed class MaxProgress : IProgress<double>
    {
        public double Max { get; private set; }
        /// <summary>
        /// Only the largest value is kept, so a later, lower report cannot hide that 100 was
        /// reached.
        /// </summary>
        public void Report(double value) => Max = Math.Max(Max, value);
    }

    [Fact]
    public async Task Extract_Mp4To16kMonoWav_NonMediaFails()
    {
        string mp4 = await MakeVideoAsync(), wav = mp4 + ".wav";
        try
        {
            MaxProgress progress = new MaxProgress();
            await AudioExtractor.ExtractAsync(mp4, wav, progress, CancellationToken.None);
            byte[] b = File.ReadAllBytes(wav);
            // These are the canonical WAV header offsets: format tag at 20 (1 means PCM), channels
            // at 22, sample rate at 24 and bits per sample at 34. Reading them directly assumes
            // fmt is the first chunk.
            Assert.Equal((1, 1, 16000, 16), (BitConverter.ToInt16(b, 20), BitConverter.ToInt16(b, 22), BitConverter.ToInt32(b, 24), BitConverter.ToInt16(b, 34)));
            // 3200 bytes is 100 ms of 16 kHz 16-bit mono audio, so the data may be one such step
            // shorter or longer than six seconds.
            Assert.InRange(WavUtil.FindDataChunk(wav).Length, 6 * WavUtil.BytesPerSecond - 3200, 6 * WavUtil.BytesPerSecond + 3200);
            Assert.Equal(100, progress.Max);

            // Text in place of video makes ffmpeg fail; a new output name keeps the earlier good
            // WAV out of the way.
            File.WriteAllText(mp4, "这不是视频文件");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AudioExtractor.ExtractAsync(mp4, wav + "2", null, CancellationToken.None));
            Assert.StartsWith("ffmpeg 提取音频失败", ex.Message);
        }
        finally { File.Delete(mp4); File.Delete(wav); }
    }

    /// <summary>整条分析链，按 MainWindow.ProcessOneAsync 的顺序：登录 → AsrToken → 抽音频 → 即时转录。</summary>
    [Fact]
    public async Task WholeAnalysis_FromVideo_SentencesAtTheTones()
    {
        // Only reads stub data and adds a token, so the shared stub is enough here.
        Stub stub = await Stub.Shared;
        (_, PlatformClient api) = await stub.LoginAsync();
        var (appKey, token, _) = await api.GetAsrTokenAsync(CancellationToken.None);
        string mp4 = await MakeVideoAsync(), wav = mp4 + ".wav";
        try
        {
            await AudioExtractor.ExtractAsync(mp4, wav, null, CancellationToken.None);
            // The stub starts a sentence at the first loud 100 ms frame, so the tones at 1 s and 4
            // s should begin near 1000 and 4000 ms; the ranges allow one frame either way.
            var sentences = await FlashRecognizer.RecognizeAsync(Stub.Http, token, appKey, wav, null, CancellationToken.None);
            Assert.Equal(2, sentences.Count);
            Assert.InRange(sentences[0].BeginMs, 900, 1100);
            Assert.InRange(sentences[1].BeginMs, 3900, 4100);
        }
        finally { File.Delete(mp4); File.Delete(wav); }
    }

    /// <summary>用 ffmpeg 做一段 6 秒的 MP4（画面 + 音轨），音轨只在 1~2 秒与 4~5 秒有 440 Hz 音。</summary>
    private static async Task<string> MakeVideoAsync()
    {
        string mp4 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
        ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        // The audio expression 0.3*sin(880·π·t) is a sine at amplitude 0.3. The sum of the two
        // between() terms is 1 inside the tone windows and 0 elsewhere. The backslashes escape
        // commas inside the filter argument.
        foreach (string arg in new[] { "-y", "-f", "lavfi", "-i", "color=c=black:s=64x64:r=10:d=6", "-f", "lavfi", "-i",
            @"aevalsrc=0.3*sin(880*PI*t)*(between(t\,1\,2)+between(t\,4\,5)):s=44100:d=6", "-c:v", "libx264", "-c:a", "aac", "-shortest", mp4 })
            psi.ArgumentList.Add(arg);
        using Process p = Process.Start(psi)!;
        // Standard error is read to the end before waiting, since waiting first could stall once
        // ffmpeg fills the redirected pipe.
        string log = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // On failure, ffmpeg's log becomes the assertion message.
        Assert.True(p.ExitCode == 0, log);
        return mp4;
    }
}
