/*
 * Talks to the lesson-recording platform over form-encoded POSTs and turns its JSON replies into
 * the app's item types. Login goes to its own user endpoint and succeeds only when msg is "suc".
 * Every other call builds a field dictionary and goes through PostAsync, which checks settings,
 * sends to one fixed handler URL, turns connection failures and 404s into readable errors, and
 * returns a cloned root only when msg is "ok". Fields are read through GetStr and GetInt, which
 * give "" or 0 for missing or mistyped values. The base URL and the user and school IDs are read
 * from the shared AppSettings on each call, so edited settings apply to the next request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoToText.Services;

/// <summary>
/// 课堂实录平台对接客户端。
/// 与 dalnoTra 的 ajax/AiResearchFunc.ashx 交互：SchoolList / CorpusList。
/// 协议：POST Form{func, schoolID, userID}；响应 {"msg":"ok","rows":[...]} 或 {"msg":"err","memo":"原因"}。
/// </summary>
public class PlatformClient
{
    /// <summary>
    /// Shared HTTP client passed in by the caller; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Settings are read at call time rather than copied, so later edits to the base URL or
    /// identity take effect without a new client.
    /// </summary>
    private readonly AppSettings _s;

    public PlatformClient(HttpClient http, AppSettings settings)
    {
        _http = http;
        _s = settings;
    }

    /// <summary>AiResearchFunc.ashx 的完整 URL（相对 dalnoTra 虚拟目录根）。</summary>
    private string Endpoint =>
        (_s.PlatformBaseUrl ?? "").TrimEnd('/') + "/ajax/AiResearchFunc.ashx";

    /// <summary>
    /// 登录：POST {站点}/ajax/UserFunc.ashx，func=loginForWin32&userName&userPWD
    /// 命中 userName+userPWD 返回 msg="suc" 与 userID/schoolID/userXM/school/schoolCount；否则 msg="err"。
    /// 注意该接口返回的是 msg（非 result）。
    /// </summary>
    public async Task<LoginResult> LoginAsync(string userName, string userPWD, CancellationToken ct = default)
    {
        // Checked here because login does not go through PostAsync, which holds the same check for
        // the other calls.
        if (string.IsNullOrWhiteSpace(_s.PlatformBaseUrl))
            throw new InvalidOperationException("未配置站点地址。");
        string loginUrl = (_s.PlatformBaseUrl ?? "").TrimEnd('/') + "/ajax/UserFunc.ashx";

        // Null credentials become empty strings so the form always carries both keys.
        var d = new Dictionary<string, string>
        {
            ["func"] = "loginForWin32",
            ["userName"] = userName ?? "",
            ["userPWD"] = userPWD ?? "",
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, loginUrl)
        {
            Content = new FormUrlEncodedContent(d),
        };

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)   // 调用方取消：原样抛出，不当作连接失败
        {
            throw new InvalidOperationException(
                $"无法连接平台：{loginUrl}\n请确认站点地址正确、网络可达。\n{ex.Message}", ex);
        }
        string raw = await resp.Content.ReadAsStringAsync(ct);
        // The body is read before the status check, but a 404 ignores it; any other status, error
        // codes included, is judged only by the JSON body.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException($"登录接口不可达 (404)：{loginUrl}");

        JsonDocument doc;
        // A non-JSON body, such as an HTML error page, becomes a message holding the HTTP code and
        // at most 200 characters of the body.
        try { doc = JsonDocument.Parse(raw); }
        catch
        { throw new InvalidOperationException($"登录返回异常（HTTP {(int)resp.StatusCode}）：{Truncate(raw, 200)}"); }

        using (doc)
        {
            var root = doc.RootElement;
            string msg = GetStr(root, "msg");
            // Only the exact string "suc" counts; a missing msg yields "" from GetStr and is
            // treated as a failed login, not as an error.
            if (msg != "suc")
            {
                // 不回显账号 / 后端服务器原串（诊断串可能含主机路径、SQL 错误等敏感信息）
                return new LoginResult { Ok = false, Message = "账号或密码错误" };
            }
            // GetStr returns a JSON number as its text, so 3 parses to 3; a missing, non-integer
            // or unparsable value leaves sc at 0.
            int sc = 0; int.TryParse(GetStr(root, "schoolCount"), out sc);
            return new LoginResult
            {
                Ok = true,
                UserID = GetStr(root, "userID"),
                SchoolID = GetStr(root, "schoolID"),
                UserXM = GetStr(root, "userXM"),
                School = GetStr(root, "school"),
                SchoolCount = sc,
            };
        }
    }

    /// <summary>同步某用户可见学校列表（SchoolList）。</summary>
    public async Task<List<SchoolItem>> SchoolListAsync(CancellationToken ct = default)
    {
        // No identity check is requested, so the configured IDs are sent as they stand even when
        // blank.
        var d = new Dictionary<string, string>
        {
            ["func"] = "SchoolList",
            ["userID"] = _s.PlatformUserID,
            ["schoolID"] = _s.PlatformSchoolID,
        };
        var e = await PostAsync(d, ct);
        var list = new List<SchoolItem>();
        // A reply without a rows array, or with a non-array rows value, yields an empty list
        // rather than an error.
        if (e.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rows.EnumerateArray())
                list.Add(new SchoolItem
                {
                    Id = GetStr(r, "id"),
                    Name = GetStr(r, "name"),
                });
        }
        return list;
    }

    /// <summary>同步某学校的课例列表（CorpusList）。关联学校默认取当前选中学校。</summary>
    public async Task<List<CorpusItem>> CorpusListAsync(string schoolId, CancellationToken ct = default)
    {
        // A blank schoolId falls back to the configured school, so callers can pass "" to mean the
        // current one.
        var d = new Dictionary<string, string>
        {
            ["func"] = "CorpusList",
            ["schoolID"] = string.IsNullOrWhiteSpace(schoolId) ? _s.PlatformSchoolID : schoolId,
            ["userID"] = _s.PlatformUserID,
        };
        // requireIdentity makes PostAsync refuse to send when the configured user or school ID is
        // blank.
        var e = await PostAsync(d, ct, requireIdentity: true);
        var list = new List<CorpusItem>();
        if (e.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rows.EnumerateArray())
                list.Add(new CorpusItem
                {
                    Id = GetInt(r, "id"),
                    CorpusName = GetStr(r, "corpusName"),
                    Subject = GetStr(r, "subject"),
                    Stage = GetStr(r, "stage"),
                    Grade = GetStr(r, "grade"),
                    TeacherName = GetStr(r, "teacherName"),
                    SourceType = GetStr(r, "sourceType"),
                    SegCount = GetInt(r, "segCount"),
                    TranscribeStatus = GetInt(r, "transcribeStatus"),
                    ClassDate = GetStr(r, "classDate"),
                });
        }
        return list;
    }

    /// <summary>获取阿里云一句话识别临时 Token（AsrToken；服务端用凭据換取，凭据不落客户端）。</summary>
    public async Task<(string appKey, string token, long expireTime)> GetAsrTokenAsync(CancellationToken ct)
    {
        var d = new Dictionary<string, string>
        {
            ["func"] = "AsrToken",
            ["schoolID"] = _s.PlatformSchoolID,
            ["userID"] = _s.PlatformUserID,
        };
        var e = await PostAsync(d, ct);
        // The token is taken from the nested data object; a missing or non-object data falls
        // through to the generic failure below.
        if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            string appKey = GetStr(data, "appkey");
            string token = GetStr(data, "token");
            long expire = 0;
            // expireTime may arrive as a JSON number or a numeric string; both are read as long,
            // and an unreadable value leaves expire at 0.
            if (data.TryGetProperty("expireTime", out var xt))
            {
                if (xt.ValueKind == JsonValueKind.Number) xt.TryGetInt64(out expire);
                else if (xt.ValueKind == JsonValueKind.String) long.TryParse(xt.GetString(), out expire);
            }
            // An empty token throws, while an empty appKey is returned as is.
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("平台未返回有效的识别Token（请确认服务端已配置阿里云凭据）。");
            return (appKey, token, expire);
        }
        throw new InvalidOperationException("平台 AsrToken 接口返回异常。");
    }

    /// <summary>读取服务端 ASR 配置（AsrConfigGet；AccessKeySecret 不回显，仅返回 secretSet）。</summary>
    public async Task<(string appKey, string accessKeyId, bool secretSet)> AsrConfigGetAsync(CancellationToken ct)
    {
        // The config calls always send schoolID "0" and skip the identity check.
        var d = new Dictionary<string, string> { ["func"] = "AsrConfigGet", ["schoolID"] = "0" };
        var e = await PostAsync(d, ct);
        if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            return (GetStr(data, "appKey"), GetStr(data, "accessKeyId"), GetInt(data, "secretSet") == 1);
        // A reply with msg "ok" but no data object yields empty values instead of an exception;
        // msg "err" has already thrown inside PostAsync.
        return ("", "", false);
    }

    /// <summary>保存服务端 ASR 配置（AsrConfigSave）。</summary>
    public async Task AsrConfigSaveAsync(string appKey, string akId, string akSecret, CancellationToken ct)
    {
        var d = new Dictionary<string, string>
        {
            ["func"] = "AsrConfigSave",
            ["schoolID"] = "0",
            ["appKey"] = appKey ?? "",
            ["accessKeyId"] = akId ?? "",
            ["accessKeySecret"] = akSecret ?? "",
        };
        // The returned element is ignored; success means only that PostAsync did not throw.
        await PostAsync(d, ct);
    }

    /// <summary>课例字典数据（学段/年级/教师）。</summary>
    public async Task<DictBaseData> DictBaseAsync(string schoolId, CancellationToken ct = default)
    {
        var d = new Dictionary<string, string>
        {
            ["func"] = "DictBase",
            ["schoolID"] = string.IsNullOrWhiteSpace(schoolId) ? _s.PlatformSchoolID : schoolId,
            ["userID"] = _s.PlatformUserID,
        };
        var e = await PostAsync(d, ct, true);
        var data = new DictBaseData();
        // Without a data object all three lists stay empty.
        if (!e.TryGetProperty("data", out var dd) || dd.ValueKind != JsonValueKind.Object) return data;

        // Local helper that captures dd and fills one list from the named array; a missing key
        // leaves that list empty.
        void Fill(string key, List<DictItem> list)
        {
            if (!dd.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var r in arr.EnumerateArray())
            {
                string nm = GetStr(r, "name");
                // Entries with a blank name are skipped so lists never show empty choices; the
                // same filter is used in DictSubjectAsync and DictRowsAsync.
                if (string.IsNullOrWhiteSpace(nm)) continue;
                // XdID is 0 when the entry has no xdID.
                list.Add(new DictItem { Id = GetStr(r, "id"), Name = nm, XdID = GetInt(r, "xdID") });
            }
        }
        Fill("stages", data.Stages);
        Fill("grades", data.Grades);
        Fill("teachers", data.Teachers);
        return data;
    }

    /// <summary>学科联动（DictSubject）。</summary>
    public async Task<List<DictItem>> DictSubjectAsync(string schoolId, int xdId, CancellationToken ct = default)
    {
        var d = new Dictionary<string, string>
        {
            ["func"] = "DictSubject",
            ["schoolID"] = string.IsNullOrWhiteSpace(schoolId) ? _s.PlatformSchoolID : schoolId,
            ["xdID"] = xdId.ToString(),
        };
        var e = await PostAsync(d, ct);
        var list = new List<DictItem>();
        if (e.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rows.EnumerateArray())
            {
                string nm = GetStr(r, "name");
                if (string.IsNullOrWhiteSpace(nm)) continue;
                // Mine is read as an integer, 0 when absent.
                list.Add(new DictItem { Id = GetStr(r, "id"), Name = nm, Mine = GetInt(r, "mine") });
            }
        }
        return list;
    }

    // —— 教材定位字典（级联）——
    private async Task<List<DictItem>> DictRowsAsync(string func, Dictionary<string, string> args, CancellationToken ct)
    {
        // The args are copied and func is set afterwards, so a func key in args is overwritten and
        // the caller's dictionary is left unchanged.
        var d = new Dictionary<string, string>(args) { ["func"] = func };
        var e = await PostAsync(d, ct);
        var list = new List<DictItem>();
        if (e.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var r in rows.EnumerateArray())
            {
                string nm = GetStr(r, "name");
                if (string.IsNullOrWhiteSpace(nm)) continue;
                list.Add(new DictItem { Id = GetStr(r, "id"), Name = nm });
            }
        return list;
    }
    /// <summary>
    /// Textbook lookups form a cascade: edition needs stage and subject, book adds edition, unit
    /// adds book, and section needs only the unit id.
    /// </summary>
    public Task<List<DictItem>> DictJcVerAsync(int xdId, int kmId, CancellationToken ct = default) =>
        DictRowsAsync("DictJcVer", new() { ["xdID"] = xdId.ToString(), ["kmID"] = kmId.ToString() }, ct);
    public Task<List<DictItem>> DictBookAsync(int xdId, int kmId, int jcId, CancellationToken ct = default) =>
        DictRowsAsync("DictBook", new() { ["xdID"] = xdId.ToString(), ["kmID"] = kmId.ToString(), ["jcID"] = jcId.ToString() }, ct);
    public Task<List<DictItem>> DictUnitAsync(int xdId, int kmId, int jcId, int bookId, CancellationToken ct = default) =>
        DictRowsAsync("DictUnit", new() { ["xdID"] = xdId.ToString(), ["kmID"] = kmId.ToString(), ["jcID"] = jcId.ToString(), ["bookID"] = bookId.ToString() }, ct);
    public Task<List<DictItem>> DictSectionAsync(int unitId, CancellationToken ct = default) =>
        DictRowsAsync("DictSection", new() { ["unitID"] = unitId.ToString() }, ct);

    /// <summary>手动创建课例（CorpusSave create）。返回新课例 id。</summary>
    public async Task<int> CreateCorpusAsync(string schoolId, CorpusDraft dft, CancellationToken ct = default)
    {
        // A null draft or a blank name is rejected before any request is sent.
        if (dft == null || string.IsNullOrWhiteSpace(dft.CorpusName))
            throw new InvalidOperationException("请填写课例名称。");
        // id "0" asks CorpusSave to create a record; PushTranscriptAsync sends the real id to
        // overwrite one.
        var d = new Dictionary<string, string>
        {
            ["func"] = "CorpusSave",
            ["id"] = "0",
            ["schoolID"] = string.IsNullOrWhiteSpace(schoolId) ? _s.PlatformSchoolID : schoolId,
            ["userID"] = _s.PlatformUserID,
            ["corpusName"] = dft.CorpusName.Trim(),
            ["xdID"] = dft.XdID.ToString(), ["kmID"] = dft.KmID.ToString(), ["gradeID"] = dft.GradeID.ToString(),
            ["stage"] = dft.Stage ?? "", ["subject"] = dft.Subject ?? "", ["grade"] = dft.Grade ?? "",
            ["teacherUserID"] = string.IsNullOrWhiteSpace(dft.TeacherUserID) ? _s.PlatformUserID : dft.TeacherUserID,
            ["teacherName"] = dft.TeacherName ?? "",
            ["classDate"] = dft.ClassDate ?? "", ["classType"] = dft.ClassType ?? "",
            ["jcID"] = dft.JcID.ToString(), ["bookID"] = dft.BookID.ToString(), ["unitID"] = dft.UnitID.ToString(), ["sectionID"] = dft.SectionID.ToString(),
            ["unitName"] = dft.UnitName ?? "", ["periodNo"] = dft.PeriodNo.ToString(), ["keywords"] = dft.Keywords ?? "",
            ["sourceType"] = string.IsNullOrWhiteSpace(dft.SourceType) ? "video" : dft.SourceType,
        };
        // rawText is added only when non-blank, so a plain create sends no body text key at all.
        if (!string.IsNullOrWhiteSpace(dft.RawText)) d["rawText"] = dft.RawText; // 本地文档导入：随创建一并写入正文
        var e = await PostAsync(d, ct, true);
        if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            return GetInt(data, "id");
        return 0;
    }

    /// <summary>读取单个课例的完整字段（CorpusGet）。</summary>
    public async Task<JsonElement> CorpusGetAsync(int id, CancellationToken ct, string? schoolId = null)
    {
        var d = new Dictionary<string, string>
        {
            ["func"] = "CorpusGet",
            ["id"] = id.ToString(),
            ["schoolID"] = string.IsNullOrWhiteSpace(schoolId) ? _s.PlatformSchoolID : schoolId,
        };
        var e = await PostAsync(d, ct, true);
        // The data element stays valid after PostAsync returns because PostAsync hands back a
        // clone that does not depend on the disposed document.
        if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            return data;
        throw new InvalidOperationException($"未读到课例详情（id={id}）");
    }

    /// <summary>
    /// 将转录文本回写课例（CorpusSave）。只更新 rawText，
    /// 其余字段从服务端现有记录读取后原样回传（接口是全量覆盖，必须保持其它字段不丢失）。
    /// </summary>
    public async Task PushTranscriptAsync(int id, string rawText, string expectedSchoolId, CancellationToken ct = default)
    {
        // Both inputs are checked before any network call.
        if (id <= 0)
            throw new InvalidOperationException("请选择要写入的课例。");
        if (string.IsNullOrWhiteSpace(rawText))
            throw new InvalidOperationException("没有可推送的转录内容。");

        // The current record is fetched first because CorpusSave replaces every field, and any
        // field left out of the form would be lost.
        var cur = await CorpusGetAsync(id, ct, expectedSchoolId);

        // 防误推保护：课例的 schoolID 不等于当前选中学校 → 拒绝（与 CorpusSave 服务端隔离一致）
        string curSchool = GetStr(cur, "schoolID");
        // The guard applies only when both school IDs are non-blank; if either is missing, the
        // push goes ahead.
        if (!string.IsNullOrWhiteSpace(expectedSchoolId)
            && !string.IsNullOrWhiteSpace(curSchool)
            && curSchool != expectedSchoolId)
        {
            throw new InvalidOperationException(
                $"该课例属于学校 {curSchool}，与当前选中的学校 {expectedSchoolId} 不一致，已阻止推送。请切换到对应学校后再试。");
        }

        // Every field is copied from the fetched record except rawText; missing integer fields are
        // sent as "0", and missing strings as "".
        var form = new Dictionary<string, string>
        {
            ["func"] = "CorpusSave",
            ["id"] = id.ToString(),
            // schoolID 强制使用当前选中学校，确保课例落在正确的 course_corpus_xxx 表
            ["schoolID"] = string.IsNullOrWhiteSpace(expectedSchoolId) ? _s.PlatformSchoolID : expectedSchoolId,
            ["userID"] = _s.PlatformUserID,
            ["corpusName"] = GetStr(cur, "corpusName"),
            ["subject"] = GetStr(cur, "subject"),
            ["stage"] = GetStr(cur, "stage"),
            ["grade"] = GetStr(cur, "grade"),
            ["classType"] = GetStr(cur, "classType"),
            ["teacherName"] = GetStr(cur, "teacherName"),
            ["classDate"] = GetStr(cur, "classDate"),
            ["keywords"] = GetStr(cur, "keywords"),
            ["memo"] = GetStr(cur, "memo"),
            ["teachDesign"] = GetStr(cur, "teachDesign"),
            ["qualityLevel"] = GetStr(cur, "qualityLevel"),
            ["isBenchmark"] = GetInt(cur, "isBenchmark") == 1 ? "1" : "0",
            ["xdID"] = GetInt(cur, "xdID").ToString(),
            ["kmID"] = GetInt(cur, "kmID").ToString(),
            ["gradeID"] = GetInt(cur, "gradeID").ToString(),
            ["classID"] = GetInt(cur, "classID").ToString(),
            ["teacherUserID"] = GetStr(cur, "teacherUserID"),
            ["jcID"] = GetInt(cur, "jcID").ToString(),
            ["bookID"] = GetInt(cur, "bookID").ToString(),
            ["bookRecordID"] = GetInt(cur, "bookRecordID").ToString(),
            ["unitName"] = GetStr(cur, "unitName"),
            ["unitID"] = GetInt(cur, "unitID").ToString(),
            ["sectionID"] = GetInt(cur, "sectionID").ToString(),
            ["periodNo"] = GetInt(cur, "periodNo").ToString(),
            ["sourceType"] = GetStr(cur, "sourceType"),
            ["fileURL"] = GetStr(cur, "fileURL"),
            ["durationSec"] = GetInt(cur, "durationSec").ToString(),
            ["rawText"] = rawText,
        };
        // The reply is ignored; the method completes only when PostAsync finds msg "ok".
        await PostAsync(form, ct, true);
    }

    /// <summary>
    /// POST 并解析 {"msg": ok|err}。任何非 ok / 解析失败 / 连接异常均抛带说明的异常。
    /// requireIdentity：标记该接口依赖 schoolID/userID。
    /// </summary>
    private async Task<JsonElement> PostAsync(Dictionary<string, string> form, CancellationToken ct, bool requireIdentity = false)
    {
        // 依赖平台身份的接口：userID/schoolID 为空时给出明确提示
        if (requireIdentity && (string.IsNullOrWhiteSpace(_s.PlatformSchoolID) || string.IsNullOrWhiteSpace(_s.PlatformUserID)))
            throw new InvalidOperationException(
                "平台身份未配置：请在设置中填写正确的 usermemo（形如 8479_5844_，第1段是用户ID、第2段是学校ID）。");

        // 前置校验：站点地址由用户自行配置
        if (string.IsNullOrWhiteSpace(_s.PlatformBaseUrl))
            throw new InvalidOperationException("未配置站点地址：请在“①B 平台对接”填写站点地址（如 http://localhost）。");

        // Endpoint is built from the current base URL at each use, so the error messages below
        // show the same URL that was sent.
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };

        HttpResponseMessage resp;
        try
        {
            // ResponseContentRead buffers the whole body before returning, so the read below does
            // not wait on the network.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)   // 调用方取消：原样抛出，不当作连接失败
        {
            throw new InvalidOperationException(
                $"无法连接平台接口：{Endpoint}\n请确认站点地址正确、服务已启动。\n{ex.Message}", ex);
        }

        string raw = await resp.Content.ReadAsStringAsync(ct);

        // 404：接口路径不对（不是数据问题）
        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException(
                $"接口不可达 (404)：{Endpoint}\n请确认 /ajax 虚拟目录与 dalnoTra 已部署，或站点地址是否正确。");

        JsonDocument doc;
        try
        {
            // Any body that is not valid JSON, such as an error page, ends here with the status
            // code and up to 300 characters of the body.
            doc = JsonDocument.Parse(raw);
        }
        catch
        {
            throw new InvalidOperationException(
                $"平台返回非预期内容（HTTP {(int)resp.StatusCode}）：{Truncate(raw, 300)}");
        }

        using (doc)
        {
            var root = doc.RootElement;
            string msg = GetStr(root, "msg");
            // "err" gives the server's memo; any other value apart from "ok", including a missing
            // msg, gives the raw body trimmed to 300 characters.
            if (msg == "err")
                throw new InvalidOperationException("平台返回错误：" + GetStr(root, "memo"));
            if (msg != "ok")
                throw new InvalidOperationException("平台返回未知状态：" + Truncate(raw, 300));
            // Clone is required because doc is disposed when the using block ends; without it,
            // callers would read a disposed element.
            return root.Clone();
        }
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing key, null, bool, array or object; numbers
    /// come back as their JSON text, so 12 becomes "12".
    /// </summary>
    private static string GetStr(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
            : v.ValueKind == JsonValueKind.Number ? v.ToString()
            : "";
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string; 1.5, "abc", true or a number beyond int range
    /// all give 0.
    /// </summary>
    private static int GetInt(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var m)) return m;
        return 0;
    }

    /// <summary>
    /// Returns s unchanged when it is null, empty or at most n characters long; otherwise it keeps
    /// the first n characters and adds an ellipsis, so a 250-character body with n=200 becomes 200
    /// characters plus "…".
    /// </summary>
    private static string Truncate(string s, int n) =>
        string.IsNullOrEmpty(s) || s.Length <= n ? s : s[..n] + "…";
}
