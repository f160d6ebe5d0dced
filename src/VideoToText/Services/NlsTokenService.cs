/*
 * Supplies a speech-service token from the first available source: a manually entered token, a
 * cached token with more than five minutes left, or a new token requested with the stored
 * AccessKey pair. A newly obtained token and its expiry are stored in the settings and saved to
 * disk. CreateTokenAsync sorts the parameters into a percent-encoded canonical query and signs the
 * method, path and query with HMAC-SHA1. It sends a GET with the Base64 signature placed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoToText.Services;

/// <summary>
/// 通过阿里云 META API 用 AccessKey 生成 NLS Token（CreateToken）。
/// 官方签名算法(HMAC-SHA1 + SignatureVersion 1.0)，返回 Token 及过期时间。
/// </summary>
public static class NlsTokenService
{
    /// <summary>
    /// When NLS_META_URL is set, it overrides the endpoint.
    /// </summary>
    private static readonly string MetaEndpoint = Environment.GetEnvironmentVariable("NLS_META_URL") ?? "https://nls-meta.cn-shanghai.aliyuncs.com/";

    /// <summary>
    /// 获取可用 Token：优先手工 Token → 缓存未过期 Token → 用密钥向 META 申请。
    /// </summary>
    public static async Task<string> GetTokenAsync(HttpClient http, AppSettings s, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(s.ManualToken)) return s.ManualToken.Trim();

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Example: with an expiry of 1000, now = 650 uses the cache because 700 > 650, while now =
        // 750 requests a new token. An expiry of 0 never passes, so such a token is fetched again
        // on every call.
        if (!string.IsNullOrEmpty(s.CachedToken) && s.CachedTokenExpire - 300 > now) return s.CachedToken;

        // Reading AccessKeySecret decrypts the stored value here. A value that cannot be decrypted
        // reads as empty and leads to the error below.
        string akId = (s.AccessKeyId ?? "").Trim(), akSecret = s.AccessKeySecret;
        if (string.IsNullOrEmpty(akId) || string.IsNullOrEmpty(akSecret))
            throw new InvalidOperationException("未配置访问凭据：请在设置中填写 AccessKeyId / AccessKeySecret（自动获取Token），或直接粘贴智能语音交互控制台生成的 Token。");

        (string token, long expire) = await CreateTokenAsync(http, akId, akSecret, ct);
        s.CachedToken = token;
        s.CachedTokenExpire = expire;
        s.Save();
        return token;
    }

    /// <summary>直接调用 META 服务生成 Token。</summary>
    public static async Task<(string token, long expireTime)> CreateTokenAsync(HttpClient http, string accessKeyId, string accessKeySecret, CancellationToken ct)
    {
        // 公共请求参数（按字典序参与签名）
        SortedDictionary<string, string> p = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["AccessKeyId"] = accessKeyId,
            ["Action"] = "CreateToken",
            ["Format"] = "JSON",
            ["RegionId"] = "cn-shanghai",
            ["SignatureMethod"] = "HMAC-SHA1",
            ["SignatureNonce"] = Guid.NewGuid().ToString("N"),
            ["SignatureVersion"] = "1.0",
            ["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["Version"] = "2019-02-28"
        };

        // The SortedDictionary's ordinal comparer orders keys by character code, which fixes the
        // parameter order of this canonical string. The nonce and the UTC timestamp differ on
        // every call.
        string canonical = string.Join("&", p.Select(kv => PercentEncode(kv.Key) + "=" + PercentEncode(kv.Value)));
        // The canonical query is encoded a second time here, so its "&" and "=" become %26 and
        // %3D; "/" becomes %2F.
        string toSign = "GET&" + PercentEncode("/") + "&" + PercentEncode(canonical);

        string signature;
        // The HMAC key is the secret with "&" appended.
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret + "&")))
            signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));

        // The query sent is the exact canonical string that was signed, so the two must match byte
        // for byte.
        string url = MetaEndpoint + "?Signature=" + PercentEncode(signature) + "&" + canonical;

        using HttpResponseMessage resp = await http.GetAsync(url, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("Token", out JsonElement tk) && tk.TryGetProperty("Id", out JsonElement id) && id.ValueKind == JsonValueKind.String)
            {
                long expire = 0;
                // ExpireTime may be a number or a numeric string. Anything else leaves 0.
                if (tk.TryGetProperty("ExpireTime", out JsonElement et))
                {
                    if (et.ValueKind == JsonValueKind.Number) expire = et.GetInt64();
                    else if (et.ValueKind == JsonValueKind.String) long.TryParse(et.GetString(), out expire);
                }
                return (id.GetString()!, expire);
            }
            string? msg = root.TryGetProperty("Message", out JsonElement m) ? m.GetString() : body;
            // This is not a JsonException, so it passes through the catch below unchanged.
            throw new InvalidOperationException("获取Token失败：" + msg);
        }
        catch (JsonException)
        {
            // Only a body that fails to parse as JSON ends up here.
            throw new InvalidOperationException($"获取Token失败（HTTP {(int)resp.StatusCode}）：{Truncate(body, 300)}");
        }
    }

    /// <summary>阿里云 OpenAPI 签名要求的 percent-encoding（仅保留 A-Z a-z 0-9 - _ . ~，其余按 UTF-8 字节编码为 %XX）。</summary>
    private static string PercentEncode(string value)
    {
        StringBuilder sb = new StringBuilder();
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");

        foreach (byte b in bytes)
        {
            // Each byte is tested on its own. Bytes of multi-byte UTF-8 characters are all 0x80 or
            // above and never match the unreserved set, so "é" becomes "%C3%A9" and a space
            // becomes "%20".
            char c = (char)b;
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                c == '-' || c == '_' || c == '.' || c == '~')
            {
                sb.Append(c);
            }
            else
            {
                // Hex digits are uppercase; for example, "+" becomes "%2B".
                sb.Append('%').Append(b.ToString("X2"));
            }
        }
        return sb.ToString();
    }

    private static string Truncate(string? s, int n) => (s != null && s.Length > n) ? s.Substring(0, n) + "…" : (s ?? "");
}
