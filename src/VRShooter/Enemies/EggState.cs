/*
 * Enumerates four egg states; Hidden is zero and so the default.
 */
using UnityEngine;

namespace VRShooter.Enemies
{
    public enum EggState
    {
        Hidden,
        Loose,
        Carried,
        Hatching
    }
}
