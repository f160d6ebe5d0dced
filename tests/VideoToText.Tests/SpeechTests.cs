/*
 * Checks flash recognition, real-time recognition and NLS token handling against the shared stub,
 * using generated WAV files with tones at known times. Begin times are compared with the tone
 * starts, because the stub opens a sentence at the first loud 100 ms frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoToText.Models;
using VideoToText.Services;
using Xunit;

namespace VideoToText.Tests;

public class SpeechTests
{
    [Fact]
    public async Task Flash_Past90MB_SplitsAtQuietPoint_OffsetsLaterPart_BadTokenRefused()
    {
        // Nothing here depends on changed stub data, so all tests share one stub.
        Stub stub = await Stub.Shared;
        (_, PlatformClient api) = await stub.LoginAsync();
        var (appKey, token, _) = await api.GetAsrTokenAsync(CancellationToken.None);

        // 95 MB ≈ 3113 秒：切成两段，目标切点约 1556.5 秒正落在 1556 秒的音段里，须在附近的静音处切开
        double[] starts = { 5, 1556, 3000 };
        // WriteWav takes the length in seconds, then the tones as (start, length) pairs.
        string wav = TestAudio.WriteWav(95 * 1024 * 1024 / (double)WavUtil.BytesPerSecond, starts.Select(s => (s, 1.0)).ToArray());
        try
        {
            List<string> stages = new List<string>();
            // stages.Add receives the client's progress texts, so the test can tell that a second
            // part was sent.
            List<SentenceItem> got = await FlashRecognizer.RecognizeAsync(Stub.Http, token, appKey, wav, stages.Add, CancellationToken.None);
            Assert.Contains(stages, x => x.Contains("第 2/2 段"));
            Assert.Equal(starts.Length, got.Count);
            // Sentences from the second part must be shifted by the cut position, or their begin
            // times would restart near zero.
            for (int i = 0; i < starts.Length; i++) Assert.InRange(got[i].BeginMs, starts[i] * 1000 - 100, starts[i] * 1000 + 100);
        }
        finally { File.Delete(wav); }

        wav = TestAudio.WriteWav(2, (0.5, 0.5));
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => FlashRecognizer.RecognizeAsync(Stub.Http, "no-such-token", appKey, wav, null, CancellationToken.None));
            // The stub checks the token before anything else, so a bad token gives status
            // 40000001.
            Assert.StartsWith("极速版分析失败（status=40000001）", ex.Message);
        }
        finally { File.Delete(wav); }
    }

    [Fact]
    public async Task Realtime_AtSpeed2_SentencesThroughOnSentence_BadTokenAndAppKeyFail()
    {
        Stub stub = await Stub.Shared;
        (_, PlatformClient api) = await stub.LoginAsync();
        var (appKey, token, _) = await api.GetAsrTokenAsync(CancellationToken.None);
        // The tones start on 100 ms frame boundaries, so the stub reports exactly 500 and 2500.
        string wav = TestAudio.WriteWav(4, (0.5, 1.0), (2.5, 0.8));
        try
        {
            List<long> begins = new List<long>();
            RealtimeTranscriber rt = new RealtimeTranscriber();
            rt.OnSentence += (ms, text) => { Assert.NotEmpty(text); begins.Add(ms); };
            Stopwatch sw = Stopwatch.StartNew();
            await rt.RunAsync(token, appKey, wav, 2, CancellationToken.None);
            Assert.Equal(new long[] { 500, 2500 }, begins);
            Assert.InRange(sw.ElapsedMilliseconds, 1900, 3500);   // 4 秒音频按 2 倍速约 2 秒发完

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new RealtimeTranscriber().RunAsync("no-such-token", appKey, wav, 2, CancellationToken.None));
            // The stub refuses the upgrade with HTTP 403 before accepting the WebSocket, so the
            // error must carry that status.
            Assert.Contains("'403'", ex.Message);
            ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new RealtimeTranscriber().RunAsync(token, "no-such-appkey", wav, 2, CancellationToken.None));
            // A bad app key makes the stub send TaskFailed with 40270002 after StartTranscription.
            Assert.StartsWith("AI 分析失败（40270002）", ex.Message);
        }
        finally { File.Delete(wav); }

        // 音段直到结尾：最后一句在 StopTranscription 之后才到，这时按「停止」应报取消，而不是超时或成功
        wav = TestAudio.WriteWav(1, (0.5, 0.5));
        try
        {
            using CancellationTokenSource cts = new CancellationTokenSource();
            RealtimeTranscriber rt = new RealtimeTranscriber();
            // The tone runs to the end of the one-second file, with no 300 ms pause after it. So
            // the only sentence closes in Finish after StopTranscription, and cancelling there
            // must still surface as cancellation.
            rt.OnSentence += (_, _) => cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rt.RunAsync(token, appKey, wav, 2, cts.Token));
        }
        finally { File.Delete(wav); }
    }

    [Fact]
    public async Task CreateToken_SignedWithSecret_TokenAcceptedByRecognizer_WrongSecretRefused()
    {
        await Stub.Shared;
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // 佛历：Timestamp 仍须按公历 UTC 时间发送
        // The Thai culture uses the Buddhist calendar, 543 years ahead. The stub parses Timestamp
        // with the invariant culture, so a year formatted with the current culture would fall
        // outside 15 minutes and be refused.
        var (token, expire) = await NlsTokenService.CreateTokenAsync(Stub.Http, "LTAIstubKey01", "stubSecret01", CancellationToken.None);
        CultureInfo.CurrentCulture = culture;
        Assert.True(expire > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        string wav = TestAudio.WriteWav(2, (0.5, 0.5));
        // A META token lands in the same token store as platform tokens, so flash recognition
        // accepts it; the one tone at 0.5 s gives one sentence at 500 ms.
        try { Assert.Equal(500, (await FlashRecognizer.RecognizeAsync(Stub.Http, token, "stubAppKey01", wav, null, CancellationToken.None)).Single().BeginMs); }
        finally { File.Delete(wav); }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => NlsTokenService.CreateTokenAsync(Stub.Http, "LTAIstubKey01", "wrong-secret", CancellationToken.None));
        // A wrong secret yields a different HMAC, and the stub answers SignatureDoesNotMatch with
        // status 400.
        Assert.StartsWith("获取Token失败：签名不匹配", ex.Message);
    }

    [Fact]
    public async Task GetToken_ManualThenUnexpiredCachedThenMissingCredentials()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // ManualToken carries spaces on purpose; the expected result shows it is trimmed.
        AppSettings s = new AppSettings { ManualToken = " manual ", CachedToken = "cached", CachedTokenExpire = now + 3600 };
        // A manual token wins even over a valid cached one.
        Assert.Equal("manual", await NlsTokenService.GetTokenAsync(Stub.Http, s, CancellationToken.None));
        s.ManualToken = "";
        // An hour of validity left is enough for the cached token to be reused.
        Assert.Equal("cached", await NlsTokenService.GetTokenAsync(Stub.Http, s, CancellationToken.None));
        s.CachedTokenExpire = now + 200;   // 5 分钟内将过期：不再复用
        // No access key is set, so once the cache is refused the call must fail with this message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => NlsTokenService.GetTokenAsync(Stub.Http, s, CancellationToken.None));
        Assert.StartsWith("未配置访问凭据", ex.Message);
    }
}
