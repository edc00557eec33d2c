/// <summary>Stand-in of the engine's C# API: input events, the input map and the input state, fed by a host instead of devices.</summary>
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public class InputEvent : Resource
{
    /// <summary>The device id; -1 in an input map event matches every device.</summary>
    public int Device { get; set; }
}

public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
}

public class InputEventMouseButton : InputEvent
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
}

public class InputEventJoypadButton : InputEvent
{
    public bool Pressed { get; set; }
    public JoyButton ButtonIndex { get; set; }
}

public class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
}

public static class InputMap
{
    private sealed class Action
    {
        public float Deadzone;
        public readonly Array<InputEvent> Events = new();
    }

    private static readonly Dictionary<string, Action> Actions = new();

    public static bool HasAction(StringName action) => Actions.ContainsKey(action);

    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        if (HasAction(action))
        {
            GD.PushError($"InputMap already has action \"{action}\".");
            return;
        }
        Actions[action] = new Action { Deadzone = deadzone };
    }

    public static void ActionSetDeadzone(StringName action, float deadzone)
    {
        if (Find(action) is { } found)
        {
            found.Deadzone = deadzone;
        }
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (Find(action) is { } found && !found.Events.Contains(@event))
        {
            found.Events.Add(@event);
        }
    }

    public static Array<InputEvent> ActionGetEvents(StringName action) => new(Find(action)?.Events ?? new Array<InputEvent>());

    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false) =>
        Find(action)?.Events.Any(bound => Matches(bound, @event)) ?? false;

    internal static float ActionDeadzone(string action) => Find(action)?.Deadzone ?? 0f;

    internal static IEnumerable<InputEvent> ActionEvents(string action) => Find(action)?.Events ?? Enumerable.Empty<InputEvent>();

    private static Action Find(string action)
    {
        if (Actions.TryGetValue(action, out Action found))
        {
            return found;
        }
        GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
        return null;
    }

    /// <summary>Whether an event is the one bound in the map: same device (or the bound one is -1), key, button, or axis in the same direction.</summary>
    internal static bool Matches(InputEvent bound, InputEvent @event)
    {
        if (bound.Device != -1 && bound.Device != @event.Device)
        {
            return false;
        }
        return (bound, @event) switch
        {
            (InputEventKey b, InputEventKey e) => b.Keycode != Key.None ? b.Keycode == e.Keycode : b.PhysicalKeycode == e.PhysicalKeycode,
            (InputEventJoypadButton b, InputEventJoypadButton e) => b.ButtonIndex == e.ButtonIndex,
            (InputEventJoypadMotion b, InputEventJoypadMotion e) => b.Axis == e.Axis && (e.AxisValue == 0f || Math.Sign(b.AxisValue) == Math.Sign(e.AxisValue)),
            (InputEventMouseButton b, InputEventMouseButton e) => b.ButtonIndex == e.ButtonIndex,
            _ => false,
        };
    }
}

public static class Input
{
    private static readonly HashSet<Key> HeldKeys = new();
    private static readonly HashSet<(int Device, JoyButton Button)> HeldJoyButtons = new();
    private static readonly Dictionary<(int Device, JoyAxis Axis), float> JoyAxes = new();
    private static readonly SortedSet<int> Joypads = new();
    private static readonly Queue<InputEvent> QueuedEvents = new();

    /// <summary>
    /// Feeds an event as a device would: a key, joypad button or axis event updates the held state at once
    /// (a joypad event also marks its device connected), and the event goes to _UnhandledInput on the next frame.
    /// </summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey key when key.Pressed:
                HeldKeys.Add(key.Keycode);
                break;
            case InputEventKey key:
                HeldKeys.Remove(key.Keycode);
                break;
            case InputEventJoypadButton button:
                Joypads.Add(button.Device);
                if (button.Pressed)
                {
                    HeldJoyButtons.Add((button.Device, button.ButtonIndex));
                }
                else
                {
                    HeldJoyButtons.Remove((button.Device, button.ButtonIndex));
                }
                break;
            case InputEventJoypadMotion motion:
                Joypads.Add(motion.Device);
                JoyAxes[(motion.Device, motion.Axis)] = motion.AxisValue;
                break;
        }
        QueuedEvents.Enqueue(@event);
    }

    /// <summary>Forgets every held key, button and axis, every connected joypad and every queued event, as a new run of the engine starts.</summary>
    internal static void Reset()
    {
        HeldKeys.Clear();
        HeldJoyButtons.Clear();
        JoyAxes.Clear();
        Joypads.Clear();
        QueuedEvents.Clear();
    }

    internal static InputEvent TakeQueuedEvent() => QueuedEvents.TryDequeue(out InputEvent @event) ? @event : null;

    public static bool IsKeyPressed(Key keycode) => HeldKeys.Contains(keycode);

    public static Array<int> GetConnectedJoypads() => new(Joypads);

    public static bool IsActionPressed(StringName action, bool exactMatch = false)
    {
        float strength = RawStrength(action);
        return strength > 0f && strength >= InputMap.ActionDeadzone(action);
    }

    /// <summary>The input vector of four actions; below the deadzone (by default the actions' mean deadzone) it is zero, and it is rescaled from there up to length 1.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var vector = new Vector2(RawStrength(positiveX) - RawStrength(negativeX), RawStrength(positiveY) - RawStrength(negativeY));
        if (deadzone < 0f)
        {
            deadzone = 0.25f * (InputMap.ActionDeadzone(negativeX) + InputMap.ActionDeadzone(positiveX)
                + InputMap.ActionDeadzone(negativeY) + InputMap.ActionDeadzone(positiveY));
        }
        float length = vector.Length();
        if (length <= deadzone)
        {
            return Vector2.Zero;
        }
        if (length > 1f)
        {
            return vector / length;
        }
        return vector * ((length - deadzone) / (1f - deadzone) / length);
    }

    /// <summary>The strongest held input bound to the action: 1 for a held key or button, the axis value for a pushed axis.</summary>
    private static float RawStrength(string action)
    {
        float strength = 0f;
        foreach (InputEvent bound in InputMap.ActionEvents(action))
        {
            float value = bound switch
            {
                InputEventKey key => HeldKeys.Contains(key.Keycode) ? 1f : 0f,
                InputEventJoypadButton button => HeldJoyButtons.Any(held => held.Button == button.ButtonIndex && (button.Device == -1 || held.Device == button.Device)) ? 1f : 0f,
                InputEventJoypadMotion motion => JoyAxes
                    .Where(axis => axis.Key.Axis == motion.Axis && (motion.Device == -1 || axis.Key.Device == motion.Device) && Math.Sign(axis.Value) == Math.Sign(motion.AxisValue))
                    .Select(axis => Math.Abs(axis.Value))
                    .DefaultIfEmpty(0f)
                    .Max(),
                _ => 0f,
            };
            strength = Math.Max(strength, value);
        }
        return strength;
    }
}
