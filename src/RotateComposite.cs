using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;

using System.ComponentModel;


/// <summary>
/// Combines the delta of two touch inputs to calculate rotation of the two fingers.
/// </summary>
[DisplayName("Rotate Composite")]
public class RotateComposite : InputBindingComposite<float>
{
    // Determines what type of input is going to be "plugged in" to the
    // two fingers.
    [InputControl(layout = "Touch")]
    public int touch0;
    [InputControl(layout = "Touch")]
    public int touch1;

    // keep track of the initial rotation between the two fingers
    // set to -100 to signify that it has not been set yet 
    private float initialRotation = -100;

    // register the composite class
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialize()
    {
        InputSystem.RegisterBindingComposite(typeof(RotateComposite), "RotateComposite");
    }


    public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
    {
        return ReadValue(ref context);
    }

    /// <summary>
    /// Returns radians turned since the gesture began, e.g. start 0.5, now 1.2 gives 0.7. The
    /// result is not wrapped, so crossing the ±π boundary jumps by about 2π.
    /// </summary>
    public override float ReadValue(ref InputBindingCompositeContext context)
    {
        // Read values from both touch inputs. "comparer" returns
        // the one with the longer distance
        TouchState first = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch0);
        TouchState second = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch1);

        // only evaluate both fingers, or one of them both swipes are in progress
        if (!first.isInProgress || !second.isInProgress)
        {
            // -100 lies outside the range Atan2 can return (about -3.14 to 3.14), so it marks the
            // start angle as unset.
            initialRotation = -100f;
            return 0f;
        }

        // get position in screen space
        Vector2 posOne = first.position;
        Vector2 posTwo = second.position;

        // calculate the rotation of both fingers relative to each other
        Vector2 diff = posTwo - posOne;
        // Angle in radians of the line from the first finger to the second, measured
        // counterclockwise from the screen x axis.
        float rot = Mathf.Atan2(diff.y, diff.x);

        // store the initial rotation value
        if (initialRotation < -10f)
        {
            // Any value below -10 means unset; every real angle is above it, so the first read of
            // a gesture always stores the angle.
            initialRotation = rot;
        }

        // return the difference between initial rotation and the current rotation
        return rot - initialRotation;
    }
}
