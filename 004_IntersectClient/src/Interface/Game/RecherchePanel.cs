namespace Intersect.Client.Interface.Game;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using static Intersect.Client.Interface.Game.EntityPanel.GalvoriaHud;
using Color = Intersect.Color;

/// <summary>
/// La traque : trois insignes de police et une jauge de chaleur, placés selon la disposition de l’écran.
/// La chaleur s’y ajoute fois sur fois : la jauge atteint le premier cran, puis le second, puis le troisième.
/// Dessous, une phrase sur l’état de la poursuite et votre karma.
/// </summary>
public sealed class RecherchePanel : Base
{
    // --- Teintes : la police vêtue de noir et ses phares. ---

    private static readonly Color Nuit = new(235, 10, 13, 22);

    private static readonly Color Filet = new(255, 52, 64, 92);

    private static readonly Color Bleu = new(255, 108, 184, 255);

    private static readonly Color BleuSombre = new(255, 38, 52, 78);

    private static readonly Color Jaune = new(255, 255, 214, 90);

    private static readonly Color Orange = new(255, 255, 138, 31);

    private static readonly Color Rouge = new(255, 240, 64, 52);

    private static readonly Color Vert = new(255, 111, 227, 161);

    private static readonly Color Terne = new(255, 138, 150, 176);

    private const int Largeur = 262;

    private const int Hauteur = 74;

    private static RecherchePacket? _etat;

    // Les gains de chaleur récents et l’instant où ils sont arrivés.
    private static readonly List<(float Delta, long Recu)> Gains = [];

    // L’instant du dernier état reçu.
    private static long _recuA;

    private static long _actifA;

    // Les passants qui auraient vu si vous cherchiez : on les compte en lisant — la carte les considère de loin.
    private static int _passants;

    // La chaleur telle qu'affichée : la jauge la rejoint posément.
    private float _affichee;

    // L’opacité du panneau, qui monte et descend avec l’activité de la traque.
    private float _alpha;

    /// <summary>Crée le panneau de traque.</summary>
    public RecherchePanel(Canvas canvas) : base(canvas, nameof(RecherchePanel))
    {
        // The panel ignores the mouse, so clicks reach what lies beneath.
        MouseInputEnabled = false;
        SetSize(Largeur, Hauteur);
        IsHidden = true;
    }

    protected override bool ShouldClip => false;

    /// <summary>Reçoit un nouvel état du serveur, et porte les points qu'il vient de remonter à l'affichage.</summary>
    public static void Recevoir(RecherchePacket paquet)
    {
        var maintenant = Timing.Global.MillisecondsUtc;
        _etat = paquet;
        _recuA = maintenant;

        // Gains of 0.05 or less are ignored, so rounding noise does not spawn floating "+1"
        // labels.
        if (paquet.Gain > 0.05f)
        {
            Gains.Add((paquet.Gain, maintenant));
            // Only the eight most recent gains are kept; the oldest is dropped first.
            if (Gains.Count > 8)
            {
                Gains.RemoveAt(0);
            }
        }

        // Les passants qui auraient pu voir se compteront à l’estime, puisque la carte les considère de loin.
        _passants = paquet.Etat == RechercheEtat.LveTot &&
            paquet.Lieu == CasseCarteGenre.RuePassante
                ? Figurants.PassantsAutourDeMoi(10)
                : 0;
    }

    /// <summary>Oublie l’état et les gains en cours.</summary>
    public static void Oublier()
    {
        // Leaves the passer-by count as is; Phrase is not called while there is no state.
        _etat = null;
        Gains.Clear();
    }

    // Le panneau reste levé tant qu’il y a un état à dire ou de la chaleur.
    private static bool Actif(RecherchePacket etat)
        => etat.Etat != RechercheEtat.Indifferent || etat.Chaleur > 0.5f;

    public void Update()
    {
        var maintenant = Timing.Global.MillisecondsUtc;
        var etat = _etat;

        // With no player, no state or the feature switched off, the panel is hidden and its
        // opacity reset, so it fades in again from zero later.
        if (Globals.Me == default || etat == default || !Options.Instance.Recherche.Active)
        {
            IsHidden = true;
            _alpha = 0;
            return;
        }

        if (Actif(etat))
        {
            _actifA = maintenant;
        }

        // The panel stays targeted at full opacity for 2500 ms after the last active state, so it
        // lingers briefly once the chase calms down.
        var cible = maintenant - _actifA < 2500 ? 1f : 0f;
        // Fade-in is capped at 0.12 per update and fade-out at 0.05, so the panel appears in about
        // 9 updates but takes about 20 to disappear.
        _alpha += Math.Clamp(cible - _alpha, -0.05f, 0.12f);
        if (_alpha <= 0.01f)
        {
            IsHidden = true;
            // While hidden, the displayed heat snaps to the real value, so the gauge does not
            // replay an old slide when the panel comes back.
            _affichee = etat.Chaleur;
            return;
        }

        // Moves 15% of the remaining gap each update; from 0 toward 40 it shows 6, then 11.1, and
        // so on, never overshooting.
        _affichee += (etat.Chaleur - _affichee) * 0.15f;

        // Heat and opacity keep updating while the layout hides this piece, so the gauge is
        // current when it is shown again.
        if (Disposition.Masquee(Disposition.Piece.Police))
        {
            IsHidden = true;
            return;
        }

        var position = Disposition.Poser(Disposition.Piece.Police, Largeur, Hauteur, 12, 12, Parent, true);
        SetPosition(position.X, position.Y);
        IsHidden = false;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);

        var etat = _etat;
        if (etat == default || _alpha <= 0.01f)
        {
            return;
        }

        var renderer = skin.Renderer;
        var maintenant = Timing.Global.MillisecondsUtc;

        var blanc = Texture("panneau_blanc.png");

        // Panneau — la nuit sombre, un mince filet, le bord de lueur à gauche, aux couleurs de l’état.
        var alpha = _alpha;
        var tendu = etat.Etat == RechercheEtat.Poursuite;
        var lueur = tendu
            ? Lerp(Rouge, Bleu, (MathF.Sin(maintenant / 90f) + 1f) / 2f)
            : etat.Etat is RechercheEtat.Arrete or RechercheEtat.Note ? Rouge :
            Bleu;

        Draw(renderer, blanc, 0, 0, Largeur, Hauteur, WithAlpha(Nuit, alpha));
        Draw(renderer, blanc, 0, 0, Largeur, 1, WithAlpha(Filet, alpha));
        Draw(renderer, blanc, 0, Hauteur - 1, Largeur, 1, WithAlpha(Filet, alpha));
        Draw(renderer, blanc, Largeur - 1, 0, 1, Hauteur, WithAlpha(Filet, alpha));
        Draw(renderer, blanc, 0, 0, 3, Hauteur, WithAlpha(lueur, alpha));

        // Tête — le titre, et ses trois insignes à droite : autant de crans atteints, du plus bas au plus haut.
        TextLeft(
            renderer,
            StrongFont,
            11,
            Strings.Recherche.Titre,
            12,
            4,
            18,
            WithAlpha(Bleu, alpha)
        );

        for (var i = 0; i < 3; i++)
        {
            // Badge i counts as reached once Cran exceeds i; Cran 2 lights the yellow and orange
            // badges.
            var atteint = etat.Cran > i;
            var fonce = atteint ? i switch
            {
                0 => Jaune,
                1 => Orange,
                _ => Rouge,
            } : BleuSombre;

            var couleur = fonce;

            // L’insigne du cran en tête pulse tant que la chasse dure.
            if (atteint && tendu && i == etat.Cran - 1)
            {
                couleur = Lerp(couleur, White, (MathF.Sin(maintenant / 110f) + 1f) / 4f);
            }

            // Badges sit 20 px apart, with the last one at x 244.
            Insigne(renderer, blanc, 244 - (2 - i) * 20, 5, WithAlpha(couleur, alpha));
        }

        // La chaleur proprement dite : un ruban bleu nuit, puis la couleur du cran par-dessus.
        Draw(renderer, blanc, 12, 26, 238, 8, WithAlpha(BleuSombre, alpha));
        // Maps displayed heat 0–100 onto the 238-pixel track (Largeur − 24); e.g. 50 heat gives
        // 119 px, and values outside 0–100 are clamped so the fill never leaves the track.
        var progression = (int)Math.Round((Largeur - 24) * Math.Clamp(_affichee / 100f, 0f, 1f));
        var couleurJauge = etat.Cran switch
        {
            >= 3 => Rouge,
            2 => Orange,
            1 => Jaune,
            _ => Bleu,
        };

        if (progression > 0)
        {
            Draw(renderer, blanc, 12, 26, progression, 8, WithAlpha(couleurJauge, alpha));
            Draw(renderer, blanc, 12, 26, progression, 2, WithAlpha(Lerp(couleurJauge, White, 0.45f), alpha));
        }

        // Les seuils des crans, marqués sur la jauge.
        foreach (var cran in Options.Instance.Recherche.Crans ?? [])
        {
            // Threshold marks use the same 0–100 scale and clamp as the fill, so a mark at 50
            // lines up with half-filled heat.
            var x = 12 + (int)Math.Round((Largeur - 24) * Math.Clamp(cran / 100f, 0f, 1f));
            Draw(renderer, blanc, x, 24, 1, 12, WithAlpha(Filet, alpha));
        }

        // Les gains récents remontent au-dessus de la jauge et s’effacent.
        for (var i = Gains.Count - 1; i >= 0; i--)
        {
            var (delta, a) = Gains[i];
            var age = maintenant - a;
            // A gain lives 1400 ms; at age 700, f is 0.5, the label has risen 9 px and its opacity
            // is 0.75 of the panel's.
            if (age > 1400)
            {
                Gains.RemoveAt(i);
                continue;
            }

            var f = age / 1400f;
            // Rounds the gain but shows at least +1, so a gain of 0.3 still reads "+1".
            var texte = $"+{Math.Max(1, (int)MathF.Round(delta))}";
            // Keeps the label over the gauge's fill end, clamped between 12 and 214 px of
            // progress, then shifted 8 px left to roughly centre it.
            var x = 12 + Math.Clamp(progression, 12, Largeur - 24 - 12) - 8;
            Text(
                renderer,
                StrongFont,
                12,
                texte,
                x,
                12 - (int)(f * 18),
                WithAlpha(GoldLight, alpha * (1 - (f * f)))
            );
        }

        // La phrase au-dessous : ce que les gendarmes savent de l’affaire.
        var (phrase, teinte) = Phrase(etat);
        TextLeft(
            renderer,
            SmallFont,
            10,
            phrase,
            12,
            38,
            18,
            WithAlpha(teinte, alpha)
        );

        // Votre karma dans leur registre, avec son palier.
        var me = Globals.Me;

        if (me != default)
        {
            var tier = Options.Instance.Karma.TierOf(me.Karma);
            var signe = me.Karma > 0 ? $"+{me.Karma}" : me.Karma.ToString();
            var registre = Strings.Recherche.Karma.ToString(signe, KarmaDisplay.TierName(tier));
            TextLeft(
                renderer,
                SmallFont,
                9,
                registre,
                12,
                55,
                16,
                WithAlpha(Terne, alpha)
            );
        }
    }

    private static (string Texte, Color Teinte) Phrase(RecherchePacket etat)
    {
        // At least one onlooker is always counted, so the singular phrase is used even when no
        // witness is reported.
        var vus = Math.Max(etat.Temoins + _passants, 1);

        return etat.Etat switch
        {
            RechercheEtat.LveTot =>
                vus == 1
                    ? (Strings.Recherche.VuUn, White)
                    : (Strings.Recherche.Vu.ToString(vus), White),
            RechercheEtat.TemoinParti => (Strings.Recherche.TemoinParti, Jaune),
            RechercheEtat.PersonneVu => (Strings.Recherche.PersonneVu, Vert),
            RechercheEtat.Surveillance => (Strings.Recherche.Police, Bleu),
            RechercheEtat.Enquete => (Strings.Recherche.Enquete, Bleu),
            RechercheEtat.Poursuite => (Strings.Recherche.Poursuite, Rouge),
            RechercheEtat.Arrete => (
                etat.Montant > 0 ? Strings.Recherche.Amende.ToString(GalvoriaHud.Amount(etat.Montant)) : Strings.Recherche.AmendeVide, Rouge
            ),
            RechercheEtat.Note => (Strings.Recherche.Prison, Rouge),
            RechercheEtat.Semee => (Strings.Recherche.Semee, Vert),
            _ => (string.Empty, White),
        };
    }

    // L’insigne : un écusson qui s’effile vers le bas, barré d’une croix plus claire.
    private static void Insigne(Framework.Gwen.Renderer.Base renderer, IGameTexture blanc, int x, int y, Color couleur)
    {
        for (var ligne = 0; ligne < 16; ligne++)
        {
            // Rows 0–8 are 14 px wide, then narrow by 2 px per row, down to 0 at row 15, where the
            // loop stops.
            var largeur = ligne < 9 ? 14 : 14 - (ligne - 8) * 2;
            if (largeur <= 0)
            {
                break;
            }

            // Each row is centred within the 14-px badge width.
            Draw(renderer, blanc, x + (14 - largeur) / 2, y + ligne, largeur, 1, couleur);
        }

        var clair = Lerp(couleur, White, 0.55f);
        Draw(renderer, blanc, x + 6, y + 3, 2, 8, clair);
        Draw(renderer, blanc, x + 3, y + 6, 8, 2, clair);
    }
}
