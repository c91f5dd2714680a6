/*
 * Stacks a node's child nodes under its fixed 18-unit title row, each indented by 14, and shows
 * them only while the node is open. Opening or closing sets every child's IsHidden and
 * invalidates. The next Layout then places all children but counts only the visible ones, so the
 * node's own Height grows or shrinks to fit. A left click on the title row toggles the node, and
 * Render draws a plus or minus only when children exist.
 */
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A node of a tree: a text whose child nodes show under it while it is open; a click opens or closes it.</summary>
public class TreeNode : Base
{
    private const int RowHeight = 18;

    private const int Indent = 14;

    private readonly Label _title;

    private bool _isExpanded;

    public TreeNode(Base? parent, string? name = null) : base(parent, name)
    {
        SetSize(100, RowHeight);
        // The left padding of Indent keeps the title text clear of the plus and minus sign, which
        // Render draws between x 3 and 10.
        _title = new Label(this, "Title")
        {
            AutoSizeToContents = false,
            TextAlign = Pos.Left | Pos.CenterV,
            Padding = new Padding(Indent, 0, 0, 0),
        };
    }

    public string Text
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public IEnumerable<TreeNode> Nodes => OwnChildren.OfType<TreeNode>();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            foreach (var node in Nodes)
            {
                node.IsHidden = !value;
            }

            Invalidate();
        }
    }

    public TreeNode AddNode(string text)
    {
        // A node added to a closed node starts hidden, so it takes no room until the node is
        // opened.
        var node = new TreeNode(this) { Text = text, IsHidden = !_isExpanded };
        Invalidate();
        return node;
    }

    protected override void Layout(Skin.Base skin)
    {
        base.Layout(skin);
        _title.SetBounds(0, 0, Width, RowHeight);
        // With three single-row children, a closed node ends 18 tall and an open one ends 18 + 3 ×
        // 18 = 72 tall.
        var y = RowHeight;
        foreach (var node in Nodes)
        {
            node.SetPosition(Indent, y);
            // The floor of 1 keeps a child's width positive when this node is narrower than
            // Indent.
            node.Width = Math.Max(1, Width - Indent);
            if (!node.IsHidden)
            {
                y += node.Height;
            }
        }

        Height = y;
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        // Only clicks on the title row toggle the node; the point is first made local to this
        // control.
        if (mouseButton == MouseButton.Left && CanvasPosToLocal(mousePosition).Y < RowHeight)
        {
            IsExpanded = !IsExpanded;
        }
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (!Nodes.Any())
        {
            return;
        }

        // A plus while closed, a minus while open.
        var renderer = skin.Renderer;
        renderer.DrawColor = skin.TextColor;
        // The minus is 7 wide at mid-row (y 9); the vertical bar at x 6, from y 6 to 12, crosses
        // it to make the plus.
        renderer.DrawFilledRect(new(3, RowHeight / 2, 7, 1));
        if (!_isExpanded)
        {
            renderer.DrawFilledRect(new(6, RowHeight / 2 - 3, 1, 7));
        }
    }
}
