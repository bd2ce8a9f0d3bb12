using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using System.ComponentModel;

/// <summary>
/// Grabs the position of the touch input in progress and returns it.
/// Allows easy reacting to swipe gestures involving one finger.
/// </summary>
[DisplayName("Single Swipe Point Composite")]
public class SingleSwipePointComposite : InputBindingComposite<Vector2>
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
        InputSystem.RegisterBindingComposite(typeof(SingleSwipePointComposite), "SingleSwipePointComposite");
    }

    public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
    {
        Vector2 pos = ReadValue(ref context);
        // Magnitude is distance from the screen origin, so a touch at the bottom-left corner looks
        // unactuated.
        return pos.magnitude;
    }

    public override Vector2 ReadValue(ref InputBindingCompositeContext context)
    {
        // Read values from both touch inputs. "comparer" returns
        // the one with the longer distance
        TouchState first = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch0);
        TouchState second = context.ReadValue<TouchState, TouchDeltaMagnitudeComparer>(
            touch1);

        // if both touches are in progress, then just return the middle of both fingers
        if (first.isInProgress && second.isInProgress)
        {
            // With two fingers the midpoint is reported, so the point stays steady between them
            // instead of jumping to either finger.
            return (first.position + second.position) / 2f;
        }

        // otherwise just return the position of the finger in progress
        if (first.isInProgress)
        {
            // Unlike the single swipe, any active finger counts here, primary or not.
            return first.position;
        }

        if (second.isInProgress)
        {
            return second.position;
        }

        // Zero also equals the bottom-left screen corner, so callers cannot tell "no touch" from a
        // touch there by value alone.
        return Vector2.zero;
    }
}
