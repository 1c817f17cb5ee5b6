/*
 * Enumerates binding choices: automatic, two keyboard sides, and four numbered joysticks.
 */
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.InputSystem
{
    public enum InputBinding
    {
        Auto,
        KeyboardLeft,
        KeyboardRight,
        Joystick1,  // Gamepad number N is "JoystickN"
        Joystick2,
        Joystick3,
        Joystick4
    }

}
