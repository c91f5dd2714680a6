/*
 * Draws the stats column and the life-and-ki column of the character screen, and builds the hover
 * tooltip for one stat. DessinerStats runs first: it draws the step selector through DessinerPas
 * and one cell per entry of StatsMontrees, each with a plus button from DessinerPlus. It returns
 * the hovered stat so the caller can pass it to DessinerInfobulleStat. Clicks are not handled
 * here: each button registers a hit zone with AddHit, and the stored action runs later. The step
 * pills write the shared _pas field, and the plus buttons read it when clicked to send an upgrade
 * request to the server.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>
/// Le personnage déplié : ses huit puissances de combat, leurs pas d'investissement, les apports
/// de l'équipement porté, la vie et le ki. Le jet d'essai s'affiche en aperçu.
/// </summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>
    /// Returns the stat whose row the mouse is over, or null when the screen is not hovered or the
    /// pointer is outside every row.
    /// </summary>
    private System.Nullable<Stat> DessinerStats(Framework.Gwen.Renderer.Base renderer, Entities.Player me)
    {
        Panel(renderer, _d.R(540f, 96f, 568f, 774f));
        var points = me.StatPoints;
        // With no unspent points, the heading shows the no-points text in the dim colour instead
        // of a count in gold.
        Heading(renderer, 558f, 108f, 532f, Strings.Character.StatsHeading, points > 0 ? Strings.Character.PointsToSpend.ToString(points) : Strings.Character.NoPoints.ToString(), points > 0 ? TechniqueArt.Gold : TechniqueArt.Dim);

        // L'essai en cours, s'il y en a un : son aperçu au-dessus de la rangée.
        var essai = _essai;
        if (essai != null)
        {
            // The preview string is formatted with a control character as its placeholder and then
            // split on it. The trial's name can then be drawn between the two halves in the label
            // font. If the text has no placeholder, only the first half and the name are drawn.
            var aperçu = Strings.Personnage.PreviewGaps.ToString("\u0001").Split('\u0001');
            var x = _d.X(558f);
            var ligne = _d.Y(143f);
            x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), aperçu[0], x, ligne, A(TechniqueArt.Soft));
            x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), essai.Name, x, ligne, A(TechniqueArt.Text));
            // A second half exists only when the placeholder was followed by text or sat in the
            // middle of the string.
            if (aperçu.Length > 1)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), aperçu[1], x, ligne, A(TechniqueArt.Soft));
            }
        }

        DessinerPas(renderer, points);

        // Stays null unless a row below is hovered; the rows are 138 apart and 129 tall, so at
        // most one can match.
        System.Nullable<Stat> detail = default(System.Nullable<Stat>);
        var souris = LocalMouse();
        // One shared scale for every bar: the highest shown stat, but never below 60. With stats
        // of 40 and 25, the scale stays 60 and the 40 bar fills two thirds.
        var echelle = Math.Max(60, StatsMontrees.Max(stat => me.Stat[(int)stat]));
        for (var i = 0; i < StatsMontrees.Length; i++)
        {
            var cle = StatsMontrees[i];
            // Rows sit 138 units apart from y = 168, so the third row (i = 2) starts at 444.
            var y = 168f + i * 138f;
            var rang = _d.R(GrilleX, y, 536f, 129f);
            var teinte = CouleurStat(cle);
            var total = me.Stat[(int)cle];
            var part = _avant.Stats[(int)cle];
            // Hover needs both the screen-level IsHovered flag and the pointer inside this row's
            // rectangle.
            var survole = IsHovered && rang.Contains(souris.X, souris.Y);

            // La cellule : le fond chanfreiné, un voile teinté qui s'efface sur ses
            // trois cinquièmes, puis le liseré.
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", rang, A(new Intersect.Color(225, 12, 17, 28)), 10);
            // The tinted veil covers the left three fifths of the cell, inset by one unit, and
            // fades from 0.13 (0.2 when hovered) to transparent.
            TechniqueArt.FillHorizontal(renderer, new Framework.GenericClasses.Rectangle(rang.X + 1, rang.Y + 1, rang.Width * 3 / 5, rang.Height - 2), A(teinte, survole ? 0.2f : 0.13f), A(teinte, 0.05f), A(teinte, 0f));
            TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", rang, A(survole ? TechniqueArt.Alpha(teinte, 0.8f) : TechniqueArt.Line), 10);

            DrawHexEmblem(renderer, _d.R(570f, y + 24.5f, 72f, 80f), null, GlypheStat(cle), teinte, 0.62f);
            // The stat name is taken from the item-description strings, then stripped of a
            // trailing colon and spaces and upper-cased for the title.
            var titre = Texte(Strings.ItemDescription.Stats, (int)cle).TrimEnd(' ', ':').ToUpperInvariant();
            var mesure = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(30f), titre);
            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(30f), titre, _d.X(658f), _d.Y(y + 34f) - mesure.Y / 2, new TechniqueArt.Stops(TechniqueArt.White, 0.35f, TechniqueArt.Mix(teinte, TechniqueArt.White, 0.6f), 0.7f, teinte), _fade, true);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), Texte(Strings.Character.StatRoles, (int)cle), _d.X(658f), _d.Y(y + TailleCase), A(TechniqueArt.Mix(teinte, TechniqueArt.White, 0.55f)));

            // Le total, l'apport à part, la description, le pas, la barre propre.
            var valeur = total.ToString(CultureInfo.InvariantCulture);
            var mesureValeur = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(50f), valeur);
            TechniqueArt.Glow(renderer, _d.X(1006f) - mesureValeur.X / 2f, _d.Y(y + 44f), _d.L(34f), A(teinte, 0.16f), true);
            TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(50f), valeur, _d.X(1006f) - mesureValeur.X, _d.Y(y + 44f) - mesureValeur.Y / 2, A(TechniqueArt.Text));
            // part2 holds the value TextRight returns, which the next line subtracts as the width
            // of the share text.
            var part2 = part != 0 ? TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12.5f), Strings.Character.EquipmentShare.ToString(part), _d.X(1006f), _d.Y(y + 84f), A(TechniqueArt.Cyan)) : TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12.5f), Strings.Personnage.NoEquipmentShare, _d.X(1006f), _d.Y(y + 84f), A(TechniqueArt.Dim));
            // The description wraps to the narrower of the GrilleY width and the space between x =
            // 658 and the share text, less a 16-unit gap. This keeps the two texts from
            // overlapping.
            var largeurTexte = System.Math.Min(_d.L(GrilleY), _d.X(1006f) - part2 - _d.L(16f) - _d.X(658f));
            var lignes = Details ? TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Texte(Strings.Character.StatDescriptions, (int)cle), largeurTexte, 3) : new System.Collections.Generic.List<string>();
            float pas;
            int depuis;
            // Up to two lines use a 17-unit pitch from y + 84. Three lines tighten to 14 from y +
            // 77, so they sit at 77, 91 and 105. When Details is off the list is empty and nothing
            // is drawn.
            if (lignes.Count <= 2)
            {
                pas = 17f;
                depuis = 84;
            }
            else
            {
                pas = 14f;
                depuis = 77;
            }
            for (var ligne = 0; ligne < lignes.Count; ligne++)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), lignes[ligne], _d.X(658f), _d.Y(y + depuis + ligne * pas), A(TechniqueArt.Dim));
            }

            // A non-zero gap from EcartStat is shown with its sign, green when positive and red
            // when negative, at the right edge under the share text.
            var ecart = EcartStat(cle);
            if (ecart != 0)
            {
                TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), Signe(ecart, false), _d.X(1006f), _d.Y(y + 103f), A(ecart > 0 ? TechniqueArt.Green : TechniqueArt.Red));
            }

            var piste = _d.R(658f, y + 113f, 348f, 4f);
            TechniqueArt.Fill(renderer, piste, A(new Intersect.Color(255, 7, 10, 18)));

            // La barre porte le total dont l'apport est exclu : elle lit l'acquis à part.
            var fût = System.Math.Max(0, total - System.Math.Max(0, part));
            // The solid bar holds only the total minus a positive equipment share; a negative
            // share counts as zero. With total 90, share 20, scale 120 and a 348-wide track, the
            // solid part is 348 × 70/120 = 203 and the share adds 58.
            var pleine = (int)(piste.Width * System.Math.Clamp(fût / (float)echelle, 0f, 1f));
            // Each fraction is clamped to 0–1, so a stat above the scale cannot overflow the
            // track.
            var apport = (int)(piste.Width * System.Math.Clamp(System.Math.Max(0, part) / (float)echelle, 0f, 1f));
            if (pleine > 0)
            {
                TechniqueArt.FillHorizontal(renderer, new Framework.GenericClasses.Rectangle(piste.X, piste.Y, pleine, piste.Height), A(TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.4f)), A(TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.7f)), A(teinte));
            }
            if (apport > 0)
            {
                // The cyan share starts where the solid bar ends and is cut to the track width
                // left over, so together they never pass the track's right end.
                TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(piste.X + pleine, piste.Y, System.Math.Min(apport, piste.Width - pleine), piste.Height), A(TechniqueArt.Cyan, 0.85f));
            }

            // The plus button is live only while points remain and the total is below the
            // configured MaxStat.
            DessinerPlus(renderer, cle, i, y, points > 0 && total < Options.Instance.Player.MaxStat);
            if (survole)
            {
                // Hover is checked after the row is fully drawn, so the returned stat always
                // matches a row drawn in this frame.
                detail = new Stat?(cle);
            }
        }
        return detail;
    }

    /// <summary>
    /// Draws one pill per step amount in Pas, labelled in order as one, five and max, plus the step
    /// caption to their left. The caption is dim when no points remain.
    /// </summary>
    private void DessinerPas(Framework.Gwen.Renderer.Base renderer, int points)
    {
        var libelles = new[] { Strings.Character.StatStepOne, Strings.Character.StatStepFive, Strings.Character.StatStepMax };
        var ligne = _d.Y(143f);
        for (var i = 0; i < PersonnageScreen.Pas.Length; i++)
        {
            // Pills are spaced 62 units apart starting at x = 912, each 54 wide and 26 tall.
            var pastille = _d.R(912 + i * 62, 130f, 54f, 26f);

            var marge = _d.L(3.5f);
            // The hit and image zone is widened by 3.5 units on each side horizontally, so the gap
            // between pills shrinks.
            var zone = new Framework.GenericClasses.Rectangle(pastille.X - marge, pastille.Y, pastille.Width + marge * 2, pastille.Height);
            var montant = PersonnageScreen.Pas[i];
            // The active pill is the one whose amount equals _pas; the hover look is shown only on
            // inactive pills.
            var actif = _pas == montant;
            var cle = "pas:" + i;
            var survole = IsHot(cle);
            if (actif)
            {
                TechniqueArt.Image(renderer, "tech_pip.png", zone, A(TechniqueArt.Mix(TechniqueArt.Ki, TechniqueArt.Black, 0.55f)));
                TechniqueArt.Image(renderer, "tech_pip_haut.png", zone, A(TechniqueArt.Mix(TechniqueArt.Ki, TechniqueArt.White, 0.85f)));
                TechniqueArt.Image(renderer, "tech_pip_bord.png", zone, A(TechniqueArt.Mix(TechniqueArt.Ki, TechniqueArt.White, 0.8f)));
            }
            else
            {
                TechniqueArt.Image(renderer, "tech_pip.png", zone, A(new Intersect.Color(255, 8, 12, 21)));
                TechniqueArt.Image(renderer, "tech_pip_bord.png", zone, A(survole ? TechniqueArt.Soft : TechniqueArt.Line2));
            }
            var libelle = libelles[i];
            var mesure = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(15f), libelle);
            TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(15f), libelle, pastille.X + (pastille.Width - mesure.X) / 2, pastille.Y + (pastille.Height - mesure.Y) / 2, A(actif ? new Intersect.Color(255, 20, 10, 2) : (survole ? TechniqueArt.Text : TechniqueArt.Dim)));
            var montantDansClosure = montant;
            // Clicking stores this pill's amount in _pas, which later plus-button clicks send with
            // the upgrade.
            AddHit(zone, cle, () => _pas = montantDansClosure);
        }
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12f), Strings.Character.StepLabel.ToString().ToUpperInvariant(), _d.X(898f), ligne, _d.Em(0.2f, 12f), A(points > 0 ? TechniqueArt.Soft : TechniqueArt.Dim));
    }

    /// <summary>
    /// Draws the plus button for one row at 41.5 units below the row top. When possible is false it
    /// is a greyed button with no hit zone, so it cannot be clicked.
    /// </summary>
    private void DessinerPlus(Framework.Gwen.Renderer.Base renderer, Stat stat, int index, float haut, bool possible)
    {
        var pastille = _d.R(1022f, haut + 41.5f, 54f, 46f);
        var marge = _d.L(6f);
        var zone = new Framework.GenericClasses.Rectangle(pastille.X - marge, pastille.Y, pastille.Width + marge * 2, pastille.Height);
        var cle = "plus:" + index;
        // Hover only counts when the button is usable; a disabled button never lights up.
        var survole = possible && IsHot(cle);
        if (possible)
        {
            TechniqueArt.GlowRect(renderer, new Framework.GenericClasses.Rectangle(zone.X - _d.L(14f), zone.Y - _d.L(14f), zone.Width + _d.L(28f), zone.Height + _d.L(28f)), A(new Intersect.Color(255, 255, 170, 60), survole ? 0.7f : 0.35f), false, "tech_lueur.png");
            TechniqueArt.Image(renderer, "tech_pip.png", zone, A(survole ? new Intersect.Color(255, 255, 170, 56) : new Intersect.Color(255, 255, 138, 26)));
            TechniqueArt.Image(renderer, "tech_pip_haut.png", zone, A(new Intersect.Color(255, 255, 241, 192)));
        }
        else
        {
            TechniqueArt.Image(renderer, "tech_pip.png", zone, A(new Intersect.Color(255, 18, 24, 40)));
            TechniqueArt.Image(renderer, "tech_pip_bord.png", zone, A(TechniqueArt.Line2));
        }
        var symbole = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(30f), "+");
        TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(30f), "+", pastille.X + (pastille.Width - symbole.X) / 2, pastille.Y + (pastille.Height - symbole.Y) / 2, A(possible ? new Intersect.Color(255, 20, 10, 2) : TechniqueArt.Dim));
        if (possible)
        {
            var statDansClosure = (byte)stat;
            // The stat is captured as a byte, but _pas is read when the click happens. The step
            // selected at click time is sent, not the one at draw time.
            AddHit(zone, cle, () => PacketSender.SendUpgradeStat(statDansClosure, _pas));
        }
    }

    /// <summary>
    /// Draws the tooltip card for the stat returned by DessinerStats; a null stat draws nothing.
    /// </summary>
    private void DessinerInfobulleStat(Framework.Gwen.Renderer.Base renderer, System.Nullable<Stat> stat)
    {
        if (stat != null)
        {
            var detail = stat.GetValueOrDefault();
            var index = (int)detail;
            var teinte = CouleurStat(detail);
            var largeur = _d.L(320f);
            var texte = largeur - _d.L(24f);
            var description = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), Texte(Strings.Character.StatDescriptions, index), texte, 4);

            // Each '|'-separated entry of the stat's detail text is split at its first '=' into a
            // name and a value, both trimmed. An entry without '=' becomes a name with an empty
            // value, and empty entries are dropped.
            var montants = Texte(Strings.Character.StatDetails, index).Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Select(detail => { var separateur = detail.IndexOf('='); return separateur < 0 ? (detail, string.Empty) : (detail[..separateur].Trim(), detail[(separateur + 1)..].Trim()); }).ToList();
            // Height is 52 for the header, plus 16 per description line, plus 14 and 18 per amount
            // when there are amounts, plus 10. Two lines and three amounts give 52 + 32 + 14 + 54
            // + 10 = 162.
            var haut = _d.L(52f) + description.Count * _d.L(16f) + (montants.Count > 0 ? _d.L(14f) + montants.Count * _d.L(18f) : 0) + _d.L(10f);
            var cellule = System.Array.IndexOf(StatsMontrees, detail);
            // The card lines up with its row's top but is clamped between y = 100 and 866 minus
            // its height. A stat missing from StatsMontrees gets index −1 and is pushed down to
            // 100.
            var y = System.Math.Clamp(_d.Y(168f + cellule * 138f), _d.Y(100f), _d.Y(866f) - haut);
            var carte = new Framework.GenericClasses.Rectangle(_d.X(1116f), y, largeur, haut);
            TechniqueArt.Fill(renderer, carte, A(new Intersect.Color(248, 6, 8, 14)));
            TechniqueArt.Outline(renderer, carte, A(TechniqueArt.Alpha(teinte, 0.6f)), 1);
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(carte.X, carte.Y, System.Math.Max(2, _d.L(3f)), carte.Height), A(teinte));
            var x = carte.X + _d.L(14f);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(15f), Texte(Strings.ItemDescription.Stats, index).TrimEnd(' ', ':'), x, carte.Y + _d.L(17f), A(TechniqueArt.Text));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Texte(Strings.Character.StatRoles, index), x, carte.Y + _d.L(35f), A(TechniqueArt.Mix(teinte, TechniqueArt.White, 0.55f)));
            var ligne = carte.Y + _d.L(52f);
            foreach (var ligne2 in description)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), ligne2, x, ligne + _d.L(8f), A(TechniqueArt.Soft));
                ligne += _d.L(16f);
            }
            // With no amounts, the divider and value list are skipped; the height above already
            // left out their space.
            if (montants.Count == 0)
            {
                return;
            }
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(x, ligne + _d.L(6f), texte, 1), A(TechniqueArt.White, 0.08f));
            ligne += _d.L(14f);
            foreach (var (nom, valeur) in montants)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), nom, x, ligne + _d.L(9f), A(TechniqueArt.Soft));
                TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12f), valeur, x + texte, ligne + _d.L(9f), A(TechniqueArt.Text));
                ligne += _d.L(18f);
            }
        }
    }

    /// <summary>
    /// Fills the right panel: the life-and-ki heading, then the vitals, the bonuses and the forms,
    /// in that drawing order.
    /// </summary>
    private void DessinerColonneDroite(Framework.Gwen.Renderer.Base renderer, Entities.Player me, long now)
    {
        Panel(renderer, _d.R(1128f, 96f, 440f, 774f));
        Heading(renderer, 1146f, 108f, 404f, Strings.Character.LifeAndKi, null, null);
        DessinerVitaux(renderer, me, now);
        DessinerBonus(renderer);
        DessinerFormes(renderer, me);
    }

    /// <summary>
    /// Draws health and ki side by side, 210 units apart. Each has a label, a current-over-max
    /// readout and a slanted gradient bar.
    /// </summary>
    private void DessinerVitaux(Framework.Gwen.Renderer.Base renderer, Entities.Player me, long now)
    {
        var vitaux = new ValueTuple<string, Intersect.Color, Intersect.Color>[] { new ValueTuple<string, Intersect.Color, Intersect.Color>(Strings.Personnage.Health, new Intersect.Color(255, 255, 132, 104), new Intersect.Color(255, 150, 20, 38)), new ValueTuple<string, Intersect.Color, Intersect.Color>(Strings.Personnage.Ki, new Intersect.Color(255, 170, 216, 255), new Intersect.Color(255, 30, 62, 184)) };
        for (var index = 0; index < vitaux.Length; index++)
        {
            var (libellé, haut, bas) = vitaux[index];
            var colonne = FicheX + index * 210f;
            var champ = _d.Y(150f);
            // The loop index doubles as the position in me.Vital and me.MaxVital. A missing entry
            // reads as 0 current.
            var vital = index < me.Vital.Length ? (long)me.Vital[index] : 0L;
            // The maximum is floored at 1, so the fill ratio below never divides by zero.
            var max = System.Math.Max(1L, index < me.MaxVital.Length ? (long)me.MaxVital[index] : 1L);
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), libellé.ToUpperInvariant(), _d.X(colonne), champ, _d.Em(0.18f, 12f), A(TechniqueArt.Soft));
            var fraction = "/ " + GalvoriaHud.Amount(max);
            var largeurFraction = TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(13f), fraction, _d.X(colonne + 194f), champ + _d.L(3f), A(TechniqueArt.Dim));
            var valeur = GalvoriaHud.Amount(vital);
            var mesureValeur = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(26f), valeur);
            // The current value is right-aligned so that it ends 6 units left of the "/ max" text,
            // whatever that text's width.
            TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(26f), valeur, _d.X(colonne + 194f) - largeurFraction - _d.L(6f) - mesureValeur.X, champ - mesureValeur.Y / 2, A(TechniqueArt.Text));

            // La barre biseautée, dégradée aux teintes du vital, et ses deux arêtes.
            var piste = _d.R(colonne, 166f, 194f, 18f);
            var pente = _d.L(9f);
            var part = System.Math.Clamp(vital / (float)max, 0f, 1f);
            // The bar is drawn one pixel row at a time. Each row is shifted by the slope, so the
            // left edge runs from X + 9 at the top to X at the bottom and the right edge from
            // Right to Right − 9.
            for (var rangée = 0; rangée < piste.Height; rangée++)
            {
                var fond = rangée / (float)System.Math.Max(1, piste.Height - 1);
                // fond goes from 0 on the first row to 1 on the last; the Max(1, …) keeps a
                // one-row bar from dividing by zero.
                var gauche = piste.X + pente * (1f - fond);
                var droite = piste.Right - pente * fond;
                HudShapes.Span(renderer, gauche, droite, piste.Y + rangée, 1, A(new Intersect.Color(255, 7, 10, 18)), false);
                // The fill covers the same fraction of every row's span, and its colour blends
                // from the top shade to the bottom shade. At 750 of 1000 each row is filled three
                // quarters along its own slanted width.
                var haut2 = gauche + (droite - gauche) * part;
                HudShapes.Span(renderer, gauche, haut2, piste.Y + rangée, 1, A(GalvoriaHud.Lerp(haut, bas, fond)), false);
            }
            // The top and bottom edge lines follow the slant: the top one starts 9 units in from
            // the left, and the bottom one stops 9 units short of the right.
            HudShapes.Span(renderer, piste.X + pente, piste.Right, piste.Y, 1, A(TechniqueArt.Line2), false);
            HudShapes.Span(renderer, piste.X, piste.Right - pente, piste.Bottom - 1, 1, A(TechniqueArt.Line2), false);
        }
    }
}
