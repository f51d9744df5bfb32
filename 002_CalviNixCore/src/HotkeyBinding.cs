using System;
using System.Collections.Generic;

namespace CalviNix.Core
{
    /// <summary>
    /// Что и как нужно нажать, чтобы начать запись. По умолчанию — Right Ctrl.
    /// </summary>
    /// <param name="VirtualKey">Windows virtual-key код (например 0xA3 = Right Ctrl, 0x20 = Space, 0x14 = CapsLock).</param>
    /// <param name="DisplayName">Как показывать в UI ("Right Ctrl", "Ctrl + Пробел").</param>
    /// <param name="Modifiers">Модификаторы, обязательные для комбо-хоткея. <see cref="HotkeyModifiers.None"/> — одиночная клавиша (Right Ctrl, CapsLock).</param>
    public sealed record HotkeyBinding(int VirtualKey, string DisplayName, HotkeyModifiers Modifiers = HotkeyModifiers.None)
    {
        public const int VK_RCONTROL = 0xA3;
        public const int VK_CAPITAL = 0x14;
        public const int VK_SPACE = 0x20;

        public static readonly HotkeyBinding RightCtrl = new(VK_RCONTROL, "Right Ctrl");
        public static readonly HotkeyBinding CapsLock = new(VK_CAPITAL, "CapsLock");
        public static readonly HotkeyBinding CtrlSpace = new(VK_SPACE, "Ctrl + Пробел", HotkeyModifiers.Ctrl);
        public static readonly HotkeyBinding AltSpace = new(VK_SPACE, "Alt + Пробел", HotkeyModifiers.Alt);

        /// <summary>
        /// AltSpace is left out here, so a picker built from Presets won't offer it. It is still
        /// reachable through its field or by parsing a stored value.
        /// </summary>
        public static readonly IReadOnlyList<HotkeyBinding> Presets = new[] { RightCtrl, CapsLock, CtrlSpace };

        public static HotkeyBinding Default => RightCtrl;

        /// <summary>
        /// <c>true</c> для комбо-хоткеев (Ctrl+Пробел, Alt+Пробел) — с модификаторами.
        /// </summary>
        public bool IsCombo => Modifiers != HotkeyModifiers.None;

        /// <summary>
        /// <c>true</c>, если слой хоткея должен сам подавить системное действие клавиши:
        /// для CapsLock и для любого комбо.
        /// </summary>
        public bool SuppressDefaultAction => VirtualKey == VK_CAPITAL || IsCombo;

        /// <summary>
        /// <c>"vk|Имя"</c>, с модификаторами — <c>"vk|Имя|mods"</c>. <see cref="Parse"/> принимает оба формата
        /// (без третьей части модификаторы — <see cref="HotkeyModifiers.None"/>).
        /// </summary>
        public string Serialize() => Modifiers == HotkeyModifiers.None
            ? $"{VirtualKey}|{DisplayName}"
            : $"{VirtualKey}|{DisplayName}|{(int)Modifiers}";

        /// <summary>
        /// Нечитаемое/пустое → <see cref="Default"/>: устаревший или битый ключ в настройках
        /// не должен оставить приложение без работающего хоткея.
        /// </summary>
        public static HotkeyBinding Parse(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return Default;
            // The split stops at three parts, so a '|' inside the display name pushes its tail
            // into the modifiers part. That part then fails to parse, and the binding silently
            // loses its modifiers.
            var parts = raw.Split('|', 3);
            // A first part that is not a number falls back to Default, the same as an empty value.
            if (parts.Length < 1 || !int.TryParse(parts[0], out var vk))
                return Default;
            // When only the key code is stored, the label is built from it. For example, "163"
            // becomes "VK 0xA3".
            var name = parts.Length > 1 ? parts[1] : $"VK 0x{vk:X2}";
            // A missing or non-numeric third part yields None. Any integer is cast as is, without
            // checking that it is a defined modifier.
            var mods = parts.Length > 2 && int.TryParse(parts[2], out var m) ? (HotkeyModifiers)m : HotkeyModifiers.None;
            return new HotkeyBinding(vk, name, mods);
        }
    }
}
