/*
 * Holds the user's local settings as one JSON object under the roaming application-data folder.
 * Load reads it and Save writes the whole object back. The AccessKeySecret property is a plaintext
 * view over AccessKeySecretProtected: setting it encrypts with Windows DPAPI and stores Base64,
 * and each read decrypts again. Properties marked JsonIgnore, such as the user and school IDs
 * split out of UserMemo, are computed from stored fields and never written. The token service
 * updates the cached token fields and calls Save itself.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoToText.Services;

/// <summary>
/// 本地配置（保存在 %APPDATA%\VideoToText\settings.json）。
/// 敏感字段（AccessKeySecret 等）用 Windows DPAPI 加密后再落盘，不存明文。
/// </summary>
public class AppSettings
{
    /// <summary>阿里云 NLS AppKey（非敏感，明文保存）</summary>
    public string AppKey { get; set; } = "YOUR_NLS_APPKEY";

    /// <summary>阿里云 AccessKeyId（非敏感，明文保存）</summary>
    public string AccessKeyId { get; set; } = "";

    /// <summary>AccessKeySecret（密文保存，DPAPI 加密后 Base64）</summary>
    public string AccessKeySecretProtected { get; set; } = "";

    /// <summary>手工临时 Token（优先使用）</summary>
    public string ManualToken { get; set; } = "";

    /// <summary>缓存的 Token 与过期时间戳(秒)</summary>
    public string CachedToken { get; set; } = "";
    /// <summary>
    /// Unix time in seconds. The token service reuses CachedToken only while this value is more
    /// than 300 seconds ahead of now.
    /// </summary>
    public long CachedTokenExpire { get; set; }

    /// <summary>"flash" 极速版（推荐，快）/ "file" 录音文件识别（兼容）/ "rest" 实时逐段识别</summary>
    public string Mode { get; set; } = "flash";

    /// <summary>音频播放倍速（1~3，实时转文本用加速播放加快转录）</summary>
    public double Speed { get; set; } = 1.0;

    /// <summary>进入实时页面自动开始播放并采集转录</summary>
    public bool AutoStart { get; set; } = true;

    /// <summary>转录结果是否带时间戳（[mm:ss]）</summary>
    public bool IncludeTimestamps { get; set; } = false;

    // ---------- 课程语料平台 ----------
    /// <summary>课程语料平台系统域名</summary>
    public string PlatformBaseUrl { get; set; } = "https://www.corpus-platform.example";

    /// <summary>登录账号（备忘，格式 用户ID_学校ID）</summary>
    public string UserMemo { get; set; } = "";
    /// <summary>登录用户 UserID（即 userMemo 里 "_" 左边的部分）</summary>
    [JsonIgnore]
    public string PlatformUserID
    {
        // Splits on every underscore and takes the first piece. So "u01_s02" gives "u01", "u01"
        // alone gives "u01", and an empty or null memo gives "".
        get { string[] p = (UserMemo ?? "").Split('_'); return p.Length > 0 ? p[0].Trim() : ""; }
    }
    /// <summary>登录学校ID（即 userMemo 里 "_" 右边的部分）</summary>
    [JsonIgnore]
    public string PlatformSchoolID
    {
        // Takes only the second piece. "u01_s02" gives "s02", "u01_s02_x" still gives "s02", and a
        // memo with no underscore gives "".
        get { string[] p = (UserMemo ?? "").Split('_'); return p.Length > 1 ? p[1].Trim() : ""; }
    }
    /// <summary>登录上报端（win32/web/android/ios）</summary>
    public string FromCode { get; set; } = "win32";
    /// <summary>登录后回显的教师姓名（自动从登录结果填充，只读展示）</summary>
    public string UserXM { get; set; } = "";
    /// <summary>登录后回显的学校名称（自动从登录结果填充，只读展示）</summary>
    public string SchoolName { get; set; } = "";

    // ---------- 敏感字段访问（密文↔明文）----------
    [JsonIgnore]
    public string AccessKeySecret
    {
        get
        {
            if (string.IsNullOrEmpty(AccessKeySecretProtected)) return "";
            // Any failure, such as bad Base64 or ciphertext made under another account, yields an
            // empty string rather than an exception.
            try
            {
                byte[] bytes = System.Convert.FromBase64String(AccessKeySecretProtected);
                // CurrentUser scope ties the ciphertext to the Windows account that encrypted it,
                // so a settings file copied to another account or machine cannot be read here.
                byte[] plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }
        set
        {
            // An empty value clears the stored ciphertext instead of encrypting an empty string.
            AccessKeySecretProtected = string.IsNullOrEmpty(value) ? "" :
                System.Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
    }

    // ---------- 加载 / 保存 ----------
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoToText");
    private static string SettingsPath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        // A missing file, unreadable JSON, or a document that is literally null all fall through
        // to a fresh default instance. No error reaches the caller.
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                AppSettings? s = JsonSerializer.Deserialize<AppSettings>(json);
                if (s != null) return s;
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            JsonSerializerOptions opt = new JsonSerializerOptions { WriteIndented = true };
            // Overwrites the previous file with every public property not marked JsonIgnore.
            // Errors such as denied access are swallowed, so a failed save goes unnoticed.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, opt));
        }
        catch { }
    }

    /// <summary>
    /// Reading this decrypts the secret, so it is false when a saved ciphertext can no longer be
    /// decrypted.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(AccessKeyId) && !string.IsNullOrEmpty(AccessKeySecret);
}
