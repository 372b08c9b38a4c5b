/*
 * Sixteen buttons; A is zero, and the four directions come last.
 */
namespace FE3HAccess.Eden;

internal enum SwitchButton
{
    A, B, X, Y, L, R, ZL, ZR, Plus, Minus, LStick, RStick,
    Up, Down, Left, Right,
}
