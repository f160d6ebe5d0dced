using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoToText.Stubs;

/// <summary>
/// 阿里云智能语音交互（NLS）的替身：
/// GET / Action=CreateToken（META，校验 HMAC-SHA1 签名后发 Token）、
/// POST /stream/v1/FlashRecognizer（录音文件识别极速版）、WebSocket /ws/v1（实时语音识别）。
/// 照 NlsTokenService / FlashRecognizer / RealtimeTranscriber 发送与读取的内容实现；识别本身见 EnergySegmenter。
/// </summary>
public static class SpeechStub
{
    private const long Success = 20000000;

    /// <summary>META 接口的字段名首字母大写（Token.Id / Message），不走 Web 默认的 camelCase。</summary>
    private static readonly JsonSerializerOptions Pascal = new JsonSerializerOptions();

    public static void Map(WebApplication app, StubState s)
    {
        app.MapGet("/", (HttpRequest req) => CreateToken(s, req.Query));
        app.MapPost("/stream/v1/FlashRecognizer", (HttpRequest req) => FlashAsync(s, req));
        app.Map("/ws/v1", (HttpContext ctx) => TranscribeAsync(s, ctx));
    }

    /// <summary>按阿里云 OpenAPI 规则重算签名（除 Signature 外的参数按字典序编码拼接），与请求的签名一致、Timestamp 在 15 分钟内才发 Token。</summary>
    private static IResult CreateToken(StubState s, IQueryCollection q)
    {
        string? secret = s.SecretOf(q["AccessKeyId"].ToString());
        if (q["Action"] != "CreateToken" || secret == null)
            return Results.Json(new { Code = "InvalidAccessKeyId.NotFound", Message = "AccessKeyId 不存在" }, Pascal, statusCode: 404);
        string canonical = string.Join("&", q.Where(kv => kv.Key != "Signature").OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString())));
        using HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret + "&"));
        string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET&%2F&" + Uri.EscapeDataString(canonical))));
        if (expected != q["Signature"].ToString())
            return Results.Json(new { Code = "SignatureDoesNotMatch", Message = "签名不匹配，请检查 AccessKeySecret" }, Pascal, statusCode: 400);
        if (!DateTime.TryParseExact(q["Timestamp"], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime ts) || Math.Abs((DateTime.UtcNow - ts).TotalMinutes) > 15)
            return Results.Json(new { Code = "InvalidTimeStamp.Expired", Message = "Timestamp 不是 15 分钟内的 UTC 时间" }, Pascal, statusCode: 400);
        (string id, long expire) = s.IssueToken();
        return Results.Json(new { Token = new { Id = id, ExpireTime = expire, UserId = q["AccessKeyId"].ToString() } }, Pascal);
    }

    private static async Task<IResult> FlashAsync(StubState s, HttpRequest req)
    {
        if (!s.IsLiveToken(req.Headers["X-NLS-Token"])) return Fail(40000001, "Token 无效或已过期");
        if (!s.IsAppKey(req.Query["appkey"])) return Fail(40270002, "AppKey 不存在");
        if (req.ContentLength > StubServer.MaxBodyBytes) return Fail(40000004, "音频超过 100 MB");
        using MemoryStream body = new MemoryStream();
        await req.Body.CopyToAsync(body);
        byte[] wav = body.GetBuffer();
        (int offset, int length) = DataChunk(wav, (int)body.Length);
        // Only 16 kHz mono 16-bit PCM WAV is accepted here, and the format and sample_rate query
        // parameters are ignored. The NLS flash recognizer also takes other formats and sample
        // rates.
        if (length < 0) return Fail(40000003, "音频须为 16kHz 单声道 16bit PCM 的 WAV");

        EnergySegmenter seg = new EnergySegmenter();
        List<Sentence> all = seg.Feed(wav, offset, length);
        all.AddRange(seg.Finish());
        return Results.Json(new
        {
            status = Success, message = "SUCCESS",
            flash_result = new
            {
                duration = length / 32,
                sentences = all.Select(x => new { text = x.Text, begin_time = x.BeginMs, end_time = x.EndMs }),
            },
        });
    }

    private static IResult Fail(long status, string message) => Results.Json(new { status, message });

    /// <summary>WAV 的 data 块 (偏移, 长度)；不是 16k/16bit/单声道 PCM 时长度为 -1。</summary>
    private static (int Offset, int Length) DataChunk(byte[] b, int n)
    {
        if (n < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return (0, -1);
        bool pcm16kMono = false;
        for (int p = 12; p + 8 <= n;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = BitConverter.ToInt32(b, p + 4);
            if (id == "fmt " && p + 24 <= n)
                pcm16kMono = BitConverter.ToInt16(b, p + 8) == 1 && BitConverter.ToInt16(b, p + 10) == 1
                    && BitConverter.ToInt32(b, p + 12) == 16000 && BitConverter.ToInt16(b, p + 22) == 16;
            if (id == "data") return pcm16kMono ? (p + 8, Math.Min(n - p - 8, size < 0 ? int.MaxValue : size)) : (0, -1);
            p += 8 + size + (size & 1);
            if (size < 0) break;
        }
        return (0, -1);
    }

    /// <summary>实时识别：StartTranscription → 二进制 PCM 帧 → StopTranscription；每句结束推 SentenceEnd。</summary>
    private static async Task TranscribeAsync(StubState s, HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        if (!s.IsLiveToken(ctx.Request.Headers["X-NLS-Token"])) { ctx.Response.StatusCode = 403; return; }
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        EnergySegmenter seg = new EnergySegmenter();
        string taskId = "";
        byte[] buf = new byte[64 * 1024];
        using MemoryStream msg = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            List<Sentence> ended = new List<Sentence>();
            bool stop = false;
            if (r.MessageType == WebSocketMessageType.Binary)
                ended = seg.Feed(msg.GetBuffer(), 0, (int)msg.Length);
            else
            {
                using JsonDocument doc = JsonDocument.Parse(msg.ToArray());
                JsonElement header = doc.RootElement.GetProperty("header");
                taskId = header.TryGetProperty("task_id", out JsonElement t) ? t.GetString() ?? "" : "";
                string name = header.GetProperty("name").GetString() ?? "";
                // The StartTranscription payload (format, sample rate, options) is ignored here.
                // SentenceBegin is never sent, unlike the NLS service, which sends it when each
                // sentence starts.
                if (name == "StartTranscription")
                {
                    if (!s.IsAppKey(header.TryGetProperty("appkey", out JsonElement k) ? k.GetString() : null))
                    {
                        await SendAsync(ws, "TaskFailed", taskId, null, 40270002, "APPKEY_NOT_EXIST：AppKey 不存在");
                        await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "task failed", CancellationToken.None);
                        return;
                    }
                    await SendAsync(ws, "TranscriptionStarted", taskId, new { session_id = taskId });
                }
                stop = name == "StopTranscription";
                if (stop) ended = seg.Finish();
            }
            msg.SetLength(0);
            foreach (Sentence x in ended)
                await SendAsync(ws, "SentenceEnd", taskId, new { time = x.EndMs, begin_time = x.BeginMs, result = x.Text });
            if (stop) await SendAsync(ws, "TranscriptionCompleted", taskId, null);
        }
        if (ws.State == WebSocketState.CloseReceived)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    private static Task SendAsync(WebSocket ws, string name, string taskId, object? payload, long status = Success, string statusText = "Gateway:SUCCESS:Success.")
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            header = new { @namespace = "SpeechTranscriber", name, status, status_text = statusText, task_id = taskId, message_id = Guid.NewGuid().ToString("N") },
            payload,
        });
        return ws.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
