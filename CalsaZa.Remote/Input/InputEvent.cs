/*
 * One checked input message of the engineer: a pointer move, a button press or release, a wheel
 * turn, or a key press or release. Pointer coordinates are fractions of the shown display, from
 * its top-left corner (0, 0) to its bottom-right corner (1, 1).
 */
namespace CalsaZa.Remote.Input;

/// <summary>What the engineer did.</summary>
public enum InputKind
{
    /// <summary><c>move</c>: the pointer moved to X, Y.</summary>
    Move,
    /// <summary><c>down</c>: Button pressed at X, Y.</summary>
    ButtonDown,
    /// <summary><c>up</c>: Button released at X, Y.</summary>
    ButtonUp,
    /// <summary><c>wheel</c>: the wheel turned by DeltaX, DeltaY at X, Y.</summary>
    Wheel,
    /// <summary><c>keydown</c>: the virtual key Key pressed.</summary>
    KeyDown,
    /// <summary><c>keyup</c>: the virtual key Key released.</summary>
    KeyUp,
}

/// <summary>The pointer buttons the engineer may press.</summary>
public enum PointerButton { Left, Right, Middle }

/// <summary>
/// One input message, made only by <see cref="InputEventParser.TryParse"/>. X and Y lie in
/// [0, 1]; DeltaX and DeltaY are wheel units (120 a notch); Key is a Windows virtual-key code.
/// </summary>
public sealed record InputEvent(
    InputKind Kind,
    double X = 0,
    double Y = 0,
    PointerButton Button = PointerButton.Left,
    int DeltaX = 0,
    int DeltaY = 0,
    int Key = 0);
