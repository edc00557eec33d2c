/// <summary>Stand-in of the engine's C# API: Control and the GUI controls the game builds; they keep their properties and raise their signals as C# events, without container layout or rendering.</summary>
using System;
using System.Collections.Generic;

namespace Godot;

public class Control : CanvasItem
{
    public enum FocusModeEnum : long
    {
        None = 0,
        All = 2,
    }

    public enum MouseFilterEnum : long
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    [Flags]
    public enum SizeFlags : long
    {
        Fill = 1,
        ExpandFill = 3,
        ShrinkCenter = 4,
    }

    public enum LayoutPreset : long
    {
        TopLeft = 0,
        TopRight = 1,
        CenterRight = 6,
        Center = 8,
        TopWide = 10,
        BottomWide = 12,
        FullRect = 15,
    }

    public class PropertyName
    {
    }

    private static readonly Font DefaultFont = new();

    private readonly Dictionary<string, object> _themeOverrides = new();
    private readonly float[] _anchors = new float[4];
    private readonly float[] _offsets = new float[4];

    public event Action FocusEntered;
    public event Action FocusExited;
    public event Action MouseEntered;
    public event Action MouseExited;

    /// <summary>The top-left corner in the parent: the anchors' point in the parent's rectangle plus the left and top offsets.</summary>
    public Vector2 Position
    {
        get => LocalRect().Position;
        set
        {
            Vector2 area = ParentArea();
            Vector2 size = LocalRect().Size;
            _offsets[0] = value.X - _anchors[0] * area.X;
            _offsets[1] = value.Y - _anchors[1] * area.Y;
            _offsets[2] = value.X + size.X - _anchors[2] * area.X;
            _offsets[3] = value.Y + size.Y - _anchors[3] * area.Y;
        }
    }

    /// <summary>From the anchors and offsets (there is no container layout), at least CustomMinimumSize.</summary>
    public Vector2 Size
    {
        get => LocalRect().Size;
        set
        {
            Vector2 area = ParentArea();
            Vector2 position = LocalRect().Position;
            _offsets[2] = position.X + value.X - _anchors[2] * area.X;
            _offsets[3] = position.Y + value.Y - _anchors[3] * area.Y;
        }
    }

    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public float OffsetLeft { get => _offsets[0]; set => _offsets[0] = value; }
    public float OffsetTop { get => _offsets[1]; set => _offsets[1] = value; }
    public float OffsetRight { get => _offsets[2]; set => _offsets[2] = value; }
    public float OffsetBottom { get => _offsets[3]; set => _offsets[3] = value; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public bool ClipContents { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public string TooltipText { get; set; } = string.Empty;

    /// <summary>
    /// Overrides are only stored here and no getter in this stub returns them, while Godot's theme
    /// lookups and drawing use them.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;

    /// <summary>The theme's font: the game overrides no fonts, so every control shares the default one.</summary>
    public Font GetThemeFont(StringName name, StringName themeType = null) => DefaultFont;

    /// <summary>
    /// Adds up the positions of Control ancestors only, so Scale, PivotOffset and any non-Control
    /// ancestor are ignored, while Godot takes this rectangle from the full global transform.
    /// </summary>
    public Rect2 GetGlobalRect()
    {
        Vector2 position = Position;
        for (Node node = GetParent(); node is Control parent; node = parent.GetParent())
        {
            position += parent.Position;
        }
        return new Rect2(position, Size);
    }

    public void GrabFocus()
    {
        Viewport viewport = IsInsideTree() ? GetViewport() : null;
        if (viewport == null || FocusMode == FocusModeEnum.None)
        {
            GD.PushWarning($"Control '{Name}' can't grab focus: it is outside the tree or its focus mode is None.");
            return;
        }
        viewport.SetFocusOwner(this);
    }

    public void ReleaseFocus()
    {
        Viewport viewport = GetViewport();
        if (viewport?.GuiGetFocusOwner() == this)
        {
            viewport.SetFocusOwner(null);
        }
    }

    /// <summary>Sets the anchors of the preset; unless keepOffsets, the offsets change so the control keeps its rectangle.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        float[] anchors = preset switch
        {
            LayoutPreset.TopLeft => [0f, 0f, 0f, 0f],
            LayoutPreset.TopRight => [1f, 0f, 1f, 0f],
            LayoutPreset.CenterRight => [1f, 0.5f, 1f, 0.5f],
            LayoutPreset.Center => [0.5f, 0.5f, 0.5f, 0.5f],
            LayoutPreset.TopWide => [0f, 0f, 1f, 0f],
            LayoutPreset.BottomWide => [0f, 1f, 1f, 1f],
            _ => [0f, 0f, 1f, 1f],
        };
        Vector2 area = ParentArea();
        for (int side = 0; side < 4; side++)
        {
            float range = side % 2 == 0 ? area.X : area.Y;
            float previous = _offsets[side] + _anchors[side] * range;
            _anchors[side] = anchors[side];
            if (!keepOffsets)
            {
                _offsets[side] = previous - _anchors[side] * range;
            }
        }
    }

    private protected override void OnExitTree()
    {
        ReleaseFocus();
    }

    private Rect2 LocalRect()
    {
        Vector2 area = ParentArea();
        var position = new Vector2(_anchors[0] * area.X + _offsets[0], _anchors[1] * area.Y + _offsets[1]);
        var end = new Vector2(_anchors[2] * area.X + _offsets[2], _anchors[3] * area.Y + _offsets[3]);
        // The clamp counts only CustomMinimumSize; Godot also counts the minimum size the
        // control's own content needs, such as a label's text.
        return new Rect2(position, new Vector2(Math.Max(end.X - position.X, CustomMinimumSize.X), Math.Max(end.Y - position.Y, CustomMinimumSize.Y)));
    }

    private Vector2 ParentArea() => GetParent() switch
    {
        Control parent => parent.LocalRect().Size,
        Viewport viewport => viewport.VisibleRect.Size,
        _ => Vector2.Zero,
    };

    private protected override bool RaiseSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "focus_entered": FocusEntered?.Invoke(); return true;
            case "focus_exited": FocusExited?.Invoke(); return true;
            case "mouse_entered": MouseEntered?.Invoke(); return true;
            case "mouse_exited": MouseExited?.Invoke(); return true;
            default: return false;
        }
    }
}

public class Container : Control
{
    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }
}

public class BoxContainer : Container
{
    public enum AlignmentMode : long
    {
        Center = 1,
        End = 2,
    }

    public AlignmentMode Alignment { get; set; }
}

public class HBoxContainer : BoxContainer
{
}

public class VBoxContainer : BoxContainer
{
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public class CenterContainer : Container
{
}

public class PanelContainer : Container
{
}

public class ScrollContainer : Container
{
    public enum ScrollMode : long
    {
        Disabled = 0,
        Auto = 1,
    }

    public bool FollowFocus { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public class Panel : Control
{
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        IgnoreSize = 1,
        FitWidthProportional = 3,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0,
        KeepAspectCentered = 5,
        KeepAspectCovered = 6,
    }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public class Label : Control
{
    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public string Text { get; set; } = string.Empty;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

public class RichTextLabel : Control
{
    private readonly VScrollBar _vScrollBar = new();

    public string Text { get; set; } = string.Empty;
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;

    public VScrollBar GetVScrollBar() => _vScrollBar;
}

public class BaseButton : Control
{
    public class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public event Action Pressed;

    public bool ButtonPressed { get; set; }
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    private protected override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != SignalName.Pressed)
        {
            return base.RaiseSignal(signal, args);
        }
        Pressed?.Invoke();
        return true;
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = string.Empty;
    public Texture2D Icon { get; set; }
    public bool ExpandIcon { get; set; }
    public HorizontalAlignment IconAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    private readonly List<string> _items = new();

    public event ItemSelectedEventHandler ItemSelected;

    /// <summary>The selected item's index, -1 for none.</summary>
    public int Selected { get; private set; } = -1;

    public int ItemCount => _items.Count;

    /// <summary>
    /// The id argument is dropped, unlike Godot, which stores it as the item's id (the item's index
    /// when -1).
    /// </summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (Selected < 0)
        {
            Select(0);
        }
    }

    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count)
        {
            GD.PushError($"Index {idx} is out of bounds (item count {_items.Count}).");
            return;
        }
        Selected = idx;
        Text = idx < 0 ? string.Empty : _items[idx];
    }

    private protected override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != "item_selected")
        {
            return base.RaiseSignal(signal, args);
        }
        ItemSelected?.Invoke(args.Length > 0 ? args[0].AsInt64() : Selected);
        return true;
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    private double _value;

    public event ValueChangedEventHandler ValueChanged;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    public double Page { get; set; }

    /// <summary>Snapped to Step and clamped to MinValue..MaxValue-Page; a change raises ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (Step > 0)
            {
                value = Math.Round((value - MinValue) / Step) * Step + MinValue;
            }
            value = Math.Max(MinValue, Math.Min(value, MaxValue - Page));
            if (value == _value)
            {
                return;
            }
            _value = value;
            ValueChanged?.Invoke(value);
        }
    }

    private protected override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != "value_changed")
        {
            return base.RaiseSignal(signal, args);
        }
        ValueChanged?.Invoke(args.Length > 0 ? args[0].AsDouble() : _value);
        return true;
    }
}

public class HSlider : Range
{
    public HSlider()
    {
        FocusMode = FocusModeEnum.All;
    }
}

public class ProgressBar : Range
{
    public ProgressBar()
    {
        Step = 0.01;
    }

    public bool ShowPercentage { get; set; } = true;
}

public class VScrollBar : Range
{
    public VScrollBar()
    {
        Step = 0;
    }
}
