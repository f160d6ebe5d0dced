/*
 * Plain data types for the course corpus platform: corpus list entries, schools, dictionary items,
 * the body for creating a corpus, and a login result. Besides storing properties, the only logic
 * is building display strings. Each type with a Display property returns it from ToString, so
 * anything that formats the object as text shows that string.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VideoToText.Services;

public class CorpusItem
{
    public int Id { get; set; }
    public string? CorpusName { get; set; }
    public string? Subject { get; set; }
    public string? Stage { get; set; }
    public string? Grade { get; set; }
    public string? TeacherName { get; set; }
    public string? SourceType { get; set; }      // video/audio/text
    public int SegCount { get; set; }
    public int TranscribeStatus { get; set; }    // 0 未转录 / 1 已转录
    public string? ClassDate { get; set; }
    /// <summary>
    /// Known source types map to Chinese labels. Any other value, including null, is returned
    /// unchanged.
    /// </summary>
    public string? SourceTypeText => SourceType switch { "video" => "视频", "audio" => "音频", "text" => "文本", _ => SourceType };
    /// <summary>
    /// Any status other than 1 counts as not transcribed.
    /// </summary>
    public string StatusText => TranscribeStatus == 1 ? "已转录" : "未转录";
    /// <summary>
    /// An empty subject, an empty teacher name and a zero segment count are left out. For example,
    /// Id 12, name "A", subject "Math", no teacher, source "video", status 1 and SegCount 0 give
    /// "#12  A  · Math  · [视频/已转录]".
    /// </summary>
    public string Display => $"#{Id}  {CorpusName}" + (string.IsNullOrWhiteSpace(Subject) ? "" : $"  · {Subject}")
        + (string.IsNullOrWhiteSpace(TeacherName) ? "" : $"  · {TeacherName}") + $"  · [{SourceTypeText}/{StatusText}]" + (SegCount > 0 ? $"  · {SegCount}段" : "");
    public override string ToString() => Display;
}

/// <summary>登录返回的学校项（含学校ID和学校名称）</summary>
public class SchoolItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Without a name, the ID follows a fixed label. Otherwise the name is shown with the ID in
    /// full-width parentheses.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? ("学校 " + Id) : (Name + "（" + Id + "）");
    public override string ToString() => Display;
}

/// <summary>学段 / 年级 / 教师基础字典项（名称 + 真实数据库ID + 归属ID）</summary>
public class DictItem
{
    public string? Id { get; set; }      // 基础库表记录ID（StageID / GradeID / UserID）
    public string? Name { get; set; }
    public int XdID { get; set; }        // 学段ID（年级归属）
    public int Mine { get; set; }
    /// <summary>
    /// A null name displays as an empty string.
    /// </summary>
    public string Display => Name ?? "";
    public override string ToString() => Display;
}

public class DictBaseData
{
    /// <summary>
    /// The lists are created with the object and have no setters, so callers fill them in place and
    /// never see null.
    /// </summary>
    public List<DictItem> Stages { get; } = new List<DictItem>();
    public List<DictItem> Grades { get; } = new List<DictItem>();
    public List<DictItem> Teachers { get; } = new List<DictItem>();
}

/// <summary>创建课程语料的包体</summary>
public class CorpusDraft
{
    public string? CorpusName { get; set; }
    public string? Stage { get; set; }                    // 学段名称
    public int XdID { get; set; }                          // 学段ID
    public int KmID { get; set; }                          // 科目ID
    public int GradeID { get; set; }                       // 年级ID
    public string? Subject { get; set; }
    public string? Grade { get; set; }
    public string? TeacherUserID { get; set; }
    public string? TeacherName { get; set; }
    public string? ClassDate { get; set; }                 // yyyy-MM-dd
    public string? ClassType { get; set; }
    /// <summary>
    /// Defaults to "video" when not set.
    /// </summary>
    public string SourceType { get; set; } = "video";      // text/video/audio
    public string? UnitName { get; set; }
    public int JcID { get; set; }
    public int BookID { get; set; }
    public int UnitID { get; set; }
    public int SectionID { get; set; }
    public int PeriodNo { get; set; }
    public string? Keywords { get; set; }
    public string? RawText { get; set; }
}

public class LoginResult
{
    public bool Ok { get; set; }
    public string? UserID { get; set; }
    public string? SchoolID { get; set; }
    public string? UserXM { get; set; }
    public string? School { get; set; }
    public int SchoolCount { get; set; }   // 0=无学校权限 1=单校 >=2=多校
    public string? Message { get; set; }
}
