using Xunit;

namespace DNFLoadout.Tests;

/// <summary>The jobs that reach the game server, against the stand-in and its characters.json.</summary>
public class ServerJobTests : IClassFixture<GmServerFixture>
{
    readonly GmServerFixture _server;

    public ServerJobTests(GmServerFixture server) => _server = server;

    string ConfigWith(string token, string schemes) =>
        $$"""{"ServerUrl":"{{_server.Url}}","AdminToken":"{{token}}","Pages":[{"Name":"P1","Schemes":[{{schemes}}]}]}""";

    Config ClientConfig() => new() { ServerUrl = _server.Url, AdminToken = GmServerFixture.Token };

    [Fact]
    public void SaveCurrentFillsSchemeFromWornEquipment()
    {
        Ui.WithForm(ConfigWith(GmServerFixture.Token, """{"Name":"S1","CharacterName":"Alice"}"""), form =>
        {
            Ui.Click(form, "保存当前配装");
            Ui.WaitFor(() => Ui.Status(form).Length > 0);
            Assert.Equal("已保存方案“S1”：角色“Alice”，2 个部位。", Ui.Status(form));
        });
        // Reloading from disk checks what the form wrote back to config.json, not just what it
        // holds in memory.
        var slots = ConfigStore.Load().CurrentPage.Schemes[0].Slots;
        Assert.Equal(new[] { (1, 1001L), (2, 2001L) }, slots.Select(s => (s.Slot, s.ItemId)));
    }

    [Fact]
    public async Task ApplyReportsResultThenCooldownBlocksWithoutReachingServer()
    {
        var schemes = """
            {"Name":"S1","CharacterName":"Bob","Slots":[{"slot":1,"item_id":1102},{"slot":2,"item_id":555}]},
            {"Name":"S2","CharacterName":"Alice"}
            """;
        Ui.WithForm(ConfigWith(GmServerFixture.Token, schemes), form =>
        {
            Ui.Click(form, "应用方案");
            Ui.WaitFor(() => !Ui.Status(form).StartsWith("正在"));
            // Expected trace: slot 1 gets 1102 and item 555 is skipped as not owned; Bob is
            // offline, so the refresh error is appended, and the fixture's 30-second cooldown is
            // reported.
            Assert.Equal("应用“S1”完成：成功 1 件，跳过：槽2=555 not owned；换装冷却 30 秒 刷新异常：character is offline", Ui.Status(form));

            // Were the second apply sent, Bob would wear 1101 from his bag.
            Ui.Field<Config>(form, "_config").CurrentPage.Schemes[0].Slots[0].ItemId = 1101;
            Ui.Click(form, "应用方案");
            // Checked without waiting, so the cooldown message is set during the click itself; 29
            // allows one second to pass since the first apply.
            Assert.Matches("^角色“Bob”换装冷却中，还需 (29|30) 秒。$", Ui.Status(form));

            Ui.Field<ListBox>(form, "_schemes").SelectedIndex = 1;
            Ui.Click(form, "应用方案");
            // S2 has no saved slots, so apply stops at this message before any request is made.
            Assert.Equal("方案“S2”还没有保存配装。", Ui.Status(form));
        });
        var worn = await new ServerClient(ClientConfig()).GetEquipmentAsync("Bob");
        // Bob still wears 1102 in slot 1, showing that the edited 1101 was never sent.
        Assert.Equal(new[] { (1, 1102L) }, worn.Select(s => (s.Slot, s.ItemId)));
    }

    [Fact]
    public async Task GetCharactersListsTheServersCharacters()
    {
        var characters = await new ServerClient(ClientConfig()).GetCharactersAsync();
        // Each character's id equals its name, and only Alice is online.
        Assert.Equal(new[] { ("Alice", "Alice", true), ("Bob", "Bob", false) },
            characters.Select(c => (c.CharacterId, c.Name, c.Online)));
    }

    [Fact]
    public void WrongOrMissingTokenIsReported()
    {
        Ui.WithForm(ConfigWith("wrong", """{"Name":"S1","CharacterName":"Alice","Slots":[{"slot":1,"item_id":1002}]}"""), form =>
        {
            Ui.Click(form, "保存当前配装");
            Ui.WaitFor(() => Ui.Status(form).Length > 0);
            // The server's 401 error text is carried into the failure status.
            Assert.StartsWith("保存失败：", Ui.Status(form));
            Assert.Contains("invalid admin token", Ui.Status(form));

            Ui.Click(form, "应用方案");
            Ui.WaitFor(() => !Ui.Status(form).StartsWith("正在"));
            Assert.StartsWith("应用失败：", Ui.Status(form));
            Assert.Contains("invalid admin token", Ui.Status(form));

            // With the token box empty, apply stops at the input check, so no wait is needed.
            Ui.Field<TextBox>(form, "_token").Text = "";
            Ui.Click(form, "应用方案");
            Assert.Equal("请填写服务端地址和 Admin Token。", Ui.Status(form));
        });
    }
}
