namespace DNFLoadout;

using System.Text.Json;
using System.Text.Json.Serialization;

// 一个方案：一套装备 + 触发快捷键。
internal sealed class Scheme
{
    public string Name { get; set; } = "方案";

    // 触发按键：KeyCode 为 0 表示未设置。
    public int Modifiers { get; set; }
    public int KeyCode { get; set; }

    // 绑定角色名。
    public string CharacterName { get; set; } = "";

    public List<SlotItem> Slots { get; set; } = new();

    [JsonIgnore]
    public string HotkeyText => HotkeyTextOf(Modifiers, KeyCode);

    [JsonIgnore]
    public string Display => $"{Name}  [{CharacterName}]  [{HotkeyText}]  ({Slots.Count} 件)";

    public static string HotkeyTextOf(int modifiers, int keyCode)
    {
        if (keyCode == 0)
        {
            return "未设置";
        }

        var parts = new List<string>();
        if ((modifiers & 0x2) != 0) // MOD_CONTROL
        {
            parts.Add("Ctrl");
        }

        if ((modifiers & 0x1) != 0) // MOD_ALT
        {
            parts.Add("Alt");
        }

        if ((modifiers & 0x4) != 0) // MOD_SHIFT
        {
            parts.Add("Shift");
        }

        parts.Add(((Keys)keyCode).ToString());
        return string.Join("+", parts);
    }
}

internal sealed class SlotItem
{
    [JsonPropertyName("slot")]
    public int Slot { get; set; }

    [JsonPropertyName("item_id")]
    public long ItemId { get; set; }
}

internal sealed class ConfigStore
{
    // 程序目录下已有 config.json 时优先使用，否则放在用户 AppData 下。
    private static string PathFile
    {
        get
        {
            var local = Path.Combine(AppContext.BaseDirectory, "config.json");
            if (File.Exists(local))
            {
                return local;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DNFLoadout",
                "config.json"
            );
        }
    }

    public static Config Load()
    {
        try
        {
            var path = PathFile;
            if (File.Exists(path))
            {
                var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(path)) ?? new Config();
                config.Normalize();
                return config;
            }
        }
        catch
        {
            // 读不了的配置先另存为 config.json.bad，再用空配置启动，免得之后的保存把方案覆盖掉；
            // 连复制也失败时不启动，原文件不动。
            File.Copy(PathFile, PathFile + ".bad", true);
        }

        var fresh = new Config();
        fresh.Normalize();
        return fresh;
    }

    public static void Save(Config config)
    {
        config.Normalize();
        Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
        File.WriteAllText(
            PathFile,
            JsonSerializer.Serialize(
                config,
                new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                })
        );
    }
}
