/*
 * Talks to a control server over HTTP to list characters, read a character's equipped slots and
 * submit a new set of slots. Each call builds its request through one helper, which prefixes the
 * configured server URL and adds the admin token header when one is set. All calls go through one
 * shared client with a ten-second timeout. Responses share an envelope of ok, error and data: a
 * non-success HTTP status throws with the raw body, a false ok throws with the server's error
 * text, and missing data becomes an empty result. The character name is sent as the character id.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DNFLoadout;

// 控制面 HTTP 客户端（/local/dnf-gm/... 接口）。
// 角色名当 character_id 用。
internal sealed class ServerClient
{
    private readonly Config _config;
    /// <summary>
    /// One client is reused for every call, and a request that takes over ten seconds fails with a
    /// TaskCanceledException from SendAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public ServerClient(Config config)
    {
        _config = config;
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // TrimEnd drops trailing slashes, so a base ending in '/' joined with a path starting with
        // '/' yields one slash, not two.
        var request = new HttpRequestMessage(method, _config.ServerUrl.TrimEnd('/') + path);
        if (!string.IsNullOrWhiteSpace(_config.AdminToken))
        {
            // The header is added without format checks, and whitespace around the configured
            // token is trimmed before it is sent.
            request.Headers.TryAddWithoutValidation("X-Admin-Token", _config.AdminToken.Trim());
        }

        return request;
    }

    // 读取角色当前装备快照。
    public async Task<List<SlotItem>> GetEquipmentAsync(string characterName)
    {
        // The name is trimmed and URL-escaped so that spaces or non-ASCII names survive in the
        // query string.
        using var req = Request(
            HttpMethod.Get,
            "/local/dnf-gm/loadout/equipment?character_id="
                + Uri.EscapeDataString(characterName.Trim())
        );
        using var resp = await _http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // The response body, not the status code, becomes the exception message.
            throw new Exception(body);
        }

        var data = JsonSerializer.Deserialize<Envelope<SnapshotData>>(body)
            ?? throw new Exception("empty response");
        if (!data.Ok)
        {
            throw new Exception(data.Error ?? "server returned failure");
        }

        // An ok response with null data or null slots yields an empty list rather than null.
        return data.Data?.Slots ?? new List<SlotItem>();
    }

    // 读取角色列表。
    public async Task<List<CharacterInfo>> GetCharactersAsync()
    {
        using var req = Request(HttpMethod.Get, "/local/dnf-gm/characters");
        using var resp = await _http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            throw new Exception(body);
        }

        var data = JsonSerializer.Deserialize<Envelope<List<CharacterInfo>>>(body)
            ?? throw new Exception("empty response");
        if (!data.Ok)
        {
            throw new Exception(data.Error ?? "server returned failure");
        }

        return data.Data ?? new List<CharacterInfo>();
    }

    // POST /local/dnf-gm/loadout/apply：提交装备方案，返回生效结果。
    public async Task<ApplyData> ApplyAsync(string characterName, IEnumerable<SlotItem> slots)
    {
        // The slots are copied into a list here, so a lazy sequence is enumerated once, before
        // sending.
        var payload = new ApplyRequest
        {
            CharacterId = characterName.Trim(),
            Slots = slots.ToList(),
        };

        using var req = Request(HttpMethod.Post, "/local/dnf-gm/loadout/apply");
        // The JsonPropertyName attributes set the snake_case field names in the posted JSON.
        req.Content = JsonContent.Create(payload);
        using var resp = await _http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            throw new Exception(body);
        }

        var data = JsonSerializer.Deserialize<Envelope<ApplyData>>(body)
            ?? throw new Exception("empty response");
        if (!data.Ok)
        {
            throw new Exception(data.Error ?? "server returned failure");
        }

        // With no data, a default result is returned: empty applied and skipped lists, refresh not
        // sent, and zero cooldowns.
        return data.Data ?? new ApplyData();
    }

    internal sealed class CharacterInfo
    {
        [JsonPropertyName("character_id")]
        public string CharacterId { get; set; } = "";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("online")]
        public bool Online { get; set; }
    }

    /// <summary>
    /// This response wrapper is read with default serializer options, so its property names are
    /// matched case-sensitively.
    /// </summary>
    private sealed class Envelope<T>
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    private sealed class SnapshotData
    {
        [JsonPropertyName("character_id")]
        public string CharacterId { get; set; } = "";

        [JsonPropertyName("online")]
        public bool Online { get; set; }

        [JsonPropertyName("slots")]
        public List<SlotItem> Slots { get; set; } = new();
    }

    private sealed class ApplyRequest
    {
        [JsonPropertyName("character_id")]
        public string CharacterId { get; set; } = "";

        [JsonPropertyName("slots")]
        public List<SlotItem> Slots { get; set; } = new();
    }

    // 生效结果。
    internal sealed class ApplyData
    {
        [JsonPropertyName("applied")]
        public List<SlotItem> Applied { get; set; } = new();

        [JsonPropertyName("skipped")]
        public List<SkipData> Skipped { get; set; } = new();

        [JsonPropertyName("refresh_sent")]
        public bool RefreshSent { get; set; }

        [JsonPropertyName("refresh_error")]
        public string? RefreshError { get; set; }

        [JsonPropertyName("cooldown_seconds")]
        public int CooldownSeconds { get; set; }

        [JsonPropertyName("cooldown_remaining")]
        public int CooldownRemaining { get; set; }
    }

    /// <summary>
    /// One entry for each slot reported back as skipped, with its item id and the server's reason
    /// text.
    /// </summary>
    internal sealed class SkipData
    {
        [JsonPropertyName("slot")]
        public int Slot { get; set; }

        [JsonPropertyName("item_id")]
        public long ItemId { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }
}
