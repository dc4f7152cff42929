/*
 * The one place that checks the engineer's raw input. A message is a JSON object with a type:
 * move, down, up and wheel carry x and y as fractions of the shown display, down and up a button
 * (left, right or middle), wheel dx and dy in wheel units, keydown and keyup a virtual-key code
 * as key. Anything else, a missing or mistyped field, or a value out of range is refused.
 */
using System.Text.Json;

namespace CalsaZa.Remote.Input;

/// <summary>Проверяет сырое сообщение ввода инженера.</summary>
public static class InputEventParser
{
    /// <summary>Largest wheel turn in one message: ten notches.</summary>
    private const int MaxWheel = 1200;

    /// <summary>Reads one input message; <c>false</c> for anything malformed or out of range.</summary>
    public static bool TryParse(JsonElement raw, out InputEvent input)
    {
        input = null!;
        if (raw.ValueKind != JsonValueKind.Object
            || !raw.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        switch (type.GetString())
        {
            case "keydown" or "keyup":
                if (!TryInt(raw, "key", 1, 254, out var key)) return false;
                input = new(type.GetString() == "keydown" ? InputKind.KeyDown : InputKind.KeyUp, Key: key);
                return true;
            case "move" or "down" or "up" or "wheel":
                break;
            default:
                return false;
        }

        if (!TryFraction(raw, "x", out var x) || !TryFraction(raw, "y", out var y)) return false;

        switch (type.GetString())
        {
            case "move":
                input = new(InputKind.Move, x, y);
                return true;
            case "wheel":
                if (!TryInt(raw, "dx", -MaxWheel, MaxWheel, out var dx)
                    || !TryInt(raw, "dy", -MaxWheel, MaxWheel, out var dy)) return false;
                input = new(InputKind.Wheel, x, y, DeltaX: dx, DeltaY: dy);
                return true;
            default:
                if (!raw.TryGetProperty("button", out var name) || name.ValueKind != JsonValueKind.String) return false;
                PointerButton? button = name.GetString() switch
                {
                    "left" => PointerButton.Left,
                    "right" => PointerButton.Right,
                    "middle" => PointerButton.Middle,
                    _ => null,
                };
                if (button is null) return false;
                input = new(type.GetString() == "down" ? InputKind.ButtonDown : InputKind.ButtonUp, x, y, button.Value);
                return true;
        }
    }

    private static bool TryFraction(JsonElement raw, string name, out double value)
    {
        value = 0;
        return raw.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.Number
            && field.TryGetDouble(out value) && double.IsFinite(value) && value is >= 0 and <= 1;
    }

    private static bool TryInt(JsonElement raw, string name, int min, int max, out int value)
    {
        value = 0;
        return raw.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.Number
            && field.TryGetInt32(out value) && value >= min && value <= max;
    }
}
