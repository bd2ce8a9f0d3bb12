/*
 * Static density factor that scales the long-press pixel threshold.
 */
using UnityEngine;

public class GlobalSettings
{
    public static float density = 1.0f;
}
