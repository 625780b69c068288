using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GK2Skateboard
{
    // XInput gamepad 0, polled once a frame. LT / RT count as buttons past
    // XInput's trigger threshold.
    static class XPad
    {
        struct State
        {
            public uint PacketNumber;
            public ushort Buttons;
            public byte LeftTrigger, RightTrigger;
            public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }

        [DllImport("xinput1_4")]
        static extern uint XInputGetState(uint userIndex, out State state);

        const int LT = 0x10000, RT = 0x20000;
        const byte TriggerThreshold = 30;

        static readonly Dictionary<string, int> Masks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["DpadUp"] = 0x0001, ["DpadDown"] = 0x0002, ["DpadLeft"] = 0x0004, ["DpadRight"] = 0x0008,
            ["Start"] = 0x0010, ["Back"] = 0x0020, ["L3"] = 0x0040, ["R3"] = 0x0080,
            ["LB"] = 0x0100, ["RB"] = 0x0200, ["A"] = 0x1000, ["B"] = 0x2000, ["X"] = 0x4000, ["Y"] = 0x8000,
            ["LT"] = LT, ["RT"] = RT,
        };

        static int now, prev;
        static bool missing;

        public static void Poll()
        {
            prev = now;
            now = 0;
            if (missing) return;
            try
            {
                if (XInputGetState(0, out var s) != 0) return;   // no pad connected
                now = s.Buttons
                    | (s.LeftTrigger > TriggerThreshold ? LT : 0)
                    | (s.RightTrigger > TriggerThreshold ? RT : 0);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                missing = true;   // no XInput here: the pad stays off
                Plugin.Log.LogWarning("Gamepad disabled: " + e.Message);
            }
        }

        // Empty or unknown name = no button.
        public static int MaskFor(string name) => name != null && Masks.TryGetValue(name.Trim(), out var m) ? m : 0;

        // True at the poll where the button went down, not while held.
        public static bool Down(int mask) => (now & mask) != 0 && (prev & mask) == 0;
    }
}
