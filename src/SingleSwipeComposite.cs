using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using System.ComponentModel;

/// <summary>
/// Grabs the delta of a single touch input and returns it.
/// Allows easy reacting to swipe gestures involving one finger.
/// </summary>
[DisplayName("Single Swipe Composite")]
public class SingleSwipeComposite : InputBindingComposite<Vector2>
{
    // Determines what type of input is going to be "plugged in" to the
    // two fingers.
    [InputControl(layout = "Touch")]
    public int touch0;
    [InputControl(layout = "Touch")]
    public int touch1;

    // register the composite class
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialize()
    {
        InputSystem.RegisterBindingComposite(typeof(SingleSwipeComposite), "SingleSwipeComposite");
    }

    public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
    {
        Vector2 delta = ReadValue(ref context);
        // Magnitude is the per-update movement length, so a finger held still reports zero even
        // while touching.
        return delta.magnitude;
    }

    public override Vector2 ReadValue(ref InputBindingCompositeContext context)
    {
        // Read values from both touch inputs. "comparer" returns
        // the one with the longer distance
        TouchState first = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch0);
        TouchState second = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch1);

        // if both touches are in progress, then don't evaluate as swipe
        if (first.isInProgress && second.isInProgress)
        {
            // Two active fingers belong to the two-finger composites, so the single swipe stays
            // silent to avoid moving twice.
            return Vector2.zero;
        }

        // check for the primary touch
        if (first.isPrimaryTouch && first.isInProgress)
        {
            // Only the primary touch counts, so a second finger left down after the first lifts
            // does not drive the swipe.
            return first.delta;
        }

        if (second.isPrimaryTouch && second.isInProgress)
        {
            return second.delta;
        }

        // Reached when no finger is active, or the only active finger is not the primary touch.
        return Vector2.zero;
    }
}
