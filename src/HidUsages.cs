/*
 * Maps a HID usage page and usage ID to a short label for display. The generic desktop page has
 * its own small table. Every other page, not just the consumer page, is looked up in the second
 * table. Unlisted IDs come back as a hex fallback, so the method never returns null.
 */
namespace HidTester
{
    internal static class HidUsages
    {
        /// <summary>Turns a HID usage ID into a readable name.</summary>
        public static string Name(ushort page, ushort usage)
        {
            // The if has no braces, but every branch of its switch returns, so control reaches the
            // second switch only when page is not the generic page.
            if (page == Native.HID_USAGE_PAGE_GENERIC)
                switch (usage)
                {
                    case 0x81: return "Power";
                    case 0x82: return "Sleep";
                    case 0x83: return "Wake";
                    case 0xA8: return "Hibernate";
                    case 0xC6: return "Airplane mode";
                    case 0x9B: return "Do not disturb";
                    // X2 pads to at least two hex digits: usage 0x5 gives "System 0x05", while
                    // 0x1A5 gives "System 0x1A5".
                    default: return "System 0x" + usage.ToString("X2");
                }

            // Labels are not unique, either across the two tables or within this one: "Power" is
            // 0x81 above but 0x30 here, and "Stop" appears for both 0xB7 and 0x226, so a label
            // cannot be mapped back to one ID.
            switch (usage)
            {
                case 0x30: return "Power";
                case 0x32: return "Sleep";
                case 0x34: return "Sleep mode";
                case 0x40: return "Menu";
                case 0x65: return "Snapshot";
                case 0x6F: return "Brightness +";
                case 0x70: return "Brightness -";
                case 0x72: return "Backlight";
                case 0x79: return "Kbd light +";
                case 0x7A: return "Kbd light -";
                case 0x7C: return "Kbd light";
                case 0xB0: return "Play";
                case 0xB1: return "Pause";
                case 0xB2: return "Record";
                case 0xB3: return "Fast forward";
                case 0xB4: return "Rewind";
                case 0xB5: return "Next track";
                case 0xB6: return "Previous track";
                case 0xB7: return "Stop";
                case 0xB8: return "Eject";
                case 0xCD: return "Play/Pause";
                case 0xCF: return "Voice command";
                case 0xE2: return "Mute";
                case 0xE9: return "Volume +";
                case 0xEA: return "Volume -";
                case 0x183: return "Media player";
                case 0x18A: return "Mail";
                case 0x192: return "Calculator";
                case 0x194: return "File explorer";
                case 0x196: return "Browser";
                case 0x19C: return "Log off";
                case 0x19E: return "Lock";
                case 0x1A1: return "Task manager";
                case 0x1AE: return "Keyboard layout";
                case 0x1B6: return "Images";
                case 0x1B7: return "Music";
                case 0x201: return "New";
                case 0x202: return "Open";
                case 0x203: return "Close";
                case 0x207: return "Save";
                case 0x208: return "Print";
                case 0x21A: return "Undo";
                case 0x21B: return "Copy";
                case 0x21C: return "Cut";
                case 0x21D: return "Paste";
                case 0x21F: return "Find";
                case 0x221: return "Search";
                case 0x223: return "Home page";
                case 0x224: return "Back";
                case 0x225: return "Forward";
                case 0x226: return "Stop";
                case 0x227: return "Refresh";
                case 0x22A: return "Favorites";
                case 0x22D: return "Zoom +";
                case 0x22E: return "Zoom -";
                case 0x230: return "Full screen";
                case 0x279: return "Redo";
                case 0x289: return "Reply";
                case 0x28B: return "Forward mail";
                case 0x28C: return "Send";
                case 0x29D: return "Next layout";
                case 0x29F: return "Task view";
                case 0x2A2: return "Show desktop";
                // X3 pads to three digits, so unlisted usage 0x5 on a non-generic page gives
                // "Consumer 0x005"; the prefix says Consumer whatever the page actually was.
                default: return "Consumer 0x" + usage.ToString("X3");
            }
        }
    }
}
