/*
 * Nested types for the menu scene: panel and modal selectors, a text field that can hide its input
 * behind bullets, and records describing character-creation classes, bodies and choices. MenuField
 * keeps its displayed override in step with Text by reapplying the mask whenever the text or the
 * Masked flag changes.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Framework.Core.GameObjects.PlayerClass;

namespace Intersect.Client.Interface.Menu;

internal sealed partial class MenuScene : IDisposable
{
    private enum Panel
    {
        Login,

        Register,

        Forgot,

        Credits,
    }

    private sealed partial record CreditsRow;

    /// <summary>What the open modal will do.</summary>
    private enum ModalKind
    {
        None,

        Quit,

        Delete,

        Bienvenue,
    }

    private sealed class MenuField : TextBox
    {
        private bool _masked;

        public int AppliedPaddingLeft { get; set; } = -1;

        public MenuField(Base parent, bool masked, int maximumLength) : base(parent, null)
        {
            _masked = masked;
            ShouldDrawBackground = false;
            // The field starts hidden and has to be shown before it appears.
            IsHidden = true;
            IsTabable = true;
            TextAlign = Pos.Left | Pos.CenterV;
            Padding = Padding.Zero;
            MaximumLength = maximumLength;
            // Uses the plain font when the medium weight is not found.
            Font = GameContentManager.Current.GetFont("chakrapetchmedium")
                   ?? GameContentManager.Current.GetFont("chakrapetch");
            FontSize = 15;
            TextColorOverride = new Color(255, 242, 242, 242);
        }

        public bool Masked
        {
            get => _masked;
            set
            {
                // An unchanged flag returns early, so the override is not rebuilt.
                if (_masked == value)
                {
                    return;
                }

                _masked = value;
                ApplyMask();
            }
        }

        public (float, float, float, float)? Placement { get; set; }

        private void ApplyMask()
        {
            // Only the length is kept, so "abc" shows as three bullets and null Text shows
            // nothing. A null override lets the real text draw again.
            TextOverride = _masked ? new string('•', Text?.Length ?? 0) : null;
        }

        protected override void OnTextChanged()
        {
            // Runs on every edit so the bullet count follows the typed length.
            ApplyMask();
            base.OnTextChanged();
        }

        protected override bool OnKeyReturn(bool down)
        {
            // Return is reported as handled without calling the base handler.
            return true;
        }
    }

    private sealed record CreationClass(
        MenuClassInfo Info,
        ClassDescriptor Descriptor,
        int SpriteIndex,
        string? Sprite,
        IReadOnlyList<(int Id, string Name)> Outfits,
        IReadOnlyList<CreatorBody> Bodies
    )
    {
        public bool HasSprite => Sprite != null;

        /// <summary>
        /// A class counts as available only with a descriptor, a non-negative sprite index and a
        /// sprite. HasSprite checks just the sprite.
        /// </summary>
        public bool Available => Descriptor != null && SpriteIndex >= 0 && Sprite != null;
    }

    private sealed record CreatorChoice(string Key, Func<string> Name, string Swatch = "");

    private readonly record struct CreatorBody(
        int Hairstyle,
        int HairColor,
        int Skin,
        int Index,
        string? Sprite
    );
}
