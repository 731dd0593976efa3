using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reads the driving controls from the keyboard and the gamepad, and blocks them
/// while a text field (chat, map search) has the focus.
/// </summary>
public static class GameplayInput
{
    private const float StickDeadZone = 0.15f;

    /// <summary>True while the player types into a text field.</summary>
    public static bool TextInputActive { get; set; }

    /// <summary>Throttle (-1 brake/reverse .. 1) and steer (-1 left .. 1 right); (0,0) while typing.</summary>
    public static (float throttle, float steer) ReadDriveInput()
    {
        if (TextInputActive)
            return (0f, 0f);

        float throttle = 0f;
        float steer = 0f;

        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.wKey.isPressed || kb.upArrowKey.isPressed) throttle += 1f;
            if (kb.sKey.isPressed || kb.downArrowKey.isPressed) throttle -= 1f;
            if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) steer += 1f;
            if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) steer -= 1f;
        }

        var gp = Gamepad.current;
        if (gp != null)
        {
            Vector2 stick = gp.leftStick.ReadValue();
            if (Mathf.Abs(stick.x) > StickDeadZone) steer += stick.x;
            if (Mathf.Abs(stick.y) > StickDeadZone) throttle += stick.y;
            throttle += gp.rightTrigger.ReadValue() - gp.leftTrigger.ReadValue();
            if (gp.dpad.up.isPressed) throttle += 1f;
            if (gp.dpad.down.isPressed) throttle -= 1f;
            if (gp.dpad.right.isPressed) steer += 1f;
            if (gp.dpad.left.isPressed) steer -= 1f;
        }

        return (Mathf.Clamp(throttle, -1f, 1f), Mathf.Clamp(steer, -1f, 1f));
    }
}
