using System.Runtime.InteropServices;

// The first connected XInput pad. A missing xinput1_4 throws DllNotFoundException to the caller.
internal static class Pad {
    [StructLayout(LayoutKind.Sequential)]
    private struct State {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint user, out State state);

    // XInput numbers up to four pads; the first one that answers is the launcher's.
    private static bool First(out State state) {
        for (uint user = 0; user < 4; user++) if (XInputGetState(user, out state) == 0) return true;
        state = new State();
        return false;
    }

    public static int Buttons() {
        State state;
        return First(out state) ? state.Buttons : 0;
    }

    public static bool Connected() {
        State state;
        return First(out state);
    }
}
