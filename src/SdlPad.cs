using System.Runtime.InteropServices;

// SDL2 tells which family a pad belongs to, which XInput cannot.
internal static class SdlPad {
    private const uint InitGameController = 0x2000;
    private const int PS3 = 3, PS4 = 4, PS5 = 7;
    private static bool started;

    [DllImport("SDL2")]
    private static extern int SDL_InitSubSystem(uint flags);
    [DllImport("SDL2")]
    private static extern void SDL_PumpEvents();
    [DllImport("SDL2")]
    private static extern int SDL_NumJoysticks();
    [DllImport("SDL2")]
    private static extern int SDL_GameControllerTypeForIndex(int index);

    public static bool PlayStation() {
        if (!started) {
            SDL_InitSubSystem(InitGameController);
            started = true;
        }
        // Pumping lets SDL see pads plugged in since the last look.
        SDL_PumpEvents();
        for (int i = 0; i < SDL_NumJoysticks(); i++) {
            var type = SDL_GameControllerTypeForIndex(i);
            if (type == PS3 || type == PS4 || type == PS5) return true;
        }
        return false;
    }
}
