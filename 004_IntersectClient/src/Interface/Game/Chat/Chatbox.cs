using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Networking;
using Intersect.Enums;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Chat;

/// <summary>
/// The chat, at the bottom left of the game: the last lines of <see cref="ChatboxMsg"/> over the
/// field the player types in. Enter (handed on by the game interface) takes the keyboard to the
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

    public Chatbox(Canvas gameCanvas) : base(gameCanvas, nameof(Chatbox))
    {
        MouseInputEnabled = false;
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

    /// <summary>Keeps the box at the bottom left of the canvas, the field under the lines.</summary>
    private void Place()
    {
        if (Parent is not { } canvas)
        {
            return;
        }

        var y = canvas.Height - BoxHeight - 10;
        if (X != Margin || Y != y || Width != BoxWidth)
        {
            SetBounds(Margin, y, BoxWidth, BoxHeight);
            _field.SetBounds(0, BoxHeight - FieldHeight, BoxWidth, FieldHeight);
        }
    }

    public override void Think()
    {
        base.Think();
        Place();
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var renderer = skin.Renderer;
        renderer.DrawColor = Back;
        renderer.DrawFilledRect(new Rectangle(0, 0, Width, Height - FieldHeight));

        // The newest line sits just above the field; older ones climb as long as they fit.
        var messages = ChatboxMsg.GetMessages();
        var y = Height - FieldHeight - LineHeight - 2;
        for (var index = messages.Count - 1; index >= 0 && y >= 0; index--, y -= LineHeight)
        {
            var message = messages[index];
            var text = string.IsNullOrEmpty(message.Target) ? message.Message : $"{message.Target} : {message.Message}";
            GalvoriaHud.Text(renderer, GalvoriaHud.SmallFont, FontSize, text, Margin, y, message.Color);
        }
    }

    protected override void Dispose(bool disposing)
    {
        Interface.FocusComponents.Remove(_field);
        base.Dispose(disposing);
    }
}
