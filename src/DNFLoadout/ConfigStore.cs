namespace DNFLoadout;

using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class ConfigStore
{
    // 程序目录下已有 config.json 时优先使用，否则放在用户 AppData 下。
    private static string FilePath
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
            // The path is worked out again on every access, so once a config.json exists beside
            // the exe, both loading and saving use it.
            var path = FilePath;
            if (File.Exists(path))
            {
                // A file holding a JSON null gives a fresh Config rather than null.
                var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(path)) ?? new Config();
                config.Normalize();
                return config;
            }
        }
        catch
        {
            // 读不了的配置先另存为 config.json.bad，再用空配置启动，免得之后的保存把方案覆盖掉；
            // 连复制也失败时不启动，原文件不动。
            File.Copy(FilePath, FilePath + ".bad", true);
        }

        var fresh = new Config();
        fresh.Normalize();
        return fresh;
    }

    public static void Save(Config config)
    {
        config.Normalize();
        // This creates the DNFLoadout folder under AppData on the first save, and does nothing
        // when the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(
            FilePath,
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
