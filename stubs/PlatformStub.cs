/*
 * Serves the platform's two form-posted endpoints from the shared StubState, locking the state for
 * each request. Login matches a user by func, name and password and reports the first school in
 * that user's list. Every other call goes through Handle, which first rejects an unknown schoolID,
 * or one outside the caller's schools, and then dispatches on func. The schoolID check is skipped
 * when the value is empty or "0", and the membership check is skipped when userID is empty. An
 * InvalidOperationException comes back as msg "err" with its text in memo. Other replies carry msg
 * "ok", except login, which uses "suc". AsrToken answers a credential mismatch with an empty token
 * instead of an error.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoToText.Stubs;

/// <summary>
/// 教学平台 dalnoTra 的替身：/ajax/UserFunc.ashx（loginForWin32）与 /ajax/AiResearchFunc.ashx（按 func 分派）。
/// 照 src/VideoToText/Services/PlatformClient.cs 发送与读取的字段实现，数据在 StubState 里真实增改。
/// </summary>
public static class PlatformStub
{
    /// <summary>课例的全部字段：CorpusSave 按这些字段整条覆盖（未传的字段即丢失），CorpusGet 原样返回。</summary>
    private static readonly string[] CorpusFields =
    {
        "corpusName", "subject", "stage", "grade", "classType", "teacherName", "classDate", "keywords", "memo",
        "teachDesign", "qualityLevel", "isBenchmark", "xdID", "kmID", "gradeID", "classID", "teacherUserID", "jcID",
        "bookID", "bookRecordID", "unitName", "unitID", "sectionID", "periodNo", "sourceType", "fileURL", "durationSec", "rawText",
    };

    public static void Map(WebApplication app, StubState s)
    {
        app.MapPost("/ajax/UserFunc.ashx", async (HttpRequest req) =>
        {
            IFormCollection f = await req.ReadFormAsync();
            lock (s) return Results.Json(Login(s, f));
        });
        app.MapPost("/ajax/AiResearchFunc.ashx", async (HttpRequest req) =>
        {
            IFormCollection f = await req.ReadFormAsync();
            lock (s)
            {
                try { return Results.Json(Handle(s, f)); }
                catch (InvalidOperationException ex) { return Results.Json(new JsonObject { ["msg"] = "err", ["memo"] = ex.Message }); }
            }
        });
    }

    private static JsonObject Login(StubState s, IFormCollection f)
    {
        JsonNode? u = s.Data["users"]!.AsArray().FirstOrDefault(x =>
            f["func"] == "loginForWin32" && Str(x, "name") == f["userName"].ToString() && Str(x, "password") == f["userPWD"].ToString());
        if (u == null) return new JsonObject { ["msg"] = "err" };
        JsonArray schools = u["schools"]!.AsArray();
        string first = schools.Count > 0 ? schools[0]!.ToString() : "";
        return new JsonObject
        {
            ["msg"] = "suc", ["userID"] = Str(u, "id"), ["schoolID"] = first, ["userXM"] = Str(u, "xm"),
            ["school"] = Str(School(s, first), "name"), ["schoolCount"] = schools.Count,
        };
    }

    private static JsonObject Handle(StubState s, IFormCollection f)
    {
        string func = f["func"].ToString(), schoolId = f["schoolID"].ToString(), userId = f["userID"].ToString();
        if (schoolId != "" && schoolId != "0")
        {
            if (School(s, schoolId) == null) throw new InvalidOperationException("学校不存在：" + schoolId);
            if (userId != "" && !SchoolsOf(s, userId).Contains(schoolId)) throw new InvalidOperationException("无权访问该学校");
        }
        JsonArray corpus = s.Data["corpus"]!.AsArray();
        JsonObject cfg = s.Data["asrConfig"]!.AsObject();
        switch (func)
        {
            case "SchoolList":
                return Ok("rows", new JsonArray(SchoolsOf(s, userId)
                    .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = Str(School(s, id), "name") }).ToArray()));
            case "CorpusList":
                return Ok("rows", new JsonArray(corpus.Where(r => Str(r, "schoolID") == schoolId).Select(View).ToArray()));
            case "CorpusGet":
                return Ok("data", View(Corpus(s, f["id"]) ?? throw new InvalidOperationException("课例不存在")));
            case "CorpusSave":
                return Ok("data", new JsonObject { ["id"] = SaveCorpus(s, f, schoolId) });
            case "DictBase":
                return Ok("data", new JsonObject
                {
                    ["stages"] = s.Data["stages"]!.DeepClone(),
                    ["grades"] = s.Data["grades"]!.DeepClone(),
                    ["teachers"] = new JsonArray(s.Data["users"]!.AsArray()
                        .Where(u => u!["schools"]!.AsArray().Any(x => x!.ToString() == schoolId))
                        .Select(u => (JsonNode)new JsonObject { ["id"] = Str(u, "id"), ["name"] = Str(u, "xm") }).ToArray()),
                });
            case "DictSubject":
                JsonNode? me = User(s, userId);
                return Ok("rows", new JsonArray(Filter(s.Data["subjects"]!.AsArray(), f).Select(k => (JsonNode)new JsonObject
                {
                    ["id"] = Str(k, "id"), ["name"] = Str(k, "name"),
                    ["mine"] = me?["subjects"]?.AsArray().Any(x => x!.ToString() == Str(k, "id")) == true ? 1 : 0,
                }).ToArray()));
            case "DictJcVer":
            case "DictBook":
            case "DictUnit":
            case "DictSection":
                return Ok("rows", new JsonArray(Filter(s.Data["dict"]![func]!.AsArray(), f).Select(r => r!.DeepClone()).ToArray()));
            case "AsrConfigSave":
                cfg["appKey"] = f["appKey"].ToString();
                cfg["accessKeyId"] = f["accessKeyId"].ToString();
                cfg["accessKeySecret"] = f["accessKeySecret"].ToString();
                return Ok("data", new JsonObject());
            case "AsrConfigGet":
                return Ok("data", new JsonObject
                {
                    ["appKey"] = Str(cfg, "appKey"), ["accessKeyId"] = Str(cfg, "accessKeyId"),
                    ["secretSet"] = Str(cfg, "accessKeySecret") == "" ? 0 : 1,
                });
            case "AsrToken":
                // 用保存的凭据换 Token：AccessKeyId/Secret 与 NLS 账号不符时不发 Token
                string? secret = s.SecretOf(Str(cfg, "accessKeyId"));
                (string id, long expire) = secret != null && secret == Str(cfg, "accessKeySecret") ? s.IssueToken() : ("", 0L);
                return Ok("data", new JsonObject { ["appkey"] = Str(cfg, "appKey"), ["token"] = id, ["expireTime"] = expire });
            default:
                throw new InvalidOperationException("未知的 func：" + func);
        }
    }

    /// <summary>id 为 0 新建，大于 0 整条覆盖；不能覆盖别校的课例。返回课例 id。</summary>
    private static int SaveCorpus(StubState s, IFormCollection f, string schoolId)
    {
        JsonArray corpus = s.Data["corpus"]!.AsArray();
        int.TryParse(f["id"], out int id);
        if (string.IsNullOrWhiteSpace(f["corpusName"])) throw new InvalidOperationException("课例名称不能为空");
        JsonObject rec = new JsonObject { ["schoolID"] = schoolId };
        foreach (string k in CorpusFields) rec[k] = f[k].ToString();
        if (id > 0)
        {
            JsonNode old = Corpus(s, f["id"]) ?? throw new InvalidOperationException("课例不存在");
            if (Str(old, "schoolID") != schoolId) throw new InvalidOperationException("课例不属于该学校，拒绝写入");
            corpus.Remove(old);
        }
        else id = corpus.Select(r => (int)r!["id"]!).DefaultIfEmpty(0).Max() + 1;
        rec["id"] = id;
        corpus.Add(rec);
        return id;
    }

    /// <summary>课例对外的样子：全部字段，加上由正文算出的 transcribeStatus / segCount。</summary>
    private static JsonNode View(JsonNode? r)
    {
        JsonObject v = new JsonObject { ["id"] = r!["id"]!.DeepClone(), ["schoolID"] = Str(r, "schoolID") };
        foreach (string k in CorpusFields) v[k] = r[k]?.DeepClone() ?? "";
        string text = Str(r, "rawText");
        v["transcribeStatus"] = text.Trim() == "" ? 0 : 1;
        v["segCount"] = text.Split('\n').Count(l => l.Trim() != "");
        return v;
    }

    /// <summary>字典行按请求里给出的同名 ID 过滤（未给或为 0 的不限）。</summary>
    private static JsonNode?[] Filter(JsonArray rows, IFormCollection f) =>
        rows.Where(r => r!.AsObject().All(p => p.Key is "id" or "name" || f[p.Key].ToString() is "" or "0"
            || f[p.Key].ToString() == p.Value!.ToString())).ToArray();

    private static JsonObject Ok(string key, JsonNode value) => new JsonObject { ["msg"] = "ok", [key] = value };

    private static JsonNode? Corpus(StubState s, string? id) => s.Data["corpus"]!.AsArray().FirstOrDefault(r => Str(r, "id") == id);
    private static JsonNode? School(StubState s, string id) => s.Data["schools"]!.AsArray().FirstOrDefault(x => Str(x, "id") == id);
    private static JsonNode? User(StubState s, string id) => s.Data["users"]!.AsArray().FirstOrDefault(x => Str(x, "id") == id);
    private static string[] SchoolsOf(StubState s, string userId) =>
        User(s, userId)?["schools"]!.AsArray().Select(x => x!.ToString()).ToArray() ?? Array.Empty<string>();

    private static string Str(JsonNode? n, string key) => n?[key]?.ToString() ?? "";
}
