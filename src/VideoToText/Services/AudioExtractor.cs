/*
 * Converts a video or audio file into a 16 kHz, mono, 16-bit PCM WAV file and reports progress on
 * a 0–100 scale. ExtractAsync looks for an ffmpeg executable. When it finds one, it runs ffmpeg as
 * a child process and reads progress from its error output. Otherwise it decodes through Media
 * Foundation via NAudio on a thread-pool thread. Both paths report at most 99 while working and
 * 100 only once the output is written, and both stop on cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace VideoToText.Services;

/// <summary>
/// 用 ffmpeg 把视频/音频转成 16k 单声道 WAV（NLS 极速版要求）。
/// ffmpeg 查找顺序：
///   1) 程序同目录下的 ffmpeg.exe（可直接把 ffmpeg.exe 放到程序目录解决兼容问题）
///   2) 系统 PATH 中的 ffmpeg
/// 若没有 ffmpeg，则回退到 Windows 自带的 NAudio MediaFoundation 解码（不支持部分 mov/avi 编码，建议另下载 ffmpeg.exe）。
/// </summary>
public static class AudioExtractor
{
    /// <summary>查找 ffmpeg.exe（同目录 / 子目录 ffmpeg/bin / PATH）</summary>
    public static string? FindFfmpeg()
    {
        try
        {
            // Copies next to the executable are checked before PATH, so a bundled ffmpeg wins over
            // a system-wide one.
            string baseDir = AppContext.BaseDirectory;
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "ffmpeg.exe"),                 // 程序同目录（首选：直接放在这里）
                Path.Combine(baseDir, "ffmpeg", "bin", "ffmpeg.exe") // 子目录兼容
            };
            foreach (string c in candidates)
                if (File.Exists(c)) return c;

            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Entries are split on semicolons and checked in order, and the first directory
            // holding ffmpeg.exe wins. An entry that makes Path.Combine throw is skipped.
            string[] dirs = path.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (string d in dirs)
            {
                try
                {
                    string p = Path.Combine(d.Trim(), "ffmpeg.exe");
                    if (File.Exists(p)) return p;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    public static async Task ExtractAsync(string input, string outWav, IProgress<double>? progress, CancellationToken ct)
    {
        string? ffmpeg = FindFfmpeg();
        if (ffmpeg != null)
        {
            await RunFfmpegAsync(ffmpeg, input, outWav, progress, ct);
        }
        else
        {
            // Media Foundation decoding is synchronous, so it runs through Task.Run to keep the
            // caller's thread free.
            await Task.Run(() => ExtractWithMediaFoundation(input, outWav, progress, ct), ct);
        }
    }

    /// <summary>NAudio MediaFoundationReader 经 Windows 系统解码 → 重采样 16k 单声道 PCM 16bit</summary>
    private static void ExtractWithMediaFoundation(string input, string outWav, IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            using MediaFoundationReader reader = new MediaFoundationReader(input);
            // Matches the ffmpeg output format: WavUtil.SampleRate, 16 bits, one channel.
            WaveFormat fmt = new WaveFormat(WavUtil.SampleRate, 16, 1);
            using MediaFoundationResampler resampler = new MediaFoundationResampler(reader, fmt) { ResamplerQuality = 60 };
            using WaveFileWriter writer = new WaveFileWriter(outWav, fmt);

            long totalDurationBytes = 0;
            // Some sources cannot report a length. The value then stays 0, and progress is
            // reported only at the end.
            try { totalDurationBytes = reader.Length; } catch { }

            // The buffer holds one second of output audio, so each pass writes about a second and
            // progress updates that often.
            byte[] buffer = new byte[fmt.AverageBytesPerSecond];
            int read;
            while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                writer.Write(buffer, 0, read);
                if (totalDurationBytes > 0)
                    progress?.Report(Math.Min(99, reader.Position * 100.0 / totalDurationBytes));
            }
            progress?.Report(100);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation was rethrown unchanged just above. Every other failure is wrapped with
            // a hint to add ffmpeg, and the original is kept as the inner exception.
            throw new InvalidOperationException(
                "音频提取失败。当前使用Windows自带解码器，个别 mov/avi 编码不支持；可下载 ffmpeg.exe 放到程序同目录后重试。\n" +
                "原始错误：" + ex.Message, ex);
        }
    }

    private static async Task RunFfmpegAsync(string ffmpeg, string input, string outWav, IProgress<double>? progress, CancellationToken ct)
    {
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting. -y
        // overwrites an existing output, -vn drops video, and -ac/-ar/-acodec force mono 16 kHz
        // signed 16-bit little-endian PCM.
        foreach (string arg in new[] { "-y", "-i", input, "-vn", "-ac", "1", "-ar", "16000", "-acodec", "pcm_s16le", outWav })
            psi.ArgumentList.Add(arg);
        using Process? proc = Process.Start(psi);
        try
        {
            double totalSec = 0;
            Regex reDur = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            Regex reTime = new Regex(@"time=(\d+):(\d+):(\d+(?:\.\d+)?)");
            // Keeps only the last 15 stderr lines so a failure message shows ffmpeg's final
            // output.
            var tail = new System.Collections.Generic.Queue<string>();

            string? line;
            // StreamReader treats a bare carriage return as a line end, so ffmpeg's in-place
            // progress updates arrive as separate lines.
            while ((line = await proc!.StandardError.ReadLineAsync(ct)) != null)
            {
                tail.Enqueue(line);
                while (tail.Count > 15) tail.Dequeue();

                Match md = reDur.Match(line);
                if (md.Success)
                    totalSec = int.Parse(md.Groups[1].Value) * 3600 + int.Parse(md.Groups[2].Value) * 60 + double.Parse(md.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

                Match mt = reTime.Match(line);
                if (mt.Success && totalSec > 0)
                {
                    double cur = int.Parse(mt.Groups[1].Value) * 3600 + int.Parse(mt.Groups[2].Value) * 60 + double.Parse(mt.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // With a total of 90.5 s, "time=00:00:45.25" reports 45.25*100/90.5 = 50.
                    // Nothing is reported before the Duration line has been seen.
                    progress?.Report(Math.Min(99, cur * 100.0 / totalSec));
                }
            }
            await proc.WaitForExitAsync(ct);
            // A zero exit code alone is not enough; the output file must also exist.
            if (proc.ExitCode != 0 || !File.Exists(outWav))
                throw new InvalidOperationException("ffmpeg 提取音频失败：\n" + string.Join("\n", tail));

            progress?.Report(100);
        }
        finally
        {
            // 清理：避免异常退出后残留 ffmpeg.exe 后台转码进程
            try { if (proc != null && !proc.HasExited) proc.Kill(true); } catch { }
        }
    }
}
