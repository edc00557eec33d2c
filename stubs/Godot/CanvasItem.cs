/// <summary>Stand-in of the engine's C# API: CanvasItem, whose Draw* calls are recorded as commands instead of rendered.</summary>
namespace Godot;

/// <summary>Stand-in only: one recorded Draw* call of an item, by method name ("DrawRect", ...) with its arguments.</summary>
public sealed record DrawCommand(string Kind, object[] Args);

public class CanvasItem : Node
{
    private bool _visible = true;
    private bool _drawing;

    /// <summary>Set by QueueRedraw; the frame then calls _Draw.</summary>
    internal bool RedrawQueued { get; private set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (value && !_visible)
            {
                QueueRedraw();
            }
            _visible = value;
        }
    }

    public Color Modulate { get; set; } = Colors.White;

    public int ZIndex { get; set; }

    public virtual void _Draw()
    {
    }

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree())
        {
            return false;
        }
        for (Node node = this; node != null; node = node.GetParent())
        {
            if (node is CanvasItem { Visible: false })
            {
                return false;
            }
        }
        return true;
    }

    public void QueueRedraw()
    {
        RedrawQueued = true;
    }

    /// <summary>
    /// Outside the tree this stub silently returns an empty rectangle, while Godot also reports an
    /// error.
    /// </summary>
    public Rect2 GetViewportRect() => GetViewport()?.VisibleRect ?? new Rect2();

    private protected override void OnEnterTree()
    {
        QueueRedraw();
    }

    /// <summary>Runs _Draw when the item is visible in the tree, its calls recorded in the frame's draw commands.</summary>
    internal void Redraw()
    {
        RedrawQueued = false;
        if (!IsVisibleInTree())
        {
            return;
        }
        _drawing = true;
        try
        {
            _Draw();
        }
        finally
        {
            _drawing = false;
        }
    }

    private void Record(string kind, params object[] args)
    {
        if (!_drawing)
        {
            GD.PushError($"{kind}: drawing is only allowed inside _Draw.");
            return;
        }
        GetTree().FrameDrawCommands.Add(new DrawCommand(kind, args));
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false)
        => Record(nameof(DrawArc), center, radius, startAngle, endAngle, pointCount, color, width, antialiased);

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false)
        => Record(nameof(DrawCircle), position, radius, color, filled, width, antialiased);

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false)
        => Record(nameof(DrawLine), from, to, color, width, antialiased);

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
        => Record(nameof(DrawRect), rect, color, filled, width, antialiased);

    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null)
        => Record(nameof(DrawSetTransform), position, rotation, scale ?? Vector2.One);

    /// <summary>
    /// Only the font, position, text, alignment, width, font size and modulate are recorded; the
    /// justification, direction and orientation arguments are ignored, whereas Godot passes them on
    /// to its text server.
    /// </summary>
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => Record(nameof(DrawString), font, pos, text, alignment, width, fontSize, modulate ?? Colors.White);

    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => Record(nameof(DrawStringOutline), font, pos, text, alignment, width, fontSize, size, modulate ?? Colors.White);

    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null)
        => Record(nameof(DrawTexture), texture, position, modulate ?? Colors.White);

    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
        => Record(nameof(DrawTextureRect), texture, rect, tile, modulate ?? Colors.White, transpose);
}
