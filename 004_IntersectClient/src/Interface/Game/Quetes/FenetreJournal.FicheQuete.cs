/*
 * Draws the right-hand sheet of the journal for one quest entry, laying out blocks from top to
 * bottom: header chips with a step counter, title, one-line summary, description, a panel for the
 * current objective with its progress bar, the step timeline, the reward grid and, for a quest in
 * progress, the action buttons. A running y value carries each block's bottom edge to the next
 * one. The reward grid's height is measured before the steps are drawn, so the timeline knows
 * where it must stop. Each button's hit area is registered right after the button is drawn, under
 * the same key its hover check later reads.
 */
using System;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.GameObjects;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Models;
using static Intersect.Client.Interface.Game.Quetes.FenetreJournal.Genre;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Quetes;

/// <summary>
/// The journal. A sidebar of grouped quest lists on the left and a
/// billet on the right.
/// </summary>
internal sealed partial class FenetreJournal
{
    private void DessinerFicheQuete(
        Base renderer, Player me, Entree entree
    )
    {
        var quete = entree.Quete;

        var couleur = CouleurDe(entree);

        QuestTaskDescriptor? courante;
        int fait, total, index;
        // Only an in-progress entry asks where it stands. For the other states, a step index of -1
        // and zero counts keep the objective panel and the progress bar out.
        if (entree.Etat != Etat.EnCours)
        {
            courante = null;
            fait = 0;
            total = 0;
            index = -1;
        }
        else
        {
            (courante, fait, total, index) = OuEnEst(entree);
        }

        // The chip names the state for a quest not started or finished, and the genre otherwise. A
        // genre outside the three named ones falls to the side-quest label.
        var vitrine = entree.Etat switch
        {
            Etat.AFaire => Strings.QuestLog.ChipNotStarted.ToString(),
            Etat.Terminee => Strings.QuestLog.ChipCompleted.ToString(),
            _ => entree.Genre switch
            {
                Histoire => Strings.Journal.CatHistoire.ToString(),
                Enseignement => Strings.Journal.ChipEnseignement.ToString(),
                Quotidienne => Strings.Journal.ChipQuotidienne.ToString(),
                _ => Strings.Journal.ChipAnnexe.ToString(),
            },
        };

        // Only a story quest with a non-blank folder shows that folder, translated and
        // upper-cased. Every other case shows a dash.
        var dossier = entree.Genre == Histoire && quete.Folder?.Trim() is { Length: > 0 } f
            ? Localization.Traduction.Contenu(f).ToUpperInvariant()
            : "-";

        // Kept at least 1, so a quest with no tasks reads 0 / 1 or 1 / 1 rather than counting over
        // zero.
        var etapesTotal = Math.Max(1, quete.Tasks.Count);
        if (entree.Etat == Etat.EnCours)
        {
            // The shown step is one-based: index 2 of 5 tasks reads 3 / 5, and a negative index
            // still reads 1.
            Vitrine(
                renderer, couleur, vitrine, dossier,
                Strings.Journal.VitrineEtape,
                $"{Math.Max(0, index) + 1}", $"/ {etapesTotal}"
            );
        }
        else
        {
            // Outside progress, the counter reads every step for a finished quest and 0 for one
            // not started.
            Vitrine(
                renderer, couleur, vitrine, dossier,
                Strings.Journal.VitrineEtapes,
                entree.Etat == Etat.Terminee ? $"{etapesTotal}" : "0",
                $"/ {etapesTotal}"
            );
        }

        var x = _d.X(918f);
        var largeurTexte = _d.L(290f);
        var y = 216f;

        // The title takes at most two lines, and each line moves y down 28.
        var titreLignes = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(27f),
            quete.Name, largeurTexte, 2
        );
        foreach (var ligne in titreLignes)
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Heavy, Pt(27f), ligne,
                x, _d.Y(y), A(TechniqueArt.Text)
            );
            y += 28f;
        }

        // Resume, in one line under the title.
        y -= 6f;
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Body, Pt(13f),
            TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), SousTitreDe(entree), largeurTexte, 1)
                .FirstOrDefault(),
            x, _d.Y(y), A(TechniqueArt.Dim)
        );
        y += 22f;

        // An in-progress quest falls back to its start text when its in-progress text is blank.
        var description = entree.Etat switch
        {
            Etat.AFaire => quete.BeforeDescription,
            Etat.Terminee => quete.EndDescription,
            _ => string.IsNullOrWhiteSpace(quete.InProgressDescription)
                ? quete.StartDescription
                : quete.InProgressDescription,
        };
        // Five or more tasks cut the description to two lines, leaving room for the longer
        // timeline below.
        var dense = quete.Tasks.Count >= 5;
        var descLignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f),
            description?.Trim() ?? string.Empty, largeurTexte, dense ? 2 : 3
        );
        foreach (var ligne in descLignes)
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(13f), ligne,
                x, _d.Y(y), A(TechniqueArt.Soft)
            );
            y += 18f;
        }

        // The whereabouts of the current step.
        if (courante is not null)
        {
            y += 8f;
            y = Etiquette(renderer, Strings.QuestLog.Objective, y);

            var objectif = TechniqueArt.Wrap(
                renderer, TechniqueArt.Body, Pt(RailLeft),
                QuestTrackerPanel.ObjectiveOf(courante), largeurTexte - _d.L(EnteteHeight), 2
            );
            // The panel height grows with the objective lines: two lines with a counter give 10 +
            // 38 + 18 + 6 = 72.
            var hauteurPanneau = 10 + objectif.Count * 19 + (total > 0 ? 18 : 0) + 6;
            var panneau = _d.R(918f, y, 290f, hauteurPanneau);

            TechniqueArt.Fill(renderer, panneau, A(TechniqueArt.Ki, 0.07f));
            TechniqueArt.Outline(renderer, panneau, A(TechniqueArt.Ki, 0.45f));
            // A thin solid strip on the left edge, drawn over the faint fill and the outline.
            TechniqueArt.Fill(renderer,
                new Rectangle(panneau.X, panneau.Y, _d.L(3f), panneau.Height), A(TechniqueArt.Ki)
            );

            // The first objective line sits 19 below the panel top: the 10 of top padding plus 9.
            var yObjectif = y + 10 + 9f;
            foreach (var ligne in objectif)
            {
                TechniqueArt.TextMiddle(
                    renderer, TechniqueArt.Body, Pt(RailLeft), ligne,
                    panneau.X + _d.L(RailLeft), _d.Y(yObjectif), A(TechniqueArt.Text)
                );
                yObjectif += 19f;
            }

            if (total > 0)
            {
                var compteur = $"{fait} / {total}";
                // The counter is drawn first so its measured width can be taken off the bar, which
                // fills the space between the left rail and the counter.
                var largeurCompteur = TechniqueArt.TextRight(
                    renderer, TechniqueArt.Heavy, Pt(17f), compteur,
                    panneau.Right - _d.L(12f), _d.Y(yObjectif + 2f), A(TechniqueArt.Text)
                );
                var barre = new Rectangle(
                    panneau.X + _d.L(RailLeft), _d.Y(yObjectif + 2f) - Math.Max(2, _d.L(5f)) / 2,
                    panneau.Width - _d.L(RailLeft) - _d.L(12f) - largeurCompteur - _d.L(10f),
                    Math.Max(2, _d.L(5f))
                );
                TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
                // The filled share is clamped to 0..1: 3 of 4 on a 200-wide bar fills 150, and a
                // count above the total fills no more than the whole bar.
                var remplie = (int)Math.Round(barre.Width * Math.Clamp((double)fait / total, 0, 1));
                if (remplie > 0)
                {
                    TechniqueArt.FillHorizontal(
                        renderer,
                        new Rectangle(barre.X, barre.Y, remplie, barre.Height),
                        A(new Color(255, 184, 97, 15)), A(TechniqueArt.Ki), A(TechniqueArt.Gold)
                    );
                }
            }

            y += hauteurPanneau + 6;

            // These are the rewards of the current step alone. The quest's own rewards go to the
            // grid further down.
            var validation = QuestRewardText.Parts(courante.Rewards);
            if (validation.Count > 0)
            {
                var texte = Strings.QuestLog.StepReward.ToString(string.Join(" · ", validation));
                TechniqueArt.TextMiddle(
                    renderer, TechniqueArt.Body, Pt(12f),
                    TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), texte, largeurTexte, 1)
                        .FirstOrDefault(),
                    x, _d.Y(y + 6f), A(KiClair)
                );
                y += 18f;
            }
        }

        // The rewards block is the variable, the abandon button the
        // fixed anchor. The abandon button rides along when it is
        // there, and the steps give way to the block. The grid wraps
        // to as many rows as it needs.
        var abandonnable = entree.Etat == Etat.EnCours && quete.Quitable;
        // The bottom limit for the steps and rewards is the button bar top for a quest in
        // progress, 40 higher when the abandon button sits above it, and 688 otherwise.
        var bas = entree.Etat switch
        {
            Etat.EnCours => BoutonTop - (abandonnable ? 40 : 0),
            Etat.Terminee => 688f,
            _ => 688f,
        };

        var pastilles = Pastilles(renderer, quete.Rewards);
        // Each grid row costs 40, plus 18 for the heading. With bas at 688 and two rows, limite =
        // 688 - 12 - 98 - 8 = 570.
        var hauteurCartes = pastilles.Count == 0
            ? 0
            : 18 + LignesDePastilles(renderer, pastilles, largeurTexte) * 40;
        var limite = bas - 12f - hauteurCartes - (hauteurCartes > 0 ? 8 : 0);

        y += 10;
        // The step index passed down works like this: the task count marks every step done with
        // none current, and -1 marks none done and none current.
        y = DessinerEtapes(
            renderer, quete,
            entree.Etat == Etat.Terminee ? quete.Tasks.Count :
            entree.Etat == Etat.AFaire ? -1 : index,
            y, limite
        );

        if (pastilles.Count > 0)
        {
            // The rewards sit just under the limit computed above, or lower if the timeline and
            // its overflow line ran past it.
            var yRec = Math.Max(y + 8f, limite + 8f);
            yRec = Etiquette(renderer,
                entree.Etat == Etat.Terminee ? Strings.Journal.RecompensesRecues : Strings.QuestLog.Rewards,
                yRec);
            DessinerPastilles(renderer, pastilles, yRec, largeurTexte);
        }

        // Finished and not-started quests end with a note and get no buttons.
        if (entree.Etat == Etat.Terminee)
        {
            Note(renderer, Strings.Journal.NoteTerminee);
            return;
        }

        if (entree.Etat == Etat.AFaire)
        {
            Note(renderer, Strings.Journal.NoteAFaire);
            return;
        }

        if (abandonnable)
        {
            // A fixed rectangle just above the follow and pin bar, 298 wide like the two buttons
            // together.
            var rect = _d.R(
                914f, 640f, 298f, 32f
            );
            BoutonCreux(
                renderer, rect, Strings.Journal.BoutonAbandonQuete,
                "abandon", Rouge, actif: true
            );
            AddHit(rect, "abandon", () => DemanderAbandon(quete));
        }

        var guidee = QuestMarkers.GuidedQuest() == quete.Id;
        var histoire = TrackedQuests.IsStory(quete.Id);
        // One bar, two buttons.
        const float split = 145f;
        var suivre = _d.R(914f, BoutonTop, split + 18f, 40f);
        // Follow takes 145 + 18 = 163, an 8 gap follows, and pin takes 127, so the bar spans 298
        // from x 914 to 1212.
        var marquer = _d.R(914f + split + 18f + 8f, BoutonTop, split - 18f, 40f);

        BoutonCreux(
            renderer, suivre,
            guidee ? Strings.QuestTracker.Following : Strings.QuestTracker.Follow,
            "fleche", guidee ? KiClair : null, actif: true, picto: "losange"
        );
        AddHit(suivre, "fleche",
            () => Flecher(quete));
        if (IsHot("fleche"))
        {
            // When guided, the followed non-story quest gets the follow-back text, and any other
            // guided quest gets the plain following text.
            Etiqueter("fleche", suivre,
                guidee
                    ? TrackedQuests.Followed == quete.Id && !histoire
                        ? Strings.QuestTracker.FollowingBack.ToString()
                        : Strings.QuestTracker.Following.ToString()
                    : Strings.QuestTracker.Follow.ToString());
        }

        var ancree = TrackedQuests.IsPinned(quete.Id);
        // Pinning stays enabled when the quest is already pinned (so it can be unpinned), when it
        // is a story quest, or while the tracker still has room.
        var punaisable = ancree || histoire || !TrackedQuests.IsFull;

        BoutonCreux(renderer, marquer, ancree ? Strings.QuestLog.TrackUnpin
                : Strings.QuestLog.TrackTooltipPin, "suivi",
            actif: punaisable, picto: ancree ? "galvoria_epingle.png" : "galvoria_epingle_vide.png");
        // The id is copied into a local so the click handler captures only the id.
        var id = quete.Id;
        AddHit(marquer, "suivi", () => Punaiser(id));
        if (histoire || punaisable == false)
        {
            // A blocked pin says why, a story already pinned says what
            // it is.
            if (IsHot("suivi"))
            {
                Etiqueter("suivi", marquer, AidePunaise(id, ancree));
            }
        }
    }

    /// <summary>
    /// The steps of a quest, down the same timeline as a journal's:
    /// every step there is, so the player can see where along the
    /// chain they are. Done steps get a green diamond, the current one
    /// a ki diamond, the rest a hollow one and dim text.
    /// </summary>
    private float DessinerEtapes(
        Base renderer, QuestDescriptor quete, int courante, float y, float fin
    )
    {
        // An unbounded quest has no steps written down, so an empty
        // heading over nothing would look like a bug.
        if (quete.Tasks.Count == 0 || y + 34f > fin)
        {
            // 34 is the room for the heading and one step. With less room, the block is left out
            // and y comes back unchanged.
            return y;
        }

        y = Etiquette(renderer, Strings.Journal.Etapes, y);

        var ligneX = _d.X(918f);
        var largeurTexte = _d.L(272f);
        for (var i = 0; i < quete.Tasks.Count; i++)
        {
            var texte = TexteDEtape(quete.Tasks[i]);
            var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), texte, largeurTexte, 2);
            // Each step gets 17 per line plus 5, so a two-line step takes 39.
            var hauteur = lignes.Count * 17 + 5;

            var restantes = quete.Tasks.Count - i;
            // The first step that does not fit is replaced by a count of it and of the steps after
            // it, and drawing stops there.
            if (y + hauteur > fin && restantes > 0)
            {
                TechniqueArt.TextMiddle(
                    renderer, TechniqueArt.Body, Pt(12f),
                    Strings.Journal.EtapesEnPlus.ToString(restantes), ligneX + _d.L(18f), _d.Y(y + 8f), A(Muted)
                );
                return y + 18f;
            }

            // A negative index leaves every step undone. An index equal to the task count marks
            // every step done with none current.
            var fait = courante >= 0 && i < courante;
            var actuelle = i == courante;

            var taille = _d.L(10f);
            if (actuelle || fait)
            {
                DungeonHud.Diamond(
                    renderer, ligneX, _d.Y(y + 8f), taille,
                    A(fait ? TechniqueArt.Green : TechniqueArt.Ki)
                );
            }
            else
            {
                // The hollow diamond is a line-colored diamond with a smaller dark one drawn over
                // it, shifted right by the small size offset.
                DungeonHud.Diamond(renderer, ligneX, _d.Y(y + 8f), taille, A(TechniqueArt.Line2));
                DungeonHud.Diamond(
                    renderer, ligneX + Math.Max(1, _d.L(2f)), _d.Y(y + 8f),
                    taille - Math.Max(2, _d.L(4f)),
                    A(new Color(255, 14, 20, 33))
                );
            }

            // Done steps are dim, the current one uses the full text color, and later ones are
            // muted.
            var teinte = fait ? TechniqueArt.Dim : actuelle ? TechniqueArt.Text : Muted;
            var ligneY = y + 8f;
            foreach (var ligne in lignes)
            {
                TechniqueArt.TextMiddle(
                    renderer, TechniqueArt.Body, Pt(13f), ligne,
                    ligneX + _d.L(18f), _d.Y(ligneY), A(teinte)
                );
                ligneY += 17f;
            }

            y += hauteur;
        }

        // Returns the y below the last drawn step, which the caller uses to place the rewards.
        return y;
    }
}
