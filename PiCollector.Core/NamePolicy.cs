/*
 * Chooses which nickname to store for a recognised raw name and applies manual corrections to
 * finished records. Resolve checks overrides keyed by account and raw text first, and only then
 * may swap a two-block Chinese name.
 */
using System.Text.RegularExpressions;

namespace PiCollector.Core;

/// <summary>优先使用手动覆盖；以空格分隔的两个中文块可按设置调换顺序并去掉空格。</summary>
public static class NamePolicy
{
    /// <summary>
    /// The newline keeps account and raw apart; a null account gives a key that starts with the
    /// newline.
    /// </summary>
    public static string Key(string? account, string raw) => account + "\n" + raw;

    public static (string Nickname, string Source) Resolve(string raw, string? account, CollectorConfig config)
    {
        if (config.NicknameOverrides.TryGetValue(Key(account, raw), out var manual)) return (manual, "manual");
        // Blocks of 1–8 and 1–4 ideographs split by whitespace are swapped with no space, so 明 王
        // becomes 王明; the fallback returns raw untrimmed.
        var match = Regex.Match(raw.Trim(), @"^([\p{IsCJKUnifiedIdeographs}]{1,8})\s+([\p{IsCJKUnifiedIdeographs}]{1,4})$");
        return config.NormalizeChineseNames && match.Success
            ? (match.Groups[2].Value + match.Groups[1].Value, "chinese_order")
            : (raw, "original");
    }

    /// <summary>手动修正成功记录的名称，保留原始识别名称。</summary>
    public static CollectionRecord Correct(CollectionRecord record, string name)
    {
        name = name.Trim();
        if (record.Status != "success" || string.IsNullOrWhiteSpace(record.Nickname))
            throw new ArgumentException("请先选择一条成功采集的记录。");
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
            throw new ArgumentException("请输入 1～60 个字符的姓名或电话号码。");
        // RawNickname keeps the first recognised name across repeated corrections.
        return record with { Nickname = name, RawNickname = record.RawNickname ?? record.Nickname, NameSource = "manual", SyncStatus = "pending" };
    }
}
