/*
 * Shows a short-lived panel near the top of the canvas that announces the latest technique rank-up
 * reported by TechniqueProgress.LastRankUp. Update must run every frame. It compares that
 * rank-up's timestamp with the static _announcedAt mark so each rank-up is handled once, and
 * starts the animation only while the techniques window is hidden and Annonces.EstAffichee is
 * false. Update also resizes and centres the control by the canvas scale. Render uses _current and
 * _startedAt to draw the glow, panel, hexagon icon, rank label, name and five pips, with every
 * colour scaled by the current alpha.
 */
using Intersect.GameObjects;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Client.Spells;
using Intersect.Framework.Core;
using Intersect.Models;
using Color = Intersect.Color;
using MathF = System.MathF;
using Math = System.Math;

namespace Intersect.Client.Interface.Game.Techniques
{

    /// <summary>Invites surprises au sommet du canvas : une promotion, un saut de maitrise. Anime (glisse depuis le haut, tient, s'efface) ;<c>IsHidden</c> une fois passee pour que le heartbeat tombe a plat et ne coute rien. Annonce annulee si la fenetre Techniques est ouverte (la fenetre parle deja).</summary>
    public sealed class MasteryToast : Base
    {

        /// <summary>
        /// The three phases add up to 2970 ms. Update hides the toast once that sum has passed, and
        /// Render derives alpha from the same boundaries.
        /// </summary>
        private const long InMs = 220;

        private const long HoldMs = 2300;

        private const long OutMs = 450;

        /// <summary>Vrai tant que l'annonce est a l'ecran.</summary>
        internal static bool EstAffiche { get; private set; }

        /// <summary>
        /// Static, so the mark outlives any one control; the constructor takes the max with the
        /// current rank-up so a new instance does not replay an old one.
        /// </summary>
        private static long _announcedAt;

        /// <summary>
        /// Render reads SpellId and Rank from this value.
        /// </summary>
        private TechniqueProgress.RankUp _current;

        private long _startedAt;

        public MasteryToast(Canvas canvas) : base(canvas, "MasteryToast")
        {
            // The toast takes no mouse input and starts hidden until Update finds a new rank-up.
            MouseInputEnabled = false;
            SetSize(460, 120);
            IsHidden = true;
            // On part de l'annonce deja connue : rien a rejouer au demarrage.
            _announcedAt = Math.Max(_announcedAt, TechniqueProgress.LastRankUp?.At ?? 0);
        }

        /// <summary>1.0 sur le canvas de reference.</summary>
        private float Scale => Parent is { } parent ? Math.Max(0.6f, Math.Min(parent.Width / 1600f, parent.Height / 900f)) : 1f;

        public void Update(bool windowHidden)
        {
            var now = Timing.Global.MillisecondsUtc;
            // A rank-up counts as new only if its timestamp is later than the last one handled.
            if (TechniqueProgress.LastRankUp is { } rankUp && rankUp.At > _announcedAt)
            {
                // With the window open, the mark still advances, so this rank-up will never be
                // toasted later.
                if (!windowHidden)
                {
                    // Fenetre ouverte : la barre et la page le montrent deja, rien a ajouter.
                    _announcedAt = rankUp.At;
                }
                else if (!Annonces.EstAffichee)
                {
                    // Reached only when no Annonces announcement is showing. Otherwise the mark
                    // stays put and the same rank-up is tried again on a later frame.
                    _announcedAt = rankUp.At;
                    _current = rankUp;
                    _startedAt = now;
                    IsHidden = false;
                    BringToFront();
                    Audio.AddGameSound("menu_open.wav", loop: false);
                }
            }

            if (IsHidden)
            {
                EstAffiche = false;
                return;
            }

            // Also hides mid-animation as soon as the window opens.
            if (now - _startedAt > InMs + HoldMs + OutMs || !windowHidden)
            {
                IsHidden = true;
                EstAffiche = false;
                return;
            }

            EstAffiche = true;

            // Example: on a 1280x720 parent, Scale is min(0.8, 0.8) = 0.8, giving a 368x96 toast.
            // On 800x600 it would be 0.5, raised to the 0.6 floor.
            var s = Scale;
            var width = (int)(460 * s);
            var height = (int)(120 * s);
            if (Width != width || Height != height)
            {
                SetSize(width, height);
            }

            if (Parent is { } parent)
            {
                // Centred horizontally, 118 scaled pixels from the top.
                SetPosition((parent.Width - width) / 2, (int)(118 * s));
            }
        }

        protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);

            // If the spell is not found, only the base control is drawn.
            if (!SpellDescriptor.TryGet(_current.SpellId, out var descriptor))
            {
                return;
            }

            var renderer = skin.Renderer;
            Quantities q;
            q.s = Scale;

            var elapsed = Timing.Global.MillisecondsUtc - _startedAt;
            // Example: at elapsed 110, alpha is 0.5 while fading in. At 2745 it is 1 - (2745 -
            // 2520) / 450 = 0.5 while fading out.
            if (elapsed < InMs)
            {
                q.alpha = elapsed / (float)InMs;
            }
            else if (elapsed > InMs + HoldMs)
            {
                q.alpha = 1f - (elapsed - InMs - HoldMs) / (float)OutMs;
            }
            else
            {
                q.alpha = 1f;
            }
            // The clamp covers frames past the end that render before Update hides the control.
            q.alpha = Math.Clamp(q.alpha, 0f, 1f);

            // Entree : glisse depuis le haut de l'ecran. Sortie : s'efface sur place.
            var rise = elapsed < InMs ? (int)((1f - q.alpha) * -bbw(16, ref q)) : 0;

            var family = TechniqueArt.FamilyColor(SpellMastery.FamilyOf(descriptor));

            // Lueur autour du panneau au lieu du cadre quelconque qui trainait : c'est le geste de
            // la charte dossier HUD (sp|card glow), baisse ici pour une alerte.
            var rect = new Rectangle(bbw(40, ref q), bbw(20, ref q) + rise, bbw(380, ref q), bbw(80, ref q));
            // At scale 1 the glow reaches 30 px past the panel on each side and 20 px above and
            // below.
            var glow = new Rectangle(rect.X - bbw(30, ref q), rect.Y - bbw(20, ref q), rect.Width + bbw(60, ref q), rect.Height + bbw(40, ref q));
            TechniqueArt.GlowRect(renderer, glow, bby(family, 0.25f, ref q), false);
            TechniqueArt.Patch(renderer, "tech_panneau.png", rect, bby(TechniqueArt.White, 1f, ref q), 12);
            // Accent line along the top edge, inset 12 px at each end, at least 1 px thick.
            TechniqueArt.Fill(renderer, new Rectangle(rect.X + bbw(12, ref q), rect.Y, rect.Width - bbw(24, ref q), Math.Max(1, bbw(2, ref q))), bby(family, 1f, ref q));

            var icon = new Rectangle(rect.X + bbw(14, ref q), rect.Y + bbw(11, ref q), bbw(58, ref q), bbw(58, ref q));
            TechniqueArt.Image(renderer, "tech_hexa_bord.png", icon, bby(TechniqueArt.Mix(family, TechniqueArt.White, 0.95f), 1f, ref q));
            var inner = Math.Max(1, bbw(2, ref q));
            // The inner field is inset by the border width on every side, so the fill and radial
            // layers sit inside the outline.
            var field = new Rectangle(icon.X + inner, icon.Y + inner, icon.Width - inner * 2, icon.Height - inner * 2);
            TechniqueArt.Image(renderer, "tech_hexa.png", field, bby(new Color(255, 8, 11, 19), 1f, ref q));
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", field, bby(TechniqueArt.Mix(family, new Color(255, 22, 28, 44), 0.3f), 1f, ref q));
            var technique = GameContentManager.Current.GetTexture(TextureType.Spell, descriptor.Icon);
            if (technique is not null)
            {
                var ic = bbw(34, ref q);
                // The 34 px spell icon is centred in the field.
                GalvoriaHud.Draw(renderer, technique, field.X + (field.Width - ic) / 2, field.Y + (field.Height - ic) / 2, ic, ic, bby(TechniqueArt.White, 1f, ref q));
            }

            var textX = icon.Right + bbw(14, ref q);
            var eyebrow = Strings.Techniques.Toast.ToString(_current.Rank).ToUpperInvariant();
            var eyebrowSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, bbx(30f, ref q), eyebrow);
            // The text is measured first so the pips can be placed just after it.
            TechniqueArt.Styled(renderer, TechniqueArt.Display, bbx(30f, ref q), eyebrow, textX, rect.Y + bbw(27, ref q) - eyebrowSize.Y / 2, new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Gold, 0.75f, TechniqueArt.Ki), q.alpha, true);

            var nameFit = 0;
            // Fitted into the width from textX to 16 px inside the panel's right edge.
            var nameText = GalvoriaHud.Fit(renderer, TechniqueArt.Heavy, bbx(18f, ref q), descriptor.Name, rect.Right - bbw(16, ref q) - textX, ref nameFit);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, bbx(18f, ref q), nameText, textX, rect.Y + bbw(58, ref q), bby(TechniqueArt.Text, 1f, ref q));

            for (var i = 1; i <= 5; i++)
            {
                // Pips start 14 px after the label and repeat every 19 px.
                var slot = new Rectangle(textX + eyebrowSize.X + bbw(14, ref q) + (i - 1) * bbw(19, ref q), rect.Y + bbw(23, ref q), bbw(15, ref q), bbw(7, ref q));
                var lit = i <= _current.Rank;
                // For the first 900 ms the newly reached pip is gold, and its glow radius pulses
                // between 10 and 22 from the sine of elapsed / 60.
                var justRose = i == _current.Rank && elapsed < 900;
                if (lit)
                {
                    TechniqueArt.Glow(renderer, slot.X + slot.Width / 2f, slot.Y + slot.Height / 2f, bbw(justRose ? 16f + 6f * MathF.Sin(elapsed / 60f) : 9, ref q), bby(justRose ? TechniqueArt.Gold : family, 0.5f, ref q));
                    TechniqueArt.Image(renderer, "tech_pip_mini.png", slot, bby(justRose ? TechniqueArt.GoldPale : family, 1f, ref q));
                }
                else
                {
                    TechniqueArt.Image(renderer, "tech_pip_mini.png", slot, bby(new Color(255, 10, 14, 24), 1f, ref q));
                    TechniqueArt.Image(renderer, "tech_pip_mini_bord.png", slot, bby(TechniqueArt.Line2, 1f, ref q));
                }
            }
        }

        /// <summary>La taille rendue d'une valeur a l'echelle courante.</summary>
        private static int bbw(float value, ref Quantities r) => (int)MathF.Round(value * r.s);
        /// <summary>
        /// Font size at 0.75 of the scaled value, with a floor of 7. Example: 18 at scale 0.6 gives
        /// round(8.1) = 8.
        /// </summary>
        private static int bbx(float css, ref Quantities r) => Math.Max(7, (int)MathF.Round(css * r.s * 0.75f));
        /// <summary>
        /// Fades every colour by the toast's alpha on top of its own factor.
        /// </summary>
        private static Color bby(Color value, float factor, ref Quantities r) => TechniqueArt.Alpha(value, factor * r.alpha);

        /// <summary>
        /// Built once per Render and passed by ref to bbw, bbx and bby.
        /// </summary>
        private struct Quantities
        {

            public float s;

            public float alpha;
        }

    }

}
