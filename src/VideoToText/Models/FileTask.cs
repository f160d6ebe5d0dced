/*
 * Holds the state of one media file as it is turned into text: its path, a status string, error
 * text, output path, progress flags and the sentence list kept in memory. Change notifications let
 * a bound UI refresh. Setting Status also notifies StatusKind, which derives a badge category from
 * Done, Error and the status text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace VideoToText.Models;

public class SentenceItem
{
    public long BeginMs { get; set; }
    public string Text { get; set; }
}

public class FileTask : INotifyPropertyChanged
{
    /// <summary>文件的硬盘路径。</summary>
    public string FilePath { get; set; }
    public string FileName => Path.GetFileName(FilePath);

    private string _status = "待分析";
    public string Status
    {
        get => _status;
        // StatusKind has no setter of its own, so without the second notification the badge would
        // not update when the status text changes.
        set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusKind)); }
    }

    /// <summary>给界面渲染状态徽标用的语义化标记。</summary>
    public string StatusKind
    {
        get
        {
            // Checks run in priority order: Done wins over everything, and failure is tested
            // before cancel, so a status containing both "取消" and "失败" maps to "error".
            if (Done) return "done";
            var s = _status ?? "";
            if (!string.IsNullOrEmpty(Error) || s.Contains("失败")) return "error";
            if (s.Contains("取消")) return "idle";
            // A null status counts as empty and is therefore idle; any text matching none of these
            // rules is treated as running.
            if (s == "等待" || s == "" || s.StartsWith("待分析")) return "idle";
            return "running";
        }
    }

    public string? Error { get; set; }
    /// <summary>字幕稿输出路径。</summary>
    public string? TxtPath { get; set; }
    public bool Done { get; set; }
    /// <summary>是否已排队等待分析。</summary>
    public bool Queued { get; set; }
    /// <summary>结果是否已落盘。用于断电重启后续跑：已落盘的不重复分析。</summary>
    public bool Finalized { get; set; }

    // 内存中的句级结果
    public List<SentenceItem> Sentences { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
