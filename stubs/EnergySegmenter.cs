/*
 * Feed buffers PCM into 3200-byte frames and scores each full frame. Finish scores the leftover
 * partial frame and closes any open sentence, so it must be called last.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace VideoToText.Stubs;

/// <summary>替身识别出的一句：起止时间（毫秒，自音频开头算）与文本。</summary>
public sealed record Sentence(long BeginMs, long EndMs, string Text);

/// <summary>
/// 语音识别本身的替身（stand-in）：真正的识别引擎在此无法获得（没有可用的包或模型），
/// 这里只按能量找出有声段——每 100 ms 一帧，平均幅度过阈值算有声，连续静音 300 ms 结束一句——每段算一句，
/// 文本由该段的序号与时长算出，没有任何预置答案。输入为 16k/16bit/单声道 PCM，可分多次喂入（实时识别）。
/// </summary>
public sealed class EnergySegmenter
{
    private const int FrameBytes = 3200;     // 100 ms
    private const double VoiceLevel = 200;   // 平均幅度阈值
    private const int PauseFrames = 3;       // 300 ms 静音断句

    private readonly byte[] _frame = new byte[FrameBytes];
    private int _fill, _frameNo, _silent, _count, _start = -1, _lastVoiced;

    /// <summary>喂入一段 PCM，返回其间结束的句子。</summary>
    public List<Sentence> Feed(byte[] pcm, int offset, int count)
    {
        List<Sentence> done = new List<Sentence>();
        while (count > 0)
        {
            int n = Math.Min(count, FrameBytes - _fill);
            Buffer.BlockCopy(pcm, offset, _frame, _fill, n);
            offset += n; count -= n; _fill += n;
            if (_fill < FrameBytes) break;
            Frame(FrameBytes, done);
        }
        return done;
    }

    /// <summary>音频结束：处理残余的半帧，并结束仍在进行的句子。</summary>
    public List<Sentence> Finish()
    {
        List<Sentence> done = new List<Sentence>();
        if (_fill >= 2) Frame(_fill, done);
        Close(done);
        return done;
    }

    private void Frame(int length, List<Sentence> done)
    {
        long sum = 0;
        for (int i = 0; i + 1 < length; i += 2) sum += Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(_frame.AsSpan(i)));
        _fill = 0;
        if (sum / (length / 2.0) > VoiceLevel)
        {
            if (_start < 0) _start = _frameNo;
            _lastVoiced = _frameNo;
            _silent = 0;
        }
        else if (_start >= 0 && ++_silent >= PauseFrames) Close(done);
        _frameNo++;
    }

    private void Close(List<Sentence> done)
    {
        if (_start < 0) return;
        long begin = _start * 100L, end = (_lastVoiced + 1) * 100L;
        done.Add(new Sentence(begin, end, $"第{++_count}句，时长{(end - begin) / 1000.0:0.0}秒"));
        _start = -1;
        _silent = 0;
    }
}
