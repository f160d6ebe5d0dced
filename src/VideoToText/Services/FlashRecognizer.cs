/*
 * Sends a 16 kHz mono PCM WAV file to the speech service's flash recognition REST endpoint. It
 * returns the sentences with start times in milliseconds from the start of the file.
 * RecognizeAsync locates the WAV data chunk and splits it into parts of about MaxPartBytes, moving
 * each cut to a quiet point. It posts each part in order as a self-contained WAV. Sentence times
 * from each part are shifted by that part's offset, so the merged list shares one timeline. Any
 * failed part throws and ends the run without partial results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VideoToText.Models;

namespace VideoToText.Services;

/// <summary>
/// 调用阿里云「录音文件识别极速版」RESTful API。
/// 单次请求音频有大小上限，故超过约 90MB 时先按静音点切片，再分别上传识别并合并结果。
/// </summary>
public static class FlashRecognizer
{
    /// <summary>
    /// When the NLS_FLASH_URL environment variable is set, it replaces the default endpoint. It is
    /// read once, when the class is first used.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("NLS_FLASH_URL") ?? "https://nls-gateway-cn-shanghai.aliyuncs.com/stream/v1/FlashRecognizer";

    /// <summary>切片阈值（官方上限约 100MB，取 90MB 提前切）</summary>
    private const long MaxPartBytes = 90 * 1024 * 1024;

    /// <param name="http">HttpClient</param>
    /// <param name="token">阿里云 NLS Token（经 X-NLS-Token 请求头传递）</param>
    /// <param name="appkey">NLS AppKey（作为请求参数）</param>
    /// <param name="wavPath">16k 单声道 PCM WAV 文件路径</param>
    /// <param name="stage">进度回调</param>
    public static async Task<List<SentenceItem>> RecognizeAsync(HttpClient http, string token, string appkey,
        string wavPath, Action<string>? stage, CancellationToken ct)
    {
        (long dataOffset, long dataSize) = WavUtil.FindDataChunk(wavPath);
        // An empty or missing data chunk is rejected before any request is sent.
        if (dataSize <= 0) throw new InvalidOperationException("音频内容为空");

        // 生成所有分片（顺序）
        List<(long off, long size)> parts = new List<(long, long)>();
        // Offsets in parts are relative to the start of the data chunk, not the file. 90 MiB is
        // 94,371,840 bytes, which at 32,000 bytes per second of 16 kHz mono 16-bit audio is
        // roughly 49 minutes per part.
        if (dataSize <= MaxPartBytes)
        {
            parts.Add((0, dataSize));
        }
        else
        {
            using (FileStream fs = File.OpenRead(wavPath))
            {
                // Example: 200 MiB of data gives n = ceil(200/90) = 3 and a target part size of
                // about 66.7 MiB. Cut points are then sought near 66.7 MiB and 133.3 MiB.
                int n = (int)Math.Ceiling(dataSize / (double)MaxPartBytes);
                long part = dataSize / n;                  // 每段目标约数，再找静音微调
                long start = 0;
                for (int i = 1; i < n; i++)
                {
                    long target = i * part;
                    // WavUtil.FindQuietSplit picks a cut near the target, given 256000 as its
                    // search argument. The returned end becomes the next part's start, so parts
                    // are contiguous.
                    long end = WavUtil.FindQuietSplit(fs, dataOffset, dataSize, target, 256000L);
                    // If the cut does not move past the current start, the part falls back to the
                    // plain target size, which keeps each part non-empty.
                    if (end <= start) end = Math.Min(dataSize, start + part);  // 兜底
                    parts.Add((start, end - start));
                    start = end;
                }
                // The last part takes whatever remains, so the part sizes add up to dataSize.
                parts.Add((start, dataSize - start));
            }
        }

        List<SentenceItem> all = new List<SentenceItem>();
        for (int i = 0; i < parts.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            stage?.Invoke(parts.Count == 1 ? $"AI 分析中（极速版）…" : $"AI 分析中（极速版 第 {i + 1}/{parts.Count} 段）…");

            (long off, long size) = parts[i];
            // 拼装临时 WAV(仅本段数据 + 标准 44 字节头)
            byte[] wav = new byte[44 + size];
            // Each request body is a header from WavUtil.BuildHeader for this part's size,
            // followed by only this part's samples.
            System.Buffer.BlockCopy(WavUtil.BuildHeader((int)size), 0, wav, 0, 44);
            using (FileStream fs = File.OpenRead(wavPath))
            {
                fs.Seek(dataOffset + off, SeekOrigin.Begin);
                int got = 0;
                // Loops because FileStream.Read may return fewer bytes than requested. If the file
                // ends early, the rest of the buffer stays zero.
                while (got < size)
                {
                    int n = fs.Read(wav, 44 + got, (int)(size - got));
                    if (n <= 0) break;
                    got += n;
                }
            }

            // Converts the part's byte offset to milliseconds. Sentence times counted from the
            // start of the uploaded part then line up with the whole file.
            long offsetMs = off / WavUtil.BytesPerMs;
            List<SentenceItem> clips = await PostAsync(http, token, appkey, wav, ct);
            foreach (SentenceItem s in clips)
            {
                s.BeginMs += offsetMs;
                all.Add(s);
            }
        }

        return all;
    }

    private static async Task<List<SentenceItem>> PostAsync(HttpClient http, string token, string appkey, byte[] wavBytes, CancellationToken ct)
    {
        // The app key is escaped for the query string. Format, sample rate and the punctuation and
        // text-normalization flags are fixed.
        string url = Endpoint + "?appkey=" + Uri.EscapeDataString(appkey)
                              + "&format=wav&sample_rate=16000"
                              + "&enable_punctuation_prediction=true"
                              + "&enable_inverse_text_normalization=true";

        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-NLS-Token", token);
        req.Content = new ByteArrayContent(wavBytes);
        req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");

        using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);

        JsonDocument doc;
        // A body that is not JSON, such as an HTML error page, becomes an error carrying the HTTP
        // status and at most 300 characters of the body.
        try { doc = JsonDocument.Parse(body); }
        catch { throw new InvalidOperationException($"极速版接口返回异常（HTTP {(int)resp.StatusCode}）：{Truncate(body, 300)}"); }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            long status = root.TryGetProperty("status", out JsonElement st) && st.ValueKind == JsonValueKind.Number ? st.GetInt64() : -1;
            // Only status 20000000 counts as success; a missing or non-numeric status reads as -1
            // and fails. The error uses the service's message if present, otherwise the truncated
            // body.
            if (status != 20000000)
            {
                string? msg = root.TryGetProperty("message", out JsonElement em) ? em.GetString() : Truncate(body, 300);
                throw new InvalidOperationException($"极速版分析失败（status={status}）：{msg}\n" +
                    "若提示未开通/无权限（如 ACCESS_DENIED、Freeze 等），请在阿里云控制台开通「录音文件识别极速版」，或在本程序设置中切换为「实时语音识别」模式。");
            }
            List<SentenceItem> result = new List<SentenceItem>();
            if (root.TryGetProperty("flash_result", out JsonElement flash) &&
                flash.TryGetProperty("sentences", out JsonElement sens) && sens.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement s in sens.EnumerateArray())
                {
                    string? t = s.TryGetProperty("text", out JsonElement et) ? et.GetString() : null;
                    // Blank sentences are dropped and text is trimmed. A sentence without a
                    // numeric begin_time starts at 0.
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    long b = s.TryGetProperty("begin_time", out JsonElement eb) && eb.ValueKind == JsonValueKind.Number ? eb.GetInt64() : 0;
                    result.Add(new SentenceItem { BeginMs = b, Text = t.Trim() });
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Adds the ellipsis only when the text was actually cut.
    /// </summary>
    private static string Truncate(string? s, int n) => (s != null && s.Length > n) ? s.Substring(0, n) + "…" : (s ?? "");
}
