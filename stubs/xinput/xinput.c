/* Stand-in for the XInput pad (xinput1_4): one pad, at index 0, whose
   buttons and triggers the host sets with XPadSet. */
#include <stdint.h>

typedef struct { uint16_t buttons; uint8_t leftTrigger, rightTrigger; int16_t thumbLX, thumbLY, thumbRX, thumbRY; } Gamepad;
typedef struct { uint32_t packetNumber; Gamepad gamepad; } State;

static State state;

uint32_t XInputGetState(uint32_t userIndex, State *out)
{
    if (userIndex != 0) return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    *out = state;
    return 0;
}

void XPadSet(uint16_t buttons, uint8_t leftTrigger, uint8_t rightTrigger)
{
    state.packetNumber++;
    state.gamepad.buttons = buttons;
    state.gamepad.leftTrigger = leftTrigger;
    state.gamepad.rightTrigger = rightTrigger;
}
