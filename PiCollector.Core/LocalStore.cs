/*
 * Persists this computer's settings, the server connection and one JSON file per collection record
 * under a single root folder, and exports the records to CSV. Every write goes through Atomic.
 * Loaders return defaults or null when a file is absent, but throw when the file deserializes to
 * null, leaving that file untouched. RecoverInterrupted must run before a new collection marks a
 * record as running. ExportCsv reads the records through All.
 */
using System.Text;
using System.Text.Json;

namespace PiCollector.Core;

public sealed class LocalStore
{
    /// <summary>
    /// Shared serializer options with snake_case names, so a property such as DeviceCode is stored
    /// as device_code in every file written here.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public string Root { get; }
    private string Records => Path.Combine(Root, "records");

    public LocalStore(string root)
    {
        Root = root;
        // CreateDirectory also creates any missing parents, so Root exists as well and later
        // writes never fail on a missing folder.
        Directory.CreateDirectory(Records);
    }

    public CollectorConfig LoadConfig()
    {
        var path = Path.Combine(Root, "config.json");
        // A missing file yields defaults, including a freshly generated DeviceId that is not
        // stored until SaveConfig writes it.
        if (!File.Exists(path))
        {
            return new CollectorConfig();
        }

        return JsonSerializer.Deserialize<CollectorConfig>(File.ReadAllText(path), Json)
               ?? throw new InvalidDataException("配置文件为空，原文件已保留，请检查后再启动。");
    }

    public void SaveConfig(CollectorConfig config)
    {
        config.Validate();
        Atomic(Path.Combine(Root, "config.json"), config);
    }

    public ServerConnection? LoadConnection()
    {
        var path = Path.Combine(Root, "server.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<ServerConnection>(File.ReadAllText(path), Json)
              ?? throw new InvalidDataException("服务器凭据损坏，已保留原文件。")
            : null;
    }

    public void SaveConnection(ServerConnection connection) =>
        Atomic(Path.Combine(Root, "server.json"), connection);

    /// <summary>
    /// Marks the record synced only if the stored file still equals the snapshot under record value
    /// equality. If the record changed after the snapshot was taken, the file is left as it is and
    /// false is returned.
    /// </summary>
    public bool MarkSynced(CollectionRecord snapshot)
    {
        var current = JsonSerializer.Deserialize<CollectionRecord>(
            File.ReadAllText(Path.Combine(Records, $"{SafeId(snapshot.RecordId)}.json")), Json);
        if (current != snapshot)
        {
            return false;
        }
        Save(snapshot with { SyncStatus = "synced" });
        return true;
    }

    /// <summary>
    /// Allows 1 to 100 ASCII letters, digits and hyphens, so an id can contain no dot or path
    /// separator and always names one file directly inside the records folder.
    /// </summary>
    private static string SafeId(string id) =>
        id.Length is < 1 or > 100 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')
            ? throw new InvalidDataException("记录编号无效。")
            : id;

    public bool Exists(string id) => File.Exists(Path.Combine(Records, SafeId(id) + ".json"));

    public void Save(CollectionRecord record) =>
        Atomic(Path.Combine(Records, SafeId(record.RecordId) + ".json"), record);

    /// <summary>
    /// Writes a sibling .tmp file, forces it to disk and closes it before renaming it over the
    /// target, so a crash mid-write leaves the previous file intact. The .tmp name does not match
    /// the *.json pattern that All enumerates.
    /// </summary>
    private static void Atomic<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, Json);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    public List<CollectionRecord> All()
    {
        var records = new List<CollectionRecord>();
        foreach (var file in Directory.EnumerateFiles(Records, "*.json"))
        {
            var record = JsonSerializer.Deserialize<CollectionRecord>(File.ReadAllText(file), Json);
            if (record is null)
            {
                throw new InvalidDataException($"无法读取记录：{Path.GetFileName(file)}。原文件已保留。");
            }
            records.Add(record);
        }
        // Newest start comes first. A single unreadable file aborts the whole list instead of
        // being skipped.
        return records.OrderByDescending(r => r.StartedAt).ToList();
    }

    public void RecoverInterrupted()
    {
        // Every record still marked running is treated as interrupted, including one started by
        // the current process, hence the required startup order.
        foreach (var record in All().Where(r => r.Status is "running"))
        {
            Save(record with
            {
                Status = "failed",
                CompletedAt = DateTimeOffset.UtcNow,
                ErrorCode = "interrupted",
                ErrorMessage = "上次采集因程序退出而中断；没有推测或补填数据。"
            });
        }
    }

    public static string CsvCell(string? value)
    {
        var text = value ?? "";
        // A cell whose first non-space character is =, +, - or @ gets a leading apostrophe so
        // spreadsheets read it as text. For example, -3 becomes "'-3" after quoting.
        if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+') ||
            text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@'))
        {
            text = "'" + text;
        }
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    public void ExportCsv(string path)
    {
        // UTF-8 with a byte-order mark lets spreadsheet programs detect the encoding of the
        // Chinese headers. An existing file at path is overwritten.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        writer.WriteLine("电脑编号,电脑名称,采集昵称,节点奖励,计划时间(北京时间),实际开始时间(北京时间),完成时间(北京时间),状态,原因,记录ID,原始昵称,账号标识,姓名处理方式,Out,Inc,采集时授权码");
        foreach (var item in All())
        {
            // Values must stay in header order. Numbers use the invariant culture so decimals
            // always use a dot, and null values become empty quoted cells.
            writer.WriteLine(string.Join(',', new[]
            {
                item.DeviceCode, item.DeviceName, item.Nickname,
                item.NodeReward?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CollectionSchedule.Display(item.ScheduledFor),
                CollectionSchedule.Display(item.StartedAt), CollectionSchedule.Display(item.CompletedAt),
                StatusText(item.Status), item.ErrorMessage, item.RecordId, item.RawNickname ?? item.Nickname,
                item.AccountAnchor, item.NameSource,
                item.OutgoingConnections?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.IncomingConnections?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.SignInCode
            }.Select(CsvCell)));
        }
    }

    /// <summary>
    /// An unrecognised status maps to a generic unknown label instead of throwing.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "success" => "成功", "failed" => "失败", "missed" => "错过采集", "running" => "采集中",
        "empty" => "空号（未登录）", "not_clicked" => "未点击", _ => "未知状态"
    };
}
