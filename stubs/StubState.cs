using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace VideoToText.Stubs;

/// <summary>
/// 替身服务的内存数据：seed.json 的全部内容（用户、学校、字典、课例、ASR 凭据、NLS 账号），
/// 以及 NLS Token 仓库——META CreateToken 与平台 AsrToken 发出的 Token 存在同一处，识别接口据此校验。
/// </summary>
public sealed class StubState
{
    public JsonObject Data { get; }
    private readonly Dictionary<string, long> _tokens = new();

    public StubState(string seedPath) => Data = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();

    /// <summary>发一个 24 小时有效的 Token，返回 (Token, 过期时间戳秒)。</summary>
    public (string Id, long ExpireTime) IssueToken()
    {
        string id = Guid.NewGuid().ToString("N");
        long expire = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400;
        lock (_tokens) _tokens[id] = expire;
        return (id, expire);
    }

    public bool IsLiveToken(string? token)
    {
        lock (_tokens)
            return token != null && _tokens.TryGetValue(token, out long expire) && expire > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public bool IsAppKey(string? appKey) => Data["nls"]!["appKeys"]!.AsArray().Any(k => k?.ToString() == appKey);

    /// <summary>AccessKeyId 对应的 Secret；未知的 AccessKeyId 返回 null。</summary>
    public string? SecretOf(string accessKeyId) => Data["nls"]!["accessKeys"]![accessKeyId]?.ToString();
}
