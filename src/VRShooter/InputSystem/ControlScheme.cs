using UnityEngine;

namespace VRShooter.InputSystem
{
    /// <summary>
    /// Auto is 0, so an unset field defaults to automatic switching.
    /// </summary>
    public enum ControlScheme
    {
        Auto,           // follow what the player is using, and switch when they switch
        KeyboardMouse,
        Gamepad,
        TouchVirtual,   // on-screen stick and buttons
        TouchGyro       // gyroscope aim
    }
}
