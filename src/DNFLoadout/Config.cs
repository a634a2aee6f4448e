/*
 * Holds the persisted settings: server address, token and loadout pages with the active page
 * index. Normalize runs on every CurrentPage read, keeps at least one page and keeps the index
 * inside the list.
 */
using System.Text.Json.Serialization;

namespace DNFLoadout;

sealed class Config
{
    public string ServerUrl { get; set; } = "http://127.0.0.1:18111";
    public string AdminToken { get; set; } = "";
    public int ActivePage { get; set; }
    public List<LoadoutPage> Pages { get; set; } = new();
    // Old versions stored schemes at the top level. Keep reading them into the default page.
    [JsonPropertyName("Schemes")] public List<Scheme>? LegacySchemes { get; set; }

    [JsonIgnore] public LoadoutPage CurrentPage
    {
        get { Normalize(); return Pages[ActivePage]; }
    }

    public void Normalize()
    {
        Pages ??= new List<LoadoutPage>();
        // Legacy top-level schemes move into a new default page only when no pages exist;
        // otherwise they are dropped when cleared below.
        if (Pages.Count == 0 && LegacySchemes is { Count: > 0 })
            Pages.Add(new LoadoutPage { Name = "默认页", Schemes = LegacySchemes });
        LegacySchemes = null;
        if (Pages.Count == 0)
            Pages.Add(new LoadoutPage { Name = "默认页" });
        // Pages has at least one entry by now, so the range is valid; for example, index 5 with
        // two pages becomes 1.
        ActivePage = Math.Clamp(ActivePage, 0, Pages.Count - 1);
    }
}

sealed class LoadoutPage
{
    public string Name { get; set; } = "默认页";
    public List<Scheme> Schemes { get; set; } = new();
}
