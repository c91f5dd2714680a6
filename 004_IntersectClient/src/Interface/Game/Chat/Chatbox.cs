using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Networking;
using Intersect.Enums;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Chat;

/// <summary>
/// The chat, at the bottom left of the game: the lines of <see cref="ChatboxMsg"/>, wrapped to its
/// width in a log that scrolls back (the wheel, the bar), over the field the player types in. Enter (handed on by the game interface) takes the keyboard to the
/// field, and Enter in it sends the line: "/pm NAME text" to one player, any other line (the
/// server's commands included) to the local channel.
/// </summary>
public sealed class Chatbox : Base
{
    public const int BoxWidth = 560;
    public const int BoxHeight = 100;
    private const int Margin = 4;
    private const int FieldHeight = 22;
    private const int LineHeight = 15;
    private const int FontSize = 11;

    private const string PrivatePrefix = "/pm ";

    private static readonly Color Back = new(110, 6, 8, 14);

    private readonly TextBox _field;

    private readonly ScrollControl _log;

    /// <summary>The wrapped lines, in the log's scrolled panel.</summary>
    private readonly Base _lines;

    private readonly List<(string Text, Color Color)> _wrapped = [];

    private readonly Action _rewrap;

    private int _wrappedWidth = -1;

    public Chatbox(Canvas gameCanvas) : base(gameCanvas, nameof(Chatbox))
    {
        MouseInputEnabled = false;
        _log = new ScrollControl(this, "ChatLog");
        _log.EnableScroll(false, true);
        _lines = new Lines(_log, this);
        _rewrap = () => _wrappedWidth = -1;
        ChatboxMsg.Changed += _rewrap;
        _field = new TextBox(this, "ChatInput")
        {
            MaximumLength = 255,
            Font = GalvoriaHud.SmallFont,
            FontSize = FontSize,
        };
        _field.SubmitPressed += (_, _) => Send();
        Interface.FocusComponents.Add(_field);
        Place();
    }

    /// <summary>The field holds the keyboard.</summary>
    public bool IsFocussed => _field.HasFocus;

    /// <summary>Puts a text in the field, the caret after it, ready to be finished and sent.</summary>
    public void SetText(string text)
    {
        _field.SetText(text);
        _field.Focus();
        _field.CursorPos = _field.CursorEnd = _field.TextLength;
    }

    /// <summary>Sends the line typed, then hands the keyboard back to the game.</summary>
    private void Send()
    {
        var line = _field.Text.Trim();
        _field.SetText(string.Empty);
        _field.Blur();
        if (line.Length == 0)
        {
            return;
        }

        if (line.StartsWith(PrivatePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var parts = line[PrivatePrefix.Length..].Trim().Split(' ', 2);
            if (parts.Length == 2 && parts[1].Trim().Length > 0)
            {
                PacketSender.SendChatMsg(parts[1].Trim(), CanalDeTchat.Prive, parts[0]);
            }

            return;
        }

        // A scene the client plays by itself is asked for in the chat, and goes no further.
        if (NamekFinal.Commande(line))
        {
            return;
        }

        PacketSender.SendChatMsg(line, CanalDeTchat.Local);
    }

    /// <summary>Takes the keyboard to the field.</summary>
    public void Open()
    {
        if (!IsHidden)
        {
            _field.Focus();
        }
    }

    /// <summary>
    /// Keeps the box where the layout puts it (the Tchat piece: at the bottom left of the canvas,
    /// above the hotbar and the life it would cover), or hidden, the field under the lines; each
    /// frame, by the game interface.
    /// </summary>
    public void Place()
    {
        if (Parent is not { } canvas)
        {
            return;
        }

        IsHidden = Disposition.Masquee(Disposition.Piece.Tchat);
        var y = Disposition.AuDessusDe(Margin, BoxWidth, canvas.Height - BoxHeight - 10, BoxHeight, Disposition.Piece.Raccourcis, Disposition.Piece.VieEtKi);
        var place = Disposition.Poser(Disposition.Piece.Tchat, BoxWidth, BoxHeight, Margin, y, canvas, !IsHidden);
        if (X != place.X || Y != place.Y || Width != BoxWidth)
        {
            SetBounds(place.X, place.Y, BoxWidth, BoxHeight);
            _log.SetBounds(0, 0, BoxWidth, BoxHeight - FieldHeight);
            _field.SetBounds(0, BoxHeight - FieldHeight, BoxWidth, FieldHeight);
        }
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var renderer = skin.Renderer;
        renderer.DrawColor = Back;
        renderer.DrawFilledRect(new Rectangle(0, 0, Width, Height - FieldHeight));
        Wrap(renderer);
    }

    /// <summary>
    /// Wraps the lines to the log's width when they or the width changed; a log at its newest line
    /// stays there, one scrolled back stays where it is.
    /// </summary>
    private void Wrap(Framework.Gwen.Renderer.Base renderer)
    {
        var width = _log.Width - _log.VerticalScrollBar.Width - 2 * Margin;
        if (width == _wrappedWidth)
        {
            return;
        }

        var newest = _log.VerticalScroll >= _lines.Height - _log.Height - LineHeight;
        _wrappedWidth = width;
        _wrapped.Clear();
        foreach (var message in ChatboxMsg.GetMessages())
        {
            var text = string.IsNullOrEmpty(message.Target) ? message.Message : $"{message.Target} : {message.Message}";
            foreach (var line in TechniqueArt.Wrap(renderer, GalvoriaHud.SmallFont, FontSize, text, width, int.MaxValue))
            {
                _wrapped.Add((line, message.Color));
            }
        }

        _lines.SetSize(width, Math.Max(_log.Height, _wrapped.Count * LineHeight + 4));
        _log.UpdateScrollBars();
        if (newest)
        {
            _log.VerticalScroll = int.MaxValue;
        }
    }

    /// <summary>The rows in view: the newest just above the field, older ones climbing.</summary>
    private void DrawLines(Framework.Gwen.Renderer.Base renderer)
    {
        var top = _lines.Height - _wrapped.Count * LineHeight - 2;
        var first = Math.Max(0, (_log.VerticalScroll - top) / LineHeight);
        var last = Math.Min(_wrapped.Count, (_log.VerticalScroll + _log.Height - top) / LineHeight + 1);
        for (var index = first; index < last; index++)
        {
            GalvoriaHud.Text(renderer, GalvoriaHud.SmallFont, FontSize, _wrapped[index].Text, Margin, top + index * LineHeight, _wrapped[index].Color);
        }
    }

    private sealed class Lines : Base
    {
        private readonly Chatbox _chat;

        public Lines(Base log, Chatbox chat) : base(log, nameof(Lines))
        {
            _chat = chat;
            MouseInputEnabled = false;
        }

        protected override void Render(Framework.Gwen.Skin.Base skin) => _chat.DrawLines(skin.Renderer);
    }

    protected override void Dispose(bool disposing)
    {
        Interface.FocusComponents.Remove(_field);
        ChatboxMsg.Changed -= _rewrap;
        base.Dispose(disposing);
    }
}
