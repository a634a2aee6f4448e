/*
 * Holds one saved scheme: its name, bound character, trigger hotkey and slot-to-item pairs. It is
 * serialized to JSON, where Slots entries use the keys slot and item_id and the two computed
 * display strings are left out. HotkeyTextOf turns a modifier bitmask and a key code into text,
 * with modifiers in the fixed order Ctrl, Alt, Shift.
 */
namespace DNFLoadout;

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
        // A key code of 0 means no hotkey, so any modifier bits are ignored and the unset text is
        // returned.
        if (keyCode == 0)
        {
            return "未设置";
        }

        var parts = new List<string>();
        if ((modifiers & HotkeyManager.CtrlBit) != 0)
        {
            parts.Add("Ctrl");
        }

        if ((modifiers & HotkeyManager.AltBit) != 0)
        {
            parts.Add("Alt");
        }

        if ((modifiers & HotkeyManager.ShiftBit) != 0)
        {
            parts.Add("Shift");
        }

        // The key name comes from the WinForms Keys enum, so Ctrl and Shift bits with the F1 code
        // give "Ctrl+Shift+F1".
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
