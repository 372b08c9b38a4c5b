/* Stand-in for Windows' xinput1_4.dll on Linux (built as xinput1_4.dll.so, loaded by .NET for
 * DllImport("xinput1_4.dll")). Only XInputGetState, which src/Input/XInputPad.cs calls: there is
 * no controller here, so every place answers ERROR_DEVICE_NOT_CONNECTED (the remote pipe's "pad"
 * lines stand in for one). */
#include <stdint.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167

uint32_t XInputGetState(uint32_t user_index, void *state)
{
    (void)user_index; (void)state;
    return ERROR_DEVICE_NOT_CONNECTED;
}
