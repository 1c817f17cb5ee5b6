/*
 * Lists path shapes: Random is zero, followed by seventeen named shapes.
 */
using System;
using UnityEngine;

namespace VRShooter.Paths
{
    public enum PathShape
    {
        Random,
        LoopIn, DoubleLoop, FigureEight, SweepArc,
        SpiralIn, Corkscrew,
        ZigZag, DiveBomb, SideSweep, CrossOver, Cascade,
        HeartLoop, Horseshoe, Helix, Bounce,
        StraightRush, SplitV
    }
}
