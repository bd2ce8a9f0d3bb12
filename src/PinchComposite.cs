using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;

using System.ComponentModel;

/// <summary>
/// Combines the delta of two touch inputs to calculate pinch in two directions.
/// Allows easy reacting to pinch gestures, either just one of them or both.
/// </summary>
[DisplayName("Pinch Composite")]
public class PinchComposite : InputBindingComposite<float>
{
    // Determines what type of input is going to be "plugged in" to the
    // two fingers.
    [InputControl(layout = "Touch")]
    public int touch0;
    [InputControl(layout = "Touch")]
    public int touch1;

    // keep track of what the original distance between the two input is
    private float initialDistance = 0f;

    // register the composite class
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialize()
    {
        InputSystem.RegisterBindingComposite(typeof(PinchComposite), "PinchComposite");
    }

    public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
    {
        // The ratio itself serves as magnitude, so an unchanged pinch reports 1 and counts as
        // actuated rather than 0.
        return ReadValue(ref context);
    }

    /// <summary>
    /// Returns current finger distance over the distance when both fingers first touched: 100 px
    /// growing to 150 px gives 1.5, shrinking to 50 px gives 0.5.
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
            // Resetting on release means the next two-finger touch captures a fresh starting
            // distance instead of reusing the old one.
            initialDistance = 0f;
            return 0f;
        }

        // get position in screen space
        Vector2 posOne = first.position;
        Vector2 posTwo = second.position;

        // store the initial value. Both fingers begin to touch at the same
        // time, so all values between them do not change
        if (initialDistance <= 0f)
        {
            // If both fingers start on the same point this distance is zero, and because the check
            // uses <= 0 it is captured again on the next read until the fingers separate.
            initialDistance = Vector2.Distance(posOne, posTwo);
        }

        // divide the current finger distance by the initial value
        // to create a relative value.
        return (Vector2.Distance(posOne, posTwo)) / initialDistance;
    }
}
