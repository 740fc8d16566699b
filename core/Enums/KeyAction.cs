/*
 * Says whether a KeyboardInputPayload presses or releases the key in VirtualKey.
 */
namespace FenraRio.Core.Enums;

public enum KeyAction
{
    KeyDown,
    KeyUp
}
