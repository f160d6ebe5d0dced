using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace VideoToText.Stubs;

/// <summary>
/// 替身服务（stand-in）：在本机 127.0.0.1 上同时代替两个无法获得的服务——
/// 教学平台 dalnoTra（/ajax/UserFunc.ashx、/ajax/AiResearchFunc.ashx）与阿里云 NLS（META CreateToken、极速版识别、实时识别 WebSocket）。
/// 初始数据取自程序目录下的 seed.json，运行期的改动只留在内存里。
/// </summary>
public static class StubServer
{
    /// <summary>极速版单次请求音频上限：100 MB。</summary>
    public const long MaxBodyBytes = 100L * 1024 * 1024;

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = MaxBodyBytes);
        WebApplication app = builder.Build();
        StubState state = new StubState(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        app.UseWebSockets();
        PlatformStub.Map(app, state);
        SpeechStub.Map(app, state);
        return app;
    }
}
