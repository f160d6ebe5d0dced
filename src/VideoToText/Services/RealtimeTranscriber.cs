/*
 * Streams the PCM data of a WAV file over a WebSocket to a speech transcription service and
 * reports each finished sentence with its start time in milliseconds, plus send progress. RunAsync
 * connects with a token header and starts a receive loop alongside the sender. It then sends a
 * start command and waits for the service's started message, sends the audio in 200 ms chunks
 * paced to real time, sends a stop command and waits for completion. The sender and the loop share
 * two TaskCompletionSource signals and the _gotResult flag. The loop fails both signals on any
 * error, so whichever wait is pending sees the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoToText.Services;

/// <summary>
/// 通过阿里云智能语音交互 · 实时语音识别（WebSocket）将本地WAV转写为带时间戳的文本。
/// 比 ASR 异步接口更实时、无需 OSS 中转，长录音也稳定（需按时间节奏发送音频）。
/// </summary>
public sealed class RealtimeTranscriber
{
    /// <summary>
    /// Read once when the type is initialized; the environment variable, when set, replaces the
    /// default gateway.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("NLS_WS_URL") ?? "wss://nls-gateway-cn-shanghai.aliyuncs.com/ws/v1";

    public event Action<long, string>? OnSentence;   // beginMs, text（SentenceEnd）
    public event Action<double>? OnProgress;         // 0~100

    /// <summary>
    /// 转写一个16k/16bit/单声道WAV文件。失败抛出异常。
    /// speed：音频内容的播放倍速（1/2/3），用于按真实时长节奏发送，不影响时间戳。
    /// </summary>
    public async Task RunAsync(string token, string appkey, string wavPath, double speed, CancellationToken ct)
    {
        // The offset is used to seek past the header and the length bounds the sending loop; an
        // empty data chunk fails before any connection is made.
        var (dataOffset, dataLength) = WavUtil.FindDataChunk(wavPath);
        if (dataLength <= 0) throw new InvalidOperationException("音频内容为空");

        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("X-NLS-Token", token);
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        try { await ws.ConnectAsync(new Uri(Endpoint), ct); }
        catch (WebSocketException ex) { throw new InvalidOperationException("连接实时识别服务失败（若提示403，通常是Token无效或已过期，请重新“测试连接”获取）。\n" + ex.Message, ex); }

        string taskId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously so that setting a result from the receive loop does not
        // run the sender's continuation inline on the receiving thread.
        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Started before any command is sent so replies are read while audio is being sent; it is
        // awaited only through the waits below.
        var recvTask = ReceiveLoopAsync(ws, started, completed, ct);
        // Touching the exception on a faulted loop keeps it from being reported as unobserved.
        _ = recvTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); // 观察异常

        try
        {
            // 1) StartTranscription
            await SendJsonAsync(ws, BuildCommand(appkey, taskId, "StartTranscription", new Dictionary<string, object?>
            {
                ["format"] = "pcm",
                ["sample_rate"] = WavUtil.SampleRate,
                ["enable_intermediate_result"] = false,
                ["enable_punctuation_prediction"] = true,
                ["enable_inverse_text_normalization"] = true
            }), ct);

            // 等待 TranscriptionStarted
            await WaitOrFailAsync(started.Task, recvTask, TimeSpan.FromSeconds(15), "等待识别服务启动超时");

            // 2) 流式发送裸PCM，按真实时长节奏
            long sent = 0;
            using (var fs = File.OpenRead(wavPath))
            {
                fs.Seek(dataOffset, SeekOrigin.Begin);
                byte[] buf = new byte[WavUtil.BytesPerMs * 200]; // 200ms/包
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Clamped so that a zero or negative speed cannot divide by zero; pacing is never
                // slower than half of real time.
                double factor = Math.Max(0.5, speed);
                while (sent < dataLength)
                {
                    ct.ThrowIfCancellationRequested();
                    // Checked for every chunk so that a TaskFailed reply or a dropped connection
                    // stops sending early instead of after the whole file.
                    if (recvTask.IsFaulted) await recvTask; // 抛出接收侧异常

                    int toRead = (int)Math.Min(buf.Length, dataLength - sent);
                    int read = fs.Read(buf, 0, toRead);
                    // A file shorter than its header claims ends the loop early; the stop command
                    // is still sent.
                    if (read <= 0) break;

                    await ws.SendAsync(new ArraySegment<byte>(buf, 0, read), WebSocketMessageType.Binary, true, ct);
                    sent += read;
                    OnProgress?.Invoke(sent * 100.0 / dataLength);

                    // 控制发送速度 ≈ 实时（按音频时长 / 倍速）
                    double expectedMs = (sent / WavUtil.BytesPerMs) / factor;
                    long wait = (long)expectedMs - sw.ElapsedMilliseconds;
                    if (wait > 0) await Task.Delay((int)Math.Min(wait, 1000), ct);
                }
            }

            // 3) StopTranscription
            await SendJsonAsync(ws, BuildCommand(appkey, taskId, "StopTranscription", null), ct);

            // 等结果收齐（TranscriptionCompleted）或连接结束/超时
            var done = await Task.WhenAny(completed.Task, recvTask, Task.Delay(TimeSpan.FromSeconds(60), ct));
            // A cancelled token also completes the Delay in WhenAny, so it must be checked before
            // the branches below would treat it as a timeout.
            ct.ThrowIfCancellationRequested(); // 用户已停止：报取消，不当作超时或成功
            if (done == completed.Task)
            {
                await completed.Task;
            }
            else if (done == recvTask)
            {
                // 服务端关闭了连接：若已经收到全部句结果就算成功，否则把原因抛出来
                try { await recvTask; }
                catch when (completed.Task.IsCompletedSuccessfully || _gotResult) { /* 已拿到结果，忽略关闭异常 */ }
                if (!completed.Task.IsCompletedSuccessfully && !_gotResult)
                    throw new InvalidOperationException("与识别服务的连接在返回结果前中断，请重试；若使用了2倍速可改回1倍速再试。");
            }
            else
            {
                throw new TimeoutException("等待识别结束超时");
            }

            // 4) 关闭连接
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); } catch { }
        }
        finally
        {
            // 确保接收协程不再占用缓冲/异常未观察
            try { await Task.WhenAny(recvTask, Task.Delay(2000, CancellationToken.None)); } catch { }
        }
    }

    // 是否已收到过任意一句结果（用于容忍部分网络环境下的晚关闭）
    private volatile bool _gotResult;

    /// <summary>
    /// Accumulates frames in the stream until EndOfMessage, then decodes the whole message as UTF-8
    /// JSON. A Close frame, a TaskFailed message or a cancelled receive all reach the catch block,
    /// which fails both signals before rethrowing.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, TaskCompletionSource<bool> started, TaskCompletionSource<bool> completed, CancellationToken ct)
    {
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (res.MessageType == WebSocketMessageType.Close)
                {
                    throw new InvalidOperationException("连接被服务端关闭：" + ws.CloseStatusDescription);
                }
                ms.Write(buf, 0, res.Count);
                if (!res.EndOfMessage) continue;

                string json = Encoding.UTF8.GetString(ms.ToArray());
                ms.SetLength(0);
                HandleMessage(json, started, completed);
                // Stops reading once completion is signalled; any later frames are left unread.
                if (completed.Task.IsCompletedSuccessfully) return;
            }
        }
        catch (Exception ex)
        {
            started.TrySetException(ex);
            completed.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Messages without a header or with an unrecognized name are ignored. Status and status text
    /// are read only for the failure message, and status falls back to a fixed value when it is
    /// missing or not a number.
    /// </summary>
    private void HandleMessage(string json, TaskCompletionSource<bool> started, TaskCompletionSource<bool> completed)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("header", out var header)) return;

        string? name = header.TryGetProperty("name", out var n) ? n.GetString() : "";
        long status = header.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 20000000;
        var statusText = header.TryGetProperty("status_text", out var st) ? st.GetString() : "";

        switch (name)
        {
            case "TranscriptionStarted":
                started.TrySetResult(true);
                break;

            case "SentenceEnd":
                if (root.TryGetProperty("payload", out var pay))
                {
                    string? text = pay.TryGetProperty("result", out var rt) ? rt.GetString() : null;
                    // A missing or non-numeric begin_time is reported as 0.
                    long begin = pay.TryGetProperty("begin_time", out var bt) && bt.ValueKind == JsonValueKind.Number ? bt.GetInt64() : 0;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        _gotResult = true;
                        OnSentence?.Invoke(begin, text.Trim());
                    }
                }
                break;

            case "TranscriptionCompleted":
                completed.TrySetResult(true);
                break;

            case "TaskFailed":
                // Throwing here unwinds the receive loop, which turns it into failures of both
                // signals and of the loop task.
                throw new InvalidOperationException($"AI 分析失败（{status}）：{statusText}\n" +
                    "常见原因：Token无效/过期(40000001)、AppKey不存在(40270002)、账号欠费或服务未开通。");
        }
    }

    /// <summary>
    /// Every command gets a fresh message_id but shares the run's task_id. The payload key is left
    /// out when it is null, as for the stop command.
    /// </summary>
    private static string BuildCommand(string appkey, string taskId, string name, Dictionary<string, object?>? payload)
    {
        var cmd = new Dictionary<string, object?>
        {
            ["header"] = new Dictionary<string, object?>
            {
                ["message_id"] = Guid.NewGuid().ToString("N"),
                ["task_id"] = taskId,
                ["namespace"] = "SpeechTranscriber",
                ["name"] = name,
                ["appkey"] = appkey
            }
        };
        if (payload != null) cmd["payload"] = payload;
        return JsonSerializer.Serialize(cmd);
    }

    private static async Task SendJsonAsync(ClientWebSocket ws, string json, CancellationToken ct)
    {
        var data = Encoding.UTF8.GetBytes(json);
        await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>等 waitFor 完成；若 recv 先出异常/连接中断则抛出；超时则抛出。</summary>
    private static async Task WaitOrFailAsync(Task waitFor, Task recv, TimeSpan timeout, string timeoutMsg)
    {
        // The timeout has no token; cancellation arrives instead through the receive loop, whose
        // cancelled ReceiveAsync faults the waited signal.
        var done = await Task.WhenAny(waitFor, recv, Task.Delay(timeout));
        if (done == waitFor)
        {
            await waitFor;
            return;
        }
        if (done == recv)
        {
            // A faulted loop rethrows here; a loop that ended normally is still accepted if the
            // awaited signal succeeded.
            await recv; // 会抛出接收异常
            // recv 正常结束说明连接已关闭但未收到期望消息
            if (waitFor.IsCompletedSuccessfully) { await waitFor; return; }
            throw new InvalidOperationException("与识别服务的连接已中断");
        }
        throw new TimeoutException(timeoutMsg);
    }
}
