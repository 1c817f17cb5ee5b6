/*
 * Names the layouts for a mushroom field. Random is zero, so it is the default.
 */
using System;
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Mushrooms
{
    public enum MushroomPatternType
    {
        Random,
        Grid,
        Diamond,
        Spiral,
        Rings,
        Checkerboard,
        Cross,
        Clusters,
        Arrow,
        SineWave,
        Fortress,
        Corridors,
        Honeycomb,
        Scatter
    }
}
