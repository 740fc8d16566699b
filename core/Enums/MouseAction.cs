/*
 * The mouse event a MouseInputPayload carries: a move, a button press or release, or a wheel turn.
 */
namespace FenraRio.Core.Enums;

public enum MouseAction
{
    Move,
    LeftDown,
    LeftUp,
    RightDown,
    RightUp,
    MiddleDown,
    MiddleUp,
    Wheel
}
