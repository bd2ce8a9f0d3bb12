/*
 * Orders touch states by how far each moved, a larger delta ranking higher; the composites pass it
 * when reading each touch binding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;

public class TouchDeltaMagnitudeComparer : IComparer<TouchState> {
    public int Compare(TouchState x, TouchState y) {
        // compare which finger has a larger delta
        float deltaX = x.delta.sqrMagnitude;
        // Squared lengths keep the same order as true lengths without taking a square root.
        float deltaY = y.delta.sqrMagnitude;

        if (deltaX < deltaY)
            return -1;
        if (deltaX > deltaY)
            return 1;
        return 0;
    }
}
