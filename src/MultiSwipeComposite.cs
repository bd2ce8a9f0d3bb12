using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using System.ComponentModel;

/// <summary>
/// Combines the delta of two touch inputs.
/// Allows easy reacting to swipe gestures involving more than one finger.
/// </summary>
[DisplayName("Multi Swipe Composite")]
public class MultiSwipeComposite : InputBindingComposite<Vector2>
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
        // Registering at subsystem registration makes the name usable in bindings before any
        // action asset is loaded; the string must match the composite name used in those bindings.
        InputSystem.RegisterBindingComposite(typeof(MultiSwipeComposite), "MultiSwipeComposite");
    }

    public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
    {
        Vector2 delta = ReadValue(ref context);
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

        // only evaluate both fingers, or one of them both swipes are in progress
        if (!first.isInProgress || !second.isInProgress)
        {
            // A single finger yields zero here, so this composite never reports movement that the
            // single swipe composite also reports.
            return Vector2.zero;
        }

        Vector2 one = first.delta;
        Vector2 two = second.delta;

        // Averaging rather than summing keeps a two-finger swipe at the same speed as a one-finger
        // swipe: deltas (4,0) and (6,2) give (5,1).
        return (one + two) / 2;
    }
}
