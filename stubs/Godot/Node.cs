/// <summary>Stand-in of the engine's C# API: Node, a real tree of nodes with names, paths, ready and free.</summary>
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    public enum InternalMode : long
    {
        Disabled = 0,
    }

    private static readonly List<Node> DeleteQueue = new();
    private static long _autoNameSerial;

    private readonly List<Node> _children = new();
    private Node _parent;
    private StringName _name = new();
    private SceneTree _tree;
    private bool _readyCalled;
    private bool _queuedForDeletion;

    /// <summary>The root of the packed scene this node was instantiated with, as the engine's owner.</summary>
    internal Node SceneOwner { get; set; }

    public StringName Name
    {
        get => _name;
        // Any text is kept as given; Godot replaces characters not allowed in node names, such as
        // '.', ':' and '/', when the name is set.
        set
        {
            _name = value ?? new StringName();
            _parent?.MakeChildNameUnique(this);
        }
    }

    public virtual void _Ready()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public virtual void _UnhandledInput(InputEvent @event)
    {
    }

    /// <summary>The engine's own per-frame work of a node type (audio playback, ...), before _Process.</summary>
    internal virtual void ProcessInternal(double delta)
    {
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node._parent != null || node == this || node.IsAncestorOf(this))
        {
            GD.PushError($"Can't add child '{node?.Name}' to '{Name}': it is null, already has a parent, or is an ancestor.");
            return;
        }
        node._parent = this;
        _children.Add(node);
        MakeChildNameUnique(node);
        if (_tree != null)
        {
            node.EnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node?.Name}' as it is not a child of '{Name}'.");
            return;
        }
        if (_tree != null)
        {
            node.ExitTree();
        }
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this)
        {
            GD.PushError("Child is not a child of this node.");
            return;
        }
        _children.Remove(childNode);
        if (toIndex < 0)
        {
            toIndex += _children.Count + 1;
        }
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public int GetChildCount(bool includeInternal = false) => _children.Count;

    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0)
        {
            idx += _children.Count;
        }
        if (idx < 0 || idx >= _children.Count)
        {
            GD.PushError($"Index {idx} is out of bounds (child count {_children.Count}).");
            return null;
        }
        return _children[idx];
    }

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public Node GetParent() => _parent;

    public bool IsInsideTree() => _tree != null;

    public bool IsAncestorOf(Node node)
    {
        for (Node current = node?._parent; current != null; current = current._parent)
        {
            if (current == this)
            {
                return true;
            }
        }
        return false;
    }

    public SceneTree GetTree()
    {
        if (_tree == null)
        {
            GD.PushError($"Node '{Name}' is not inside a scene tree.");
        }
        return _tree;
    }

    public Viewport GetViewport()
    {
        Node current = this;
        while (current != null && current is not Viewport)
        {
            current = current._parent;
        }
        return (Viewport)current;
    }

    /// <summary>
    /// Only plain names, '.' and '..' are resolved. A leading '/' starts from Root and drops a
    /// '/root' prefix, so '/X' finds Root's child X, while Godot makes the first name of an
    /// absolute path match the root's own name. '%Name' unique-name lookups and ':property'
    /// subpaths, which Godot resolves, are looked up here as literal child names.
    /// </summary>
    public Node GetNode(NodePath path)
    {
        string text = path;
        Node current = this;
        if (text.StartsWith('/'))
        {
            current = _tree?.Root;
            text = text.StartsWith("/root") ? text[5..] : text;
        }
        foreach (string part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = part switch
            {
                "." => current,
                ".." => current?._parent,
                _ => current?._children.FirstOrDefault(child => (string)child.Name == part),
            };
        }
        if (current == null)
        {
            GD.PushError($"Node not found: \"{text}\" (relative to \"{Name}\").");
        }
        return current;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    /// <summary>The first descendant whose name matches the pattern ('*' any text, '?' one character), nearest level first.</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (Node child in _children)
        {
            if ((!owned || child.SceneOwner != null) && WildcardMatch(pattern, 0, child.Name, 0))
            {
                return child;
            }
        }
        if (!recursive)
        {
            return null;
        }
        foreach (Node child in _children)
        {
            Node found = child.FindChild(pattern, true, owned);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public void QueueFree()
    {
        if (_queuedForDeletion || Freed)
        {
            return;
        }
        _queuedForDeletion = true;
        DeleteQueue.Add(this);
    }

    public Tween CreateTween() => new(this);

    internal bool IsQueuedForDeletion => _queuedForDeletion;

    /// <summary>This node and its descendants, parents before children, in child order.</summary>
    internal IEnumerable<Node> SelfAndDescendants()
    {
        yield return this;
        foreach (Node child in _children.ToList())
        {
            foreach (Node node in child.SelfAndDescendants())
            {
                yield return node;
            }
        }
    }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        OnEnterTree();
        foreach (Node child in _children.ToList())
        {
            child.EnterTree(tree);
        }
    }

    internal void PropagateReady()
    {
        foreach (Node child in _children.ToList())
        {
            child.PropagateReady();
        }
        if (!_readyCalled && _tree != null)
        {
            _readyCalled = true;
            _Ready();
        }
    }

    private void ExitTree()
    {
        foreach (Node child in _children.ToList())
        {
            child.ExitTree();
        }
        OnExitTree();
        _tree = null;
    }

    private protected virtual void OnEnterTree()
    {
    }

    private protected virtual void OnExitTree()
    {
    }

    /// <summary>Frees the nodes queued with QueueFree; called at the end of a frame.</summary>
    internal static void FlushDeleteQueue()
    {
        Node[] queued = DeleteQueue.ToArray();
        DeleteQueue.Clear();
        foreach (Node node in queued)
        {
            node.FreeNow();
        }
    }

    private void FreeNow()
    {
        if (Freed)
        {
            return;
        }
        _parent?.RemoveChild(this);
        foreach (Node child in _children.ToList())
        {
            child.FreeNow();
        }
        Freed = true;
    }

    private void MakeChildNameUnique(Node child)
    {
        bool taken = _children.Any(other => other != child && other.Name == child.Name);
        if (child.Name.IsEmpty || taken)
        {
            string baseName = child.Name.IsEmpty ? child.GetType().Name : (string)child.Name;
            child._name = $"@{baseName}@{++_autoNameSerial}";
        }
    }

    private static bool WildcardMatch(string pattern, int p, string text, int t)
    {
        while (p < pattern.Length)
        {
            switch (pattern[p])
            {
                case '*':
                    for (int rest = t; rest <= text.Length; rest++)
                    {
                        if (WildcardMatch(pattern, p + 1, text, rest))
                        {
                            return true;
                        }
                    }
                    return false;
                case '?':
                    if (t >= text.Length)
                    {
                        return false;
                    }
                    break;
                default:
                    if (t >= text.Length || pattern[p] != text[t])
                    {
                        return false;
                    }
                    break;
            }
            p++;
            t++;
        }
        return t == text.Length;
    }
}

/// <summary>A timer node; the game only names the type.</summary>
public class Timer : Node
{
}
