/* Stand-in for Windows' xinput1_4.dll, built as libxinput1_4.so. Pad 0 is connected while the
   file that XINPUT_STANDIN names exists; its buttons are the decimal XInput mask in that file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned int packet;
    unsigned short buttons;
    unsigned char left_trigger, right_trigger;
    short thumb_lx, thumb_ly, thumb_rx, thumb_ry;
} State;

unsigned int XInputGetState(unsigned int user, State *state) {
    const char *path = getenv("XINPUT_STANDIN");
    unsigned int buttons = 0;
    FILE *file;
    if (user != 0 || path == NULL || (file = fopen(path, "r")) == NULL) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    if (fscanf(file, "%u", &buttons) != 1) buttons = 0;
    fclose(file);
    memset(state, 0, sizeof *state);
    state->buttons = (unsigned short)buttons;
    return 0;
}
