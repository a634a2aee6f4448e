using DNFLoadout;
using Xunit;

namespace DNFLoadout.Tests;

public class LocalJobTests
{
    /// <summary>
    /// These tests never reach a server, so ServerUrl points at port 1.
    /// </summary>
    const string OnePage = """{"ServerUrl":"http://127.0.0.1:1","AdminToken":"t","Pages":[{"Name":"P1","Schemes":[{"Name":"S1","CharacterName":"Alice"}]}]}""";

    static TabControl Tabs(MainForm form) => Ui.Field<TabControl>(form, "_pageTabs");

    [Fact]
    public void OldConfigLoadsIntoDefaultPageAndSavesAsPages()
    {
        // The old format has top-level Schemes and no Pages.
        var legacy = """{"ServerUrl":"http://127.0.0.1:1","AdminToken":"t","Schemes":[{"Name":"S1","CharacterName":"Alice","Slots":[{"slot":3,"item_id":42}]}]}""";
        Ui.WithForm(legacy, form =>
        {
            Assert.Equal("默认页", Tabs(form).TabPages[0].Text);
            Assert.Equal(new[] { "S1  [Alice]  [未设置]  (1 件)" }, Ui.Items(form));
            // The list ends above the status bar, not behind it.
            Assert.True(Ui.Field<ListBox>(form, "_schemes").Bottom <= Ui.Field<Label>(form, "_status").Top);
            Ui.Click(form, "保存配置");
            Assert.Equal("配置已保存。", Ui.Status(form));
        });
        var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")));
        // Saving writes only Pages and drops the old Schemes key.
        Assert.False(saved.RootElement.TryGetProperty("Schemes", out _));
        var page = Assert.Single(ConfigStore.Load().Pages);
        Assert.Equal("默认页", page.Name);
        var scheme = Assert.Single(page.Schemes);
        Assert.Equal(("S1", "Alice", 3, 42L), (scheme.Name, scheme.CharacterName, scheme.Slots[0].Slot, scheme.Slots[0].ItemId));
    }

    [Fact]
    public void UnreadableConfigIsKeptAsideBeforeAFreshOneIsSavedOverIt()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        // A .bad file left by an earlier run would make the assertion below pass on stale content.
        File.Delete(path + ".bad");
        // This drops the final brace so the JSON fails to parse.
        Ui.WithForm(OnePage.TrimEnd('}'), form => Ui.Click(form, "保存配置"));
        // The .bad copy holds the exact broken text even though the save then wrote a fresh
        // config.
        Assert.Equal(OnePage.TrimEnd('}'), File.ReadAllText(path + ".bad"));
    }

    [Fact]
    public void PagesAreAddedRenamedSwitchedAndDeletedButNotTheLast()
    {
        Ui.WithForm(OnePage, form =>
        {
            Ui.Answer(Ui.Type("P2"));
            Ui.Click(form, "新增换装页");
            Assert.Equal(new[] { "P1", "P2" }, Tabs(form).TabPages.Cast<TabPage>().Select(t => t.Text));
            Assert.Empty(Ui.Items(form));
            // Adding a page selects it and saves at once, so ActivePage is 1 on disk.
            Assert.Equal(1, ConfigStore.Load().ActivePage);

            Ui.Answer(Ui.Type("第二页"));
            Ui.Click(form, "重命名换装页");
            Assert.Equal("第二页", Tabs(form).TabPages[1].Text);
            Assert.Equal("第二页", ConfigStore.Load().Pages[1].Name);

            // Switching tabs alone persists ActivePage.
            Tabs(form).SelectedIndex = 0;
            Assert.Equal(0, ConfigStore.Load().ActivePage);
            Assert.Single(Ui.Items(form));

            // Yes confirms deleting the selected page P1, which leaves 第二页.
            Ui.Answer(Ui.Yes);
            Ui.Click(form, "删除换装页");
            Assert.Equal(new[] { "第二页" }, ConfigStore.Load().Pages.Select(p => p.Name));
            Assert.Single(Tabs(form).TabPages);

            // No answer is queued, so the last page must be refused before any dialog opens.
            Ui.Click(form, "删除换装页");
            Assert.Equal("至少保留一个换装页。", Ui.Status(form));
            Assert.Single(ConfigStore.Load().Pages);
        });
    }

    [Fact]
    public void SchemesAreAddedWithNameCharacterAndHotkeyAndDeleted()
    {
        Ui.WithForm(OnePage, form =>
        {
            // An empty name cancels the add after the first prompt, so the list still holds only
            // S1.
            Ui.Answer(Ui.Type(""));
            Ui.Click(form, "新增方案");
            Assert.Single(Ui.Items(form));

            Ui.Answer(Ui.Type("S2"), Ui.Type("Bob"), Ui.Press(Keys.Alt | Keys.F2));
            Ui.Click(form, "新增方案");
            Assert.Equal("S2  [Bob]  [Alt+F2]  (0 件)", Ui.Items(form)[1]);
            Assert.Equal(2, ConfigStore.Load().CurrentPage.Schemes.Count);

            Ui.Answer(Ui.Yes);
            Ui.Click(form, "删除方案");
            Assert.Equal(new[] { "S1" }, ConfigStore.Load().CurrentPage.Schemes.Select(s => s.Name));
        });
    }

    [Fact]
    public void HotkeyKeepsLastFullCombinationAndIgnoresLoneModifier()
    {
        Ui.WithForm(OnePage, form =>
        {
            // Shift+A is replaced by Ctrl+F1, and Ctrl held alone (ControlKey) leaves Ctrl+F1 in
            // place.
            Ui.Answer(Ui.Press(Keys.Shift | Keys.A, Keys.Control | Keys.F1, Keys.Control | Keys.ControlKey));
            Ui.Click(form, "设置快捷键");
            Assert.Equal("S1  [Alice]  [Ctrl+F1]  (0 件)", Ui.Items(form)[0]);
            var scheme = ConfigStore.Load().CurrentPage.Schemes[0];
            Assert.Equal((2, (int)Keys.F1), (scheme.Modifiers, scheme.KeyCode));
        });
    }
}
