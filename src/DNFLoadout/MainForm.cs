/*
 * Main window: edits the server address and token, manages loadout pages and their schemes, and
 * applies or captures equipment through ServerClient. One Config instance is shared with
 * HotkeyManager, whose Triggered event runs the same apply path as the Apply button. Most edits
 * end in SaveConfig, which copies the text boxes and selected tab back into the config before
 * writing it. Tab rebuilding is guarded by a flag so programmatic selection changes do not
 * overwrite or save the active page.
 */
using System.Drawing;
using System.Threading.Tasks;

namespace DNFLoadout;

sealed class MainForm : Form
{
    /// <summary>
    /// Set while RebuildPageTabs repopulates the tabs; clearing and adding tabs fires
    /// SelectedIndexChanged, which would otherwise write a transient index into ActivePage and save
    /// it.
    /// </summary>
    bool _syncingPageTabs;
    readonly Config _config;
    readonly HotkeyManager _hotkeys;
    readonly TextBox _server = new() { Width = 260 };
    readonly TextBox _token = new() { Width = 260, UseSystemPasswordChar = true };
    readonly ListBox _schemes = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 64, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6) };
    readonly Button _add = new() { Text = "新增方案", Width = 100 };
    readonly Button _hotkey = new() { Text = "设置快捷键", Width = 100 };
    readonly Button _saveCurrent = new() { Text = "保存当前配装", Width = 120 };
    readonly Button _apply = new() { Text = "应用方案", Width = 100 };
    readonly Button _delete = new() { Text = "删除方案", Width = 100 };
    readonly Button _saveConfig = new() { Text = "保存配置", Width = 100 };
    readonly Button _addPage = new() { Text = "新增换装页", Width = 100 };
    readonly Button _renamePage = new() { Text = "重命名换装页", Width = 100 };
    readonly Button _deletePage = new() { Text = "删除换装页", Width = 100 };
    readonly TabControl _pageTabs = new()
    {
        Dock = DockStyle.Top,
        Height = 34,
        Appearance = TabAppearance.Buttons,
        SizeMode = TabSizeMode.Fixed,
        ItemSize = new Size(120, 28),
        Multiline = false
    };
    /// <summary>
    /// Per-character cooldown end times in UTC, filled from apply results; names match
    /// case-insensitively. Kept only in memory, not in the saved config.
    /// </summary>
    readonly Dictionary<string, DateTime> _cooldownUntil = new(StringComparer.OrdinalIgnoreCase);
    public MainForm()
    {
        Text = "DNF 一键换装";
        Width = 720;
        Height = 520;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(680, 460);

        _config = ConfigStore.Load();
        _server.Text = _config.ServerUrl;
        _token.Text = _config.AdminToken;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 46, ColumnCount = 4, Padding = new Padding(8) };
        for (var i = 0; i < 4; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.Controls.Add(new Label { Text = "服务端", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        top.Controls.Add(_server, 1, 0);
        top.Controls.Add(new Label { Text = "Admin Token", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0);
        top.Controls.Add(_token, 3, 0);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 130, FlowDirection = FlowDirection.TopDown, Padding = new Padding(6) };
        foreach (var b in new[] { _addPage, _renamePage, _deletePage, _add, _hotkey, _saveCurrent, _apply, _delete, _saveConfig })
        {
            b.Width = 112;
            buttons.Controls.Add(b);
        }

        // Docked controls are laid out in reverse order of adding: top, buttons, tabs and the status
        // bar first, then the list fills the rest above the status bar.
        Controls.Add(_schemes);
        Controls.Add(_status);
        Controls.Add(_pageTabs);
        Controls.Add(buttons);
        Controls.Add(top);

        _hotkeys = new HotkeyManager(_config);
        // BeginInvoke posts the apply to the message loop, so it runs after the current timer poll
        // returns rather than inside it.
        _hotkeys.Triggered += scheme => BeginInvoke(async () => await ApplySchemeAsync(scheme));
        _pageTabs.SelectedIndexChanged += (_, _) => OnPageChanged();
        _addPage.Click += (_, _) => AddPage();
        _renamePage.Click += (_, _) => RenamePage();
        _deletePage.Click += (_, _) => DeletePage();
        _add.Click += (_, _) => AddScheme();
        _hotkey.Click += (_, _) => SetHotkey();
        _saveCurrent.Click += async (_, _) => await SaveCurrentAsync();
        _apply.Click += async (_, _) => await ApplySelectedAsync();
        _delete.Click += (_, _) => DeleteScheme();
        _saveConfig.Click += (_, _) => SaveConfig(show: true);
        _schemes.DoubleClick += async (_, _) => await ApplySelectedAsync();
        FormClosing += (_, _) => SaveConfig(show: false);

        RebuildPageTabs();
        RefreshList();
    }

    /// <summary>
    /// The list box holds the current page's schemes in order, so its index maps directly onto the
    /// scheme list; -1 or an out-of-range index yields null.
    /// </summary>
    Scheme? Selected => _schemes.SelectedIndex >= 0 && _schemes.SelectedIndex < _config.CurrentPage.Schemes.Count
        ? _config.CurrentPage.Schemes[_schemes.SelectedIndex]
        : null;

    void RebuildPageTabs()
    {
        _syncingPageTabs = true;
        _pageTabs.TabPages.Clear();
        foreach (var page in _config.Pages)
            _pageTabs.TabPages.Add(new TabPage(page.Name));
        if (_pageTabs.TabPages.Count > 0)
            _pageTabs.SelectedIndex = Math.Clamp(_config.ActivePage, 0, _pageTabs.TabPages.Count - 1);
        _syncingPageTabs = false;
    }

    void OnPageChanged()
    {
        if (_syncingPageTabs || _pageTabs.SelectedIndex < 0) return;
        _config.ActivePage = _pageTabs.SelectedIndex;
        // Poll always reads CurrentPage, so from here on only the new page's hotkeys respond.
        _hotkeys.UpdateConfig(_config);
        RefreshList();
        SaveConfig(show: false);
    }

    void AddPage()
    {
        // The suggested name is numbered one past the current page count; cancelling or an empty
        // or whitespace name adds nothing.
        using var dialog = new TextPrompt("新增换装页", "换装页名称", $"换装页{_config.Pages.Count + 1}");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value.Length == 0) return;
        _config.Pages.Add(new LoadoutPage { Name = dialog.Value });
        // The new page becomes active before the rebuild, so RebuildPageTabs selects its tab.
        _config.ActivePage = _config.Pages.Count - 1;
        RebuildPageTabs();
        RefreshList();
        SaveConfig(show: false);
    }

    void RenamePage()
    {
        var page = _config.CurrentPage;
        using var dialog = new TextPrompt("重命名换装页", "换装页名称", page.Name);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value.Length == 0) return;
        page.Name = dialog.Value;
        RebuildPageTabs();
        SaveConfig(show: false);
    }

    void DeletePage()
    {
        // At least one page must remain; with none left, Normalize would recreate an empty default
        // page.
        if (_config.Pages.Count <= 1)
        {
            _status.Text = "至少保留一个换装页。";
            return;
        }
        var page = _config.CurrentPage;
        if (MessageBox.Show(this, $"删除换装页“{page.Name}”及其中的全部方案？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        _config.Pages.Remove(page);
        // Example: deleting the third of three pages (index 2) leaves two, so the index clamps to
        // 1; deleting index 0 keeps 0, which is now the former second page.
        _config.ActivePage = Math.Clamp(_config.ActivePage, 0, _config.Pages.Count - 1);
        RebuildPageTabs();
        RefreshList();
        SaveConfig(show: false);
    }

    void RefreshList()
    {
        // The old selection index is reused after repopulating, clamped to the new count; -1 or a
        // too-large index becomes the first or last item, so a non-empty list always has a
        // selection.
        var selectedIndex = _schemes.SelectedIndex;
        _schemes.Items.Clear();
        foreach (var s in _config.CurrentPage.Schemes) _schemes.Items.Add(s.Display);
        if (_schemes.Items.Count > 0)
            _schemes.SelectedIndex = Math.Clamp(selectedIndex, 0, _schemes.Items.Count - 1);
    }

    void AddScheme()
    {
        // Cancelling or leaving either prompt empty stops before anything is added.
        using var nameDialog = new TextPrompt("新增方案", "方案名称", $"方案{_config.CurrentPage.Schemes.Count + 1}");
        if (nameDialog.ShowDialog(this) != DialogResult.OK || nameDialog.Value.Length == 0) return;
        using var characterDialog = new TextPrompt("绑定角色", "角色游戏内名称");
        if (characterDialog.ShowDialog(this) != DialogResult.OK || characterDialog.Value.Length == 0) return;
        var scheme = new Scheme { Name = nameDialog.Value, CharacterName = characterDialog.Value };
        _config.CurrentPage.Schemes.Add(scheme);
        RefreshList();
        _schemes.SelectedIndex = _config.CurrentPage.Schemes.Count - 1;
        // Opens the hotkey dialog on the new scheme; if it is cancelled, the scheme stays without
        // a hotkey and is written on the next save.
        SetHotkey();
    }

    void SetHotkey()
    {
        var s = Selected;
        if (s is null) return;
        using var dialog = new HotkeyDialog(s.Modifiers, s.KeyCode);
        // KeyCode 0 means no key was ever chosen, so nothing changes.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.KeyCode == 0) return;
        s.Modifiers = dialog.Modifiers;
        s.KeyCode = dialog.KeyCode;
        RefreshList();
        SaveConfig(show: false);
    }

    async Task SaveCurrentAsync()
    {
        if (Selected is not { } scheme) { MessageBox.Show(this, "先选择一个方案"); return; }
        if (!ValidateConnection()) return;
        if (!EnsureCharacter(scheme)) return;
        try
        {
            // Persists the connection fields before the request, then again after the fetched
            // slots replace the scheme's old ones.
            SaveConfig(show: false);
            var client = new ServerClient(_config);
            var slots = await client.GetEquipmentAsync(scheme.CharacterName);
            scheme.Slots = slots;
            RefreshList();
            SaveConfig(show: false);
            _status.Text = $"已保存方案“{scheme.Name}”：角色“{scheme.CharacterName}”，{slots.Count} 个部位。";
        }
        catch (Exception ex)
        {
            // A failed request leaves the scheme's previous slots untouched and only reports the
            // message.
            _status.Text = "保存失败：" + ex.Message;
        }
    }

    async Task ApplySelectedAsync()
    {
        if (Selected is not { } scheme) { MessageBox.Show(this, "先选择一个方案"); return; }
        await ApplySchemeAsync(scheme);
    }

    async Task ApplySchemeAsync(Scheme scheme)
    {
        // Checks run in this order: connection fields, character (which may prompt for one),
        // cooldown, then saved slots; any failure stops before a request is made.
        if (!ValidateConnection()) return;
        if (!EnsureCharacter(scheme)) return;
        if (!CheckCooldown(scheme)) return;
        if (scheme.Slots.Count == 0) { _status.Text = $"方案“{scheme.Name}”还没有保存配装。"; return; }
        try
        {
            SaveConfig(show: false);
            _status.Text = $"正在应用“{scheme.Name}”到角色“{scheme.CharacterName}”...";
            var client = new ServerClient(_config);
            var result = await client.ApplyAsync(scheme.CharacterName, scheme.Slots);
            // Null lists in the result are treated as empty.
            var applied = result.Applied ?? new List<SlotItem>();
            var skipped = result.Skipped ?? new List<ServerClient.SkipData>();
            var skipText = skipped.Count == 0 ? "无跳过" : "跳过：" + string.Join("; ", skipped.Select(s => $"槽{s.Slot}={s.ItemId} {s.Reason}"));
            // A positive cooldown from the result blocks this character in CheckCooldown until it
            // expires.
            if (result.CooldownSeconds > 0)
                _cooldownUntil[scheme.CharacterName] = DateTime.UtcNow.AddSeconds(result.CooldownSeconds);
            _status.Text = $"应用“{scheme.Name}”完成：成功 {applied.Count} 件，{skipText}" +
                (result.CooldownSeconds > 0
                    ? $"；换装冷却 {result.CooldownSeconds} 秒"
                    : "") +
                (string.IsNullOrEmpty(result.RefreshError) ? "" : " 刷新异常：" + result.RefreshError);
        }
        catch (Exception ex)
        {
            _status.Text = "应用失败：" + ex.Message;
        }
    }

    bool CheckCooldown(Scheme scheme)
    {
        if (_cooldownUntil.TryGetValue(scheme.CharacterName, out var until))
        {
            // Rounds up so a partial second still blocks; for example, 2.3 seconds left reports 3.
            // Zero or negative means the wait is over, and the entry is removed.
            var seconds = (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds);
            if (seconds > 0)
            {
                _status.Text = $"角色“{scheme.CharacterName}”换装冷却中，还需 {seconds} 秒。";
                return false;
            }
            _cooldownUntil.Remove(scheme.CharacterName);
        }
        return true;
    }

    void DeleteScheme()
    {
        if (Selected is not { } scheme) return;
        if (MessageBox.Show(this, $"删除方案“{scheme.Name}”？", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _config.CurrentPage.Schemes.Remove(scheme);
        RefreshList();
        SaveConfig(show: false);
    }

    bool EnsureCharacter(Scheme scheme)
    {
        // A whitespace-only name counts as unbound and triggers the prompt.
        if (scheme.CharacterName.Trim().Length > 0) return true;
        using var dialog = new TextPrompt("绑定角色", "角色游戏内名称");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value.Length == 0) return false;
        scheme.CharacterName = dialog.Value;
        RefreshList();
        SaveConfig(show: false);
        return true;
    }

    bool ValidateConnection()
    {
        // Trimmed text box values are copied into the config even when validation fails.
        _config.ServerUrl = _server.Text.Trim();
        _config.AdminToken = _token.Text.Trim();
        if (_config.ServerUrl.Length == 0 || _config.AdminToken.Length == 0)
        {
            _status.Text = "请填写服务端地址和 Admin Token。";
            return false;
        }
        return true;
    }

    void SaveConfig(bool show)
    {
        _config.ServerUrl = _server.Text.Trim();
        _config.AdminToken = _token.Text.Trim();
        // Skipped during tab rebuilding, so a transient selection is not stored.
        if (!_syncingPageTabs && _pageTabs.SelectedIndex >= 0)
            _config.ActivePage = _pageTabs.SelectedIndex;
        ConfigStore.Save(_config);
        _hotkeys.UpdateConfig(_config);
        if (show) _status.Text = "配置已保存。";
    }
}
