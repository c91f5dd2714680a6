/*
 * Drives the player's health, ki and experience panel. Update sizes the piece from the layout's
 * scale, places it through Disposition and hides it when there is no player or the piece is
 * hidden. Render reads the player's vitals and experience each frame, advances the state it keeps
 * between frames (trailing shadows, hit flash, level-up flash) and hands everything to
 * SocleVieEtKi.Dessiner as one Etat. The timing fields are updated only in Render, so the effects
 * advance only while the panel is drawn.
 */
using System.Globalization;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Game.EntityPanel;

/// <summary>
/// La pièce « vie et ki » du HUD : le socle du joueur, au-dessus de la barre des raccourcis, que
/// <see cref="SocleVieEtKi"/> dessine d'après la vie, le ki et l'expérience du joueur.
/// </summary>
public sealed class PanneauVieEtKi : Base
{
    /// <summary>Le temps que met la trace d'une jauge à rejoindre sa valeur.</summary>
    private const float TraceParSeconde = 0.6f;

    /// <summary>
    /// Shadow fractions from 0 to 1; starting at full means a player who begins hurt sees the
    /// shadow slide down from full.
    /// </summary>
    private float _ombreVie = 1f;

    private float _ombreKi = 1f;

    /// <summary>
    /// -1 marks that no frame has been seen yet, so the first frame never counts as a hit;
    /// _niveauVu uses -1 the same way for level gains.
    /// </summary>
    private float _vieVue = -1f;

    private long _coupA;

    private int _niveauVu = -1;

    private long _niveauA;

    /// <summary>
    /// Time of the last render; 0 means none yet, which makes the first frame's elapsed time 0.
    /// </summary>
    private long _vuA;

    public PanneauVieEtKi(Base parent) : base(parent, nameof(PanneauVieEtKi))
    {
        MouseInputEnabled = false;
    }

    /// <summary>Place la pièce selon la disposition et suit le joueur.</summary>
    public void Update()
    {
        var me = Globals.Me;
        var masquee = me == null || Disposition.Masquee(Disposition.Piece.VieEtKi);
        if (Parent is not { } ecran)
        {
            return;
        }

        var echelle = Disposition.Taille(Disposition.Piece.VieEtKi);
        var largeur = (int)MathF.Round(SocleVieEtKi.Largeur * echelle);
        var hauteur = (int)MathF.Round(SocleVieEtKi.Hauteur * echelle);
        // The default spot is centred horizontally, with the bottom edge 80 pixels above the
        // bottom of the parent.
        var lieu = Disposition.Poser(Disposition.Piece.VieEtKi, largeur, hauteur, (ecran.Width - largeur) / 2, ecran.Height - 80 - hauteur, ecran, !masquee);
        // Bounds are set only when they change.
        if (X != lieu.X || Y != lieu.Y || Width != largeur || Height != hauteur)
        {
            SetBounds(lieu.X, lieu.Y, largeur, hauteur);
        }

        IsHidden = masquee;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        if (Globals.Me is not { } me)
        {
            return;
        }

        var maintenant = Timing.Global.MillisecondsUtc;
        // Elapsed seconds are capped at 1, so after a long pause a shadow moves by at most 0.6.
        var ecoule = _vuA == 0 ? 0f : Math.Min(1f, (maintenant - _vuA) / 1000f);
        _vuA = maintenant;

        var vie = Part(me.Vital, me.MaxVital, (int)Vital.Health, Strings.EntityBox.Vital0Value, out var texteVie);
        var ki = Part(me.Vital, me.MaxVital, (int)Vital.Ki, Strings.EntityBox.Vital1Value, out var texteKi);

        // Un coup reçu fait flasher le socle ; la trace de la jauge rejoint sa valeur peu à peu.
        if (_vieVue >= 0f && vie < _vieVue)
        {
            _coupA = maintenant;
        }

        _vieVue = vie;
        // Suivre snaps a shadow up to a rising value and lets it fall 0.6 per second toward a
        // lower one: from 1.0 down to 0.4 takes one second.
        _ombreVie = Suivre(_ombreVie, vie, ecoule);
        _ombreKi = Suivre(_ombreKi, ki, ecoule);

        if (_niveauVu >= 0 && me.Level > _niveauVu)
        {
            _niveauA = maintenant;
        }

        _niveauVu = me.Level;

        // With no next level the bar is full; otherwise it is clamped to 0..1, e.g. 250 of 1000
        // gives 0.25.
        var experience = me.ExperienceToNextLevel <= 0 ? 1f : Math.Clamp((float)me.Experience / me.ExperienceToNextLevel, 0f, 1f);
        var accent = GalvoriaHud.AccentOf(me);
        // Battement cycles 0 to 1 and back each second (1 at 500 ms); Coup fades from 1 to 0 over
        // 300 ms after a hit, NiveauGagne over 1200 ms after a level gain; VieBasse holds above 0
        // and below 0.25.
        var etat = new SocleVieEtKi.Etat
        {
            Echelle = Width / (float)SocleVieEtKi.Largeur,
            Accent = accent.Main,
            AccentClair = accent.Light,
            Vie = new SocleVieEtKi.Jauge { Montre = vie, Ombre = _ombreVie },
            Ki = new SocleVieEtKi.Jauge { Montre = ki, Ombre = _ombreKi },
            Experience = new SocleVieEtKi.Jauge { Montre = experience },
            TexteVie = texteVie,
            TexteKi = texteKi,
            TexteExperience = me.ExperienceToNextLevel <= 0
                ? Strings.Character.ExperienceMax.ToString()
                : $"{GalvoriaHud.Amount(me.Experience)} / {GalvoriaHud.Amount(me.ExperienceToNextLevel)}",
            LibelleVie = Strings.EntityBox.ShortVital0,
            LibelleKi = Strings.EntityBox.ShortVital1,
            LibelleExperience = Strings.Inventaire.LevelOnly.ToString(me.Level.ToString(CultureInfo.InvariantCulture)),
            VieBasse = vie > 0f && vie < 0.25f,
            Battement = 0.5f - 0.5f * MathF.Cos(maintenant % 1000 / 1000f * MathF.Tau),
            Coup = Math.Max(0f, 1f - (maintenant - _coupA) / 300f),
            NiveauGagne = Math.Max(0f, 1f - (maintenant - _niveauA) / 1200f),
            Maintenant = maintenant,
        };

        SocleVieEtKi.Dessiner(skin.Renderer, etat);
    }

    private static float Part(long[] valeurs, long[] maximums, int vital, Intersect.Localization.LocalizedString format, out string texte)
    {
        var valeur = vital < valeurs.Length ? valeurs[vital] : 0;
        var maximum = vital < maximums.Length ? maximums[vital] : 0;
        texte = format.ToString(GalvoriaHud.Amount(valeur), GalvoriaHud.Amount(maximum));

        // Health 30 of 120 gives 0.25; a maximum of 0, or an index past either array, gives 0
        // instead of dividing by zero.
        return maximum <= 0 ? 0f : Math.Clamp((float)valeur / maximum, 0f, 1f);
    }

    /// <summary>La trace descend vers la valeur à son rythme ; elle remonte d'un coup.</summary>
    private static float Suivre(float trace, float valeur, float ecoule) =>
        trace <= valeur ? valeur : Math.Max(valeur, trace - TraceParSeconde * ecoule);
}
