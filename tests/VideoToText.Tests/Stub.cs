/*
 * Starts the stub server from stubs/ on a free localhost port and wraps it for tests. StartAsync
 * gives each caller its own instance with fresh seed data. Shared lazily starts one instance for
 * the whole process and points the recognition environment variables at it. LoginAsync signs in a
 * seed user against whichever instance it is called on.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using VideoToText.Services;
using VideoToText.Stubs;
using Xunit;

namespace VideoToText.Tests;

/// <summary>测试辅助：在 127.0.0.1 的空闲端口上启动 stubs/ 的替身服务，并像 MainWindow 那样登录。</summary>
public sealed class Stub : IAsyncDisposable
{
    /// <summary>
    /// One client for every stub instance, so tests do not each open their own connections.
    /// </summary>
    public static readonly HttpClient Http = new HttpClient();

    private readonly WebApplication _app;
    public string Url { get; }

    private Stub(WebApplication app)
    {
        _app = app;
        // Binding to port 0 lets the OS pick the port, so the real address is only known from the
        // bound URL after StartAsync.
        Url = app.Urls.First();
    }

    /// <summary>新起一个实例，数据是 seed.json 的全新副本。</summary>
    public static async Task<Stub> StartAsync()
    {
        WebApplication app = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>
    /// Lazy ensures the shared server starts once and the environment variables are set before the
    /// first test awaits Shared.
    /// </summary>
    private static readonly Lazy<Task<Stub>> SharedStub = new Lazy<Task<Stub>>(async () =>
    {
        Stub s = await StartAsync();
        Environment.SetEnvironmentVariable("NLS_FLASH_URL", s.Url + "/stream/v1/FlashRecognizer");
        Environment.SetEnvironmentVariable("NLS_WS_URL", "ws" + s.Url[4..] + "/ws/v1");
        Environment.SetEnvironmentVariable("NLS_META_URL", s.Url + "/");
        return s;
    });

    /// <summary>识别服务地址在类型初始化时读环境变量，故整个测试进程共用这一个实例；只用于不改数据的测试。</summary>
    public static Task<Stub> Shared => SharedStub.Value;

    /// <summary>用种子用户登录，像 MainWindow 一样把 userID_schoolID 记入 UserMemo。</summary>
    public async Task<(AppSettings Settings, PlatformClient Api)> LoginAsync(string user = "zhangwei", string pwd = "zw123456")
    {
        AppSettings s = new AppSettings { PlatformBaseUrl = Url };
        PlatformClient api = new PlatformClient(Http, s);
        LoginResult login = await api.LoginAsync(user, pwd);
        Assert.True(login.Ok);
        // This gives a memo such as "12_3" when UserID is 12 and SchoolID is 3.
        s.UserMemo = login.UserID + "_" + login.SchoolID;
        return (s, api);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
