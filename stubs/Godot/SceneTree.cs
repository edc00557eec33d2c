/// <summary>Stand-in of the engine's C# API: the scene tree and its root viewport, plus the stand-in-only frame loop a host or a test drives.</summary>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public class Viewport : Node
{
    private Control _focusOwner;
    private BaseButton _pressingButton;
    private bool _inputHandled;

    internal Viewport(Vector2 size)
    {
        VisibleRect = new Rect2(Vector2.Zero, size);
    }

    internal Rect2 VisibleRect { get; }

    internal bool IsInputHandled => _inputHandled;

    public Control GuiGetFocusOwner() => _focusOwner;

    public void SetInputAsHandled()
    {
        _inputHandled = true;
    }

    internal void BeginInput()
    {
        _inputHandled = false;
    }

    /// <summary>
    /// The engine's GUI navigation for an event no _UnhandledInput marked handled, with the focus owner: a pressed
    /// ui_accept notes the focused, visible, enabled button and letting ui_accept go presses it, if it still is the
    /// focus owner, visible and enabled; a pressed ui_down or ui_right moves the focus to the
    /// next control in tree order that can take focus, ui_up or ui_left to the previous one, wrapping at the ends.
    /// </summary>
    internal void NavigateFocus(InputEvent @event)
    {
        if (_focusOwner == null)
        {
            return;
        }
        if (ActionPressed(@event, "ui_accept") is bool acceptPressed)
        {
            BaseButton pressing = _pressingButton;
            _pressingButton = null;
            if (_focusOwner is BaseButton { Disabled: false } button && button.IsVisibleInTree() && (acceptPressed || button == pressing))
            {
                if (acceptPressed)
                {
                    _pressingButton = button;
                }
                else
                {
                    button.EmitSignal(BaseButton.SignalName.Pressed);
                }
            }
            return;
        }
        int step = IsActionPress(@event, "ui_down") || IsActionPress(@event, "ui_right") ? 1
            : IsActionPress(@event, "ui_up") || IsActionPress(@event, "ui_left") ? -1 : 0;
        if (step == 0)
        {
            return;
        }
        List<Control> focusable = SelfAndDescendants().OfType<Control>()
            .Where(control => control == _focusOwner || (control.FocusMode == Control.FocusModeEnum.All && control.IsVisibleInTree() && control is not BaseButton { Disabled: true }))
            .ToList();
        int index = focusable.IndexOf(_focusOwner);
        if (index >= 0 && focusable.Count > 1)
        {
            SetFocusOwner(focusable[(index + step + focusable.Count) % focusable.Count]);
        }
    }

    /// <summary>Whether the event presses the action: a pressed key or button bound to it, or a bound axis pushed at least to the action's deadzone.</summary>
    private static bool IsActionPress(InputEvent @event, string action) => ActionPressed(@event, action) == true;

    /// <summary>Null when the event is not bound to the action; else whether it presses it (a bound axis counts from the action's deadzone) or lets it go.</summary>
    private static bool? ActionPressed(InputEvent @event, string action) =>
        !InputMap.HasAction(action) || !InputMap.EventIsAction(@event, action) ? null : @event switch
        {
            InputEventKey key => key.Pressed,
            InputEventJoypadButton button => button.Pressed,
            InputEventMouseButton mouse => mouse.Pressed,
            InputEventJoypadMotion motion => motion.AxisValue != 0f && Math.Abs(motion.AxisValue) >= InputMap.ActionDeadzone(action),
            _ => null,
        };

    internal void SetFocusOwner(Control control)
    {
        if (_focusOwner == control)
        {
            return;
        }
        Control previous = _focusOwner;
        _focusOwner = control;
        _pressingButton = null;
        previous?.EmitSignal("focus_exited");
        control?.EmitSignal("focus_entered");
    }
}

/// <summary>
/// The scene tree. Stand-in only: a host or test creates it with the size of its root viewport (which also
/// installs a SynchronizationContext on the calling thread and lets go of all input) and drives frames with
/// <see cref="Step"/> or <see cref="RunFor"/>; <see cref="QuitRequested"/> and <see cref="ExitCode"/> tell that the game called Quit.
/// </summary>
public class SceneTree : GodotObject
{
    /// <summary>Stand-in only: the fixed frame time RunFor uses, 60 frames a second.</summary>
    public const double FrameDelta = 1.0 / 60.0;

    private readonly FrameSynchronizationContext _synchronizationContext = new();
    private readonly List<DrawCommand> _lastFrameDrawCommands = new();

    public SceneTree(Vector2 viewportSize)
    {
        Time.ElapsedSeconds = 0;
        Input.Reset();
        Root = new Viewport(viewportSize) { Name = "root" };
        Root.EnterTree(this);
        Root.PropagateReady();
        SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
    }

    /// <summary>The root viewport; the game's main node is added under it.</summary>
    public Viewport Root { get; }

    /// <summary>Stand-in only: the Draw* calls of the _Draw calls of the last frame.</summary>
    public IReadOnlyList<DrawCommand> LastFrameDrawCommands => _lastFrameDrawCommands;

    internal List<DrawCommand> FrameDrawCommands => _lastFrameDrawCommands;

    /// <summary>Stand-in only: true once the game called Quit.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>Stand-in only: the exit code the game passed to Quit.</summary>
    public int ExitCode { get; private set; }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>
    /// Stand-in only: one frame. Runs the continuations posted to the SynchronizationContext, delivers the
    /// input events fed through Input.ParseInputEvent to _UnhandledInput (last node in tree order first, until
    /// one calls SetInputAsHandled) and an event left unhandled to the root viewport's focus navigation, calls _Process(delta) on every node, advances tweens, calls _Draw on the
    /// items whose redraw was queued (recording their calls in LastFrameDrawCommands), and frees the nodes queued with QueueFree.
    /// </summary>
    public void Step(double delta)
    {
        Time.ElapsedSeconds += delta;
        _synchronizationContext.RunPending();
        while (Input.TakeQueuedEvent() is { } inputEvent)
        {
            Root.BeginInput();
            foreach (Node node in Root.SelfAndDescendants().Reverse().ToList())
            {
                if (Root.IsInputHandled)
                {
                    break;
                }
                if (node.IsInsideTree() && !node.IsQueuedForDeletion)
                {
                    node._UnhandledInput(inputEvent);
                }
            }
            if (!Root.IsInputHandled)
            {
                Root.NavigateFocus(inputEvent);
            }
        }
        foreach (Node node in Root.SelfAndDescendants().ToList())
        {
            if (node.IsInsideTree() && !node.IsQueuedForDeletion)
            {
                node.ProcessInternal(delta);
                node._Process(delta);
            }
        }
        Tween.ProcessAll(delta);
        _lastFrameDrawCommands.Clear();
        foreach (Node node in Root.SelfAndDescendants().ToList())
        {
            if (node is CanvasItem { RedrawQueued: true } item && item.IsInsideTree())
            {
                item.Redraw();
            }
        }
        Node.FlushDeleteQueue();
    }

    /// <summary>Stand-in only: runs frames of <see cref="FrameDelta"/> for that much game time, stopping early once Quit was called.</summary>
    public void RunFor(double seconds)
    {
        int frames = (int)Math.Round(seconds / FrameDelta);
        for (int frame = 0; frame < frames && !QuitRequested; frame++)
        {
            Step(FrameDelta);
        }
    }

    /// <summary>Queues posted continuations (from any thread) to run on the frame thread at the start of the next frame.</summary>
    private sealed class FrameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _pending = new();

        public override void Post(SendOrPostCallback d, object state) => _pending.Enqueue((d, state));

        public override SynchronizationContext CreateCopy() => this;

        public void RunPending()
        {
            int count = _pending.Count;
            for (int i = 0; i < count && _pending.TryDequeue(out var work); i++)
            {
                work.Callback(work.State);
            }
        }
    }
}
