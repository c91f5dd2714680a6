/*
 * Scrolls rows by hand inside a clipping panel instead of using a scroll control. Rows made by
 * AddRow keep their unscrolled Y in UserData. Each change to ScrollY or ContentHeight clamps the
 * offset and moves those rows to their base Y minus the offset. ContentHeight starts at zero, so
 * the wheel and the scrollbar stay inactive until the caller sets it to exceed Height.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect;
using System;

namespace Intersect.Client.Interface.Game.AuctionHouse
{
    public class ManualScrollPanel : Panel
    {
        /// <summary>
        /// Scroll offset in pixels, held between 0 and ContentHeight minus Height by ClampScroll.
        /// </summary>
        private int _scrollY;
        private int _contentHeight;
        public const int ScrollBarWidth = 12;

        public ManualScrollPanel(Base parent, string name = null) : base(parent, name)
        {
            ShouldDrawBackground = false;
            MouseInputEnabled = true;
            ClipContents = true;
        }

        public int ContentHeight
        {
            get => _contentHeight;
            set
            {
                _contentHeight = value;
                ClampScroll();
            }
        }

        public int ScrollY
        {
            get => _scrollY;
            set
            {
                _scrollY = value;
                ClampScroll();
            }
        }

        private void ClampScroll()
        {
            // Example: content 500 and Height 200 give maxScroll 300; content shorter than the
            // panel gives 0, pinning the offset at the top.
            var maxScroll = Math.Max(0, _contentHeight - Height);
            if (_scrollY < 0)
            {
                _scrollY = 0;
            }
            else if (_scrollY > maxScroll)
            {
                _scrollY = maxScroll;
            }
            ApplyScroll();
        }

        private void ApplyScroll()
        {
            foreach (var child in Children)
            {
                // Only children with an int in UserData move; other children keep their own
                // position.
                if (child.UserData is int baseY)
                {
                    child.Y = baseY - _scrollY;
                }
            }
        }

        public override void DeleteAllChildren()
        {
            // Fields are reset directly rather than through the setters, so ApplyScroll does not
            // run over children that are about to be removed.
            _scrollY = 0;
            _contentHeight = 0;
            base.DeleteAllChildren();
        }

        public Panel AddRow(int baseY, int height, int width, Intersect.Color background)
        {
            var row = new Panel(this)
            {
                ShouldDrawBackground = true,
                BackgroundColor = background,
                UserData = baseY,
            };
            // Placed at the current offset so a row added while scrolled lines up with the rows
            // already shown.
            row.SetBounds(0, baseY - _scrollY, width, height);

            return row;
        }

        protected override bool OnMouseWheeled(int delta)
        {
            // Only scroll if there's content that overflows the panel.
            var maxScroll = Math.Max(0, _contentHeight - Height);
            if (maxScroll <= 0)
            {
                return false;
            }

            const int scrollPerNotch = 40;
            // A delta of 120 gives 120 / 60 * 40 = 80 pixels; a positive delta lowers ScrollY,
            // moving toward the top.
            ScrollY -= (int)((delta / 60f) * scrollPerNotch);
            // ScrollY setter already calls ClampScroll, which applies.
            return true;
        }

        protected override void Render(Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);

            var maxScroll = Math.Max(0, _contentHeight - Height);
            if (maxScroll <= 0)
            {
                return;
            }

            var renderer = skin.Renderer;
            var bounds = RenderBounds;

            // Draw scrollbar rail
            renderer.DrawColor = new Intersect.Color(160, 60, 60, 80);
            renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(
                bounds.Right - ScrollBarWidth,
                bounds.Y,
                ScrollBarWidth,
                bounds.Height));

            // Draw scroll thumb.
            var thumbRatio = (float)Height / _contentHeight;
            // The 20-pixel minimum keeps the thumb visible when the content is much taller than
            // the panel.
            var thumbHeight = Math.Max(20, (int)(bounds.Height * thumbRatio));
            // Example: bounds height 200 and content 500 give a thumb of 80 and 120 pixels of
            // travel; ScrollY 150 of 300 puts the thumb top 60 below bounds.Y.
            var thumbTop = bounds.Y + (int)((bounds.Height - thumbHeight) * ((float)_scrollY / maxScroll));
            renderer.DrawColor = new Intersect.Color(255, 200, 200, 220);
            renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(
                bounds.Right - ScrollBarWidth + 2,
                thumbTop,
                8,
                thumbHeight));
        }
    }
}
