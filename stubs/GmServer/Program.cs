// Stand-in for the game server's HTTP control plane (/local/dnf-gm/...), which cannot be had here.
// It serves only the three routes that DNFLoadout's ServerClient calls, on the characters read
// from characters.json at start and then kept in memory. Settings: --urls, --AdminToken and
// --CooldownSeconds.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var token = app.Configuration["AdminToken"] ?? "";
var cooldown = app.Configuration.GetValue("CooldownSeconds", 0);
var characters = JsonSerializer.Deserialize<List<Character>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "characters.json")), json)!;

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-Admin-Token"] == token) await next();
    else await Results.Json(new Envelope(false, "invalid admin token", null), statusCode: 401).ExecuteAsync(context);
});

app.MapGet("/local/dnf-gm/characters", () =>
    new Envelope(true, null, characters.Select(c => new { CharacterId = c.Name, c.Name, c.Online })));

app.MapGet("/local/dnf-gm/loadout/equipment", (string character_id) =>
{
    lock (characters)
    {
        var c = characters.Find(c => c.Name == character_id);
        if (c is null) return new Envelope(false, $"unknown character {character_id}", null);
        var slots = c.Slots.OrderBy(s => s.Key).Select(s => new SlotItem(s.Key, s.Value)).ToList();
        return new Envelope(true, null, new { CharacterId = c.Name, c.Online, Slots = slots });
    }
});

app.MapPost("/local/dnf-gm/loadout/apply", (ApplyRequest request) =>
{
    lock (characters)
    {
        var c = characters.Find(c => c.Name == request.CharacterId);
        if (c is null) return new Envelope(false, $"unknown character {request.CharacterId}", null);
        var applied = new List<SlotItem>();
        var skipped = new List<object>();
        foreach (var s in request.Slots)
        {
            // An item is taken from the bag, or from the slot where it is worn now.
            var wornAt = c.Slots.Where(w => w.Value == s.ItemId).Select(w => (int?)w.Key).FirstOrDefault();
            if (wornAt is null && !c.Owned.Remove(s.ItemId))
            {
                skipped.Add(new { s.Slot, s.ItemId, Reason = "not owned" });
                continue;
            }
            if (wornAt is int from) c.Slots.Remove(from);
            if (c.Slots.TryGetValue(s.Slot, out var old)) c.Owned.Add(old);
            c.Slots[s.Slot] = s.ItemId;
            applied.Add(s);
        }
        return new Envelope(true, null, new
        {
            Applied = applied,
            Skipped = skipped,
            RefreshSent = c.Online,
            RefreshError = c.Online ? null : "character is offline",
            CooldownSeconds = cooldown,
        });
    }
});

app.Run();

record Character(string Name, bool Online, Dictionary<int, long> Slots, List<long> Owned);
record SlotItem(int Slot, long ItemId);
record ApplyRequest(string CharacterId, List<SlotItem> Slots);
record Envelope(bool Ok, string? Error, object? Data);
