/*
 * Drives PlatformClient against the platform stub: login, school and record lists, the dictionary
 * cascade, creating records, pushing transcripts and saving ASR credentials. These tests change
 * stub data, so each starts its own stub with Stub.StartAsync and disposes it through await using.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoToText.Services;
using Xunit;

namespace VideoToText.Tests;

public class PlatformTests
{
    [Fact]
    public async Task Login_ReturnsIdentity_WrongPasswordRefused()
    {
        await using Stub stub = await Stub.StartAsync();
        // The client is built straight from the stub's URL; nothing is logged in yet.
        PlatformClient api = new PlatformClient(Stub.Http, new AppSettings { PlatformBaseUrl = stub.Url });

        LoginResult ok = await api.LoginAsync("zhangwei", "zw123456");
        Assert.True(ok.Ok);
        // SchoolID is the first school in the user's list, and SchoolCount is that list's length.
        Assert.Equal(("8479", "5844", "张伟", "实验小学", 2), (ok.UserID, ok.SchoolID, ok.UserXM, ok.School, ok.SchoolCount));

        LoginResult bad = await api.LoginAsync("zhangwei", "wrong");
        Assert.False(bad.Ok);
        // The stub answers a failed login with only msg "err", so this text must come from the
        // client.
        Assert.Equal("账号或密码错误", bad.Message);
    }

    [Fact]
    public async Task Schools_EachWithItsRecords_OtherUsersSchoolRefused()
    {
        await using Stub stub = await Stub.StartAsync();
        (_, PlatformClient api) = await stub.LoginAsync();

        var schools = await api.SchoolListAsync();
        // The order follows the user's school list in the seed data.
        Assert.Equal(new[] { "5844", "6120" }, schools.Select(x => x.Id));
        Assert.Equal("花的学校", (await api.CorpusListAsync("5844")).Single().CorpusName);
        Assert.Equal("春（朱自清）", (await api.CorpusListAsync("6120")).Single().CorpusName);

        (_, PlatformClient other) = await stub.LoginAsync("lina", "ln654321");
        // The stub's Handle throws for a school outside the caller's list, and the client must
        // surface that memo text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => other.CorpusListAsync("6120"));
        Assert.Contains("无权访问该学校", ex.Message);
    }

    [Fact]
    public async Task CreateCorpus_ThroughCascade_EmptyNameRefused()
    {
        await using Stub stub = await Stub.StartAsync();
        (_, PlatformClient api) = await stub.LoginAsync();

        DictBaseData dict = await api.DictBaseAsync("5844");
        DictItem stage = dict.Stages.Single(x => x.Name == "小学");
        int xd = int.Parse(stage.Id!);
        // A grade belongs to a stage through XdID, so the first matching grade fits the chosen
        // stage.
        DictItem grade = dict.Grades.First(g => g.XdID == xd);
        // Teachers are the users whose school list includes 5844.
        Assert.Equal(new[] { "张伟", "李娜" }, dict.Teachers.Select(t => t.Name));
        DictItem subject = (await api.DictSubjectAsync("5844", xd)).First(k => k.Name == "语文");
        int km = int.Parse(subject.Id!);
        // The stub keeps a dictionary row only when each of its fields, other than id and name, is
        // empty or 0 in the request or equals the request value. So stage and subject together
        // must leave exactly one version.
        int jc = int.Parse((await api.DictJcVerAsync(xd, km)).Single().Id!);
        var books = await api.DictBookAsync(xd, km, jc);
        Assert.Equal(2, books.Count);
        int book = int.Parse(books[0].Id!);
        int unit = int.Parse((await api.DictUnitAsync(xd, km, jc, book)).First().Id!);
        DictItem section = (await api.DictSectionAsync(unit)).First();

        int id = await api.CreateCorpusAsync("5844", new CorpusDraft
        {
            CorpusName = section.Name, XdID = xd, KmID = km, GradeID = int.Parse(grade.Id!),
            Stage = stage.Name, Subject = subject.Name, Grade = grade.Name,
            JcID = jc, BookID = book, UnitID = unit, SectionID = int.Parse(section.Id!), RawText = "同学们好。\n请打开课本。",
        });
        CorpusItem created = (await api.CorpusListAsync("5844")).Single(c => c.Id == id);
        // Two non-blank lines give segCount 2, and a non-blank rawText gives transcribeStatus 1,
        // which the client shows as 已转录.
        Assert.Equal((section.Name, "已转录", 2), (created.CorpusName, created.StatusText, created.SegCount));
        // The stub stores every corpus field as text, so sectionID comes back as a string.
        Assert.Equal(section.Id, (await api.CorpusGetAsync(id, CancellationToken.None)).GetProperty("sectionID").GetString());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateCorpusAsync("5844", new CorpusDraft { CorpusName = " " }));
        // This differs from the stub's own refusal text, so the client must reject a blank name
        // before sending.
        Assert.Equal("请填写课例名称。", ex.Message);
    }

    [Fact]
    public async Task PushTranscript_KeepsOtherFields_BlocksOtherSchool_RefusesEmpty()
    {
        await using Stub stub = await Stub.StartAsync();
        (_, PlatformClient api) = await stub.LoginAsync();
        // The seed holds exactly one record per school, so Single picks it.
        CorpusItem first = (await api.CorpusListAsync("5844")).Single();
        CorpusItem second = (await api.CorpusListAsync("6120")).Single();

        // The stub's CorpusSave replaces the whole record, so memo, teachDesign and the other
        // fields below survive only if the client resends them.
        await api.PushTranscriptAsync(first.Id, "同学们好。\n今天学习《花的学校》。", "5844");
        var cur = await api.CorpusGetAsync(first.Id, CancellationToken.None);
        Assert.Equal(("校级公开课", "以读代讲，想象画面", "优秀", "402"),
            (cur.GetProperty("memo").GetString(), cur.GetProperty("teachDesign").GetString(),
             cur.GetProperty("qualityLevel").GetString(), cur.GetProperty("sectionID").GetString()));
        Assert.Equal("已转录", (await api.CorpusListAsync("5844")).Single().StatusText);

        // 已阻止推送 is not stub text: the client itself must refuse a record that does not belong to
        // the given school.
        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PushTranscriptAsync(second.Id, "文本", "5844"));
        Assert.Contains("已阻止推送", blocked.Message);
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PushTranscriptAsync(first.Id, "  ", "5844"));
        Assert.Equal("没有可推送的转录内容。", empty.Message);

        // 切换到第二所学校：导入该校课例（读与写都用选中的学校），第一所学校的课例被拦下
        await api.PushTranscriptAsync(second.Id, "春天来了。", "6120");
        CorpusItem pushed = (await api.CorpusListAsync("6120")).Single();
        Assert.Equal("已转录", pushed.StatusText);
        // The third argument reads the record under 6120, the school it belongs to.
        Assert.Equal("区级研讨课", (await api.CorpusGetAsync(second.Id, CancellationToken.None, "6120")).GetProperty("memo").GetString());
        blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PushTranscriptAsync(first.Id, "文本", "6120"));
        Assert.Contains("已阻止推送", blocked.Message);
    }

    [Fact]
    public async Task AsrCredentials_SavedThenToken_WrongCredentialsRefused()
    {
        await using Stub stub = await Stub.StartAsync();
        (_, PlatformClient api) = await stub.LoginAsync();

        // The stub stores whatever is sent; the mismatch only shows when a token is requested.
        await api.AsrConfigSaveAsync("stubAppKey01", "LTAIstubKey01", "wrong-secret", CancellationToken.None);
        // The stub never returns the secret, only whether one is set, which the client turns into
        // true.
        Assert.Equal(("stubAppKey01", "LTAIstubKey01", true), await api.AsrConfigGetAsync(CancellationToken.None));
        // The seed has a secret for this key that differs, so AsrToken returns an empty token with
        // expireTime 0, which the client must treat as a failure.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetAsrTokenAsync(CancellationToken.None));
        Assert.Contains("平台未返回有效的识别Token", ex.Message);

        await api.AsrConfigSaveAsync("stubAppKey01", "LTAIstubKey01", "stubSecret01", CancellationToken.None);
        // With matching credentials the stub issues a token that lives 24 hours.
        var (appKey, token, expire) = await api.GetAsrTokenAsync(CancellationToken.None);
        Assert.Equal("stubAppKey01", appKey);
        Assert.NotEmpty(token);
        Assert.True(expire > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // 用户停止时取消：报取消，不报连接失败
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.GetAsrTokenAsync(new CancellationToken(true)));
    }
}
