/*
 * Draws three parts of the quest journal's side rail. DessinerHistoire draws the story card:
 * chapter title, chapter subtitle, the quest's rank, a progress bar, the next objective and a pin.
 * DessinerCategories lists the category tabs and draws each one through DessinerCategorie.
 * DessinerAEcran draws the on-screen tracking summary from the bottom of the body upward. Clicks
 * come back through AddHit callbacks, hover state through IsHot under the same string keys, and
 * the selected tab through _categorie and ChoisirCategorie.
 */
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.GameObjects;
using TechniqueArt = Intersect.Client.Interface.Game.Techniques.TechniqueArt;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Quetes;

internal sealed partial class FenetreJournal : FenetreCharte
{
    /// <summary>
    ///     Encart « Histoire » en tête du rail : titre du chapitre en cours, sous-titre du chapitre, rang
    ///     de la quête dans le chapitre, barre d'avancée et prochaine étape. Un clic sur l'encart ouvre la
    ///     quête dans l'onglet « En cours » ; la punaise montre ou retire l'histoire du suivi à l'écran.
    ///     Sans quête d'histoire, l'encart annonce la fin de l'histoire.
    /// </summary>
    private void DessinerHistoire(Renderer renderer, Player me)
    {
        var band = _d.R(15f, 59f, 230f, 155f);
        TechniqueArt.FillHorizontal(renderer, band, A(TechniqueArt.Gold, 0.13f), A(TechniqueArt.Gold, 0.05f), A(TechniqueArt.Gold, 0f));
        TechniqueArt.Fill(renderer, new Rectangle(band.X, band.Y, _d.L(3f), band.Height), A(TechniqueArt.Gold));
        TechniqueArt.Fill(renderer, new Rectangle(band.X, band.Bottom, band.Width, 1), A(TechniqueArt.Line));

        // Vitrine de l'emblème.
        var vitrine = _d.R(30f, VitrineTop, 48f, 48f);
        TechniqueArt.Fill(renderer, vitrine, A(Case));
        TechniqueArt.Outline(renderer, vitrine, A(TechniqueArt.Line2), 1);
        var embleme = _d.L(36f);
        Lisser("galvoria_embleme_quete.png", new Rectangle(vitrine.X + (vitrine.Width - embleme) / 2, vitrine.Y + (vitrine.Height - embleme) / 2, embleme, embleme), A(TechniqueArt.White));

        var retrait = _d.X(90f);
        var largeur = _d.X(230f) - retrait;
        // When the story quest id does not resolve, or resolves to a quest that is not a story
        // quest, only the heading and the end-of-story text are drawn. The method returns early,
        // so no click zone or pin is added in that case.
        if (!DatabaseObject<QuestDescriptor>.TryGet(Globals.StoryQuestId, out var quete) || !StoryThread.IsStoryQuest(quete))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(20f), Strings.Journal.CatHistoire.ToString().ToUpperInvariant(), retrait, _d.Y(84f), A(TechniqueArt.Text));
            var finY = 142f;
            // The end-of-story text wraps to at most three lines, each 16 units below the last,
            // starting at 142.
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), (string)Strings.Journal.CarteFin, _d.L(FiltresLargeur), 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), ligne, _d.X(30f), _d.Y(finY), A(TechniqueArt.Dim));
                finY += 16f;
            }

            return;
        }

        var folder = quete.Folder.Trim();
        var en = Localization.Traduction.Contenu(folder).ToUpperInvariant();
        // Ajuster receives the three candidate sizes 20, 17 and 15; the title is then cut to one
        // wrapped line at the chosen size.
        var tailleTitre = Ajuster(renderer, TechniqueArt.Heavy, en, largeur, 20f, 17f, 15f);
        // Titre du chapitre sur une seule ligne, à la plus grande taille qui tient.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, tailleTitre, TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, tailleTitre, en, largeur, 1).FirstOrDefault(), retrait, _d.Y(84f), A(TechniqueArt.Text));

        var y = 102f;
        // A null chapter title becomes an empty string. The subtitle wraps to at most two lines,
        // stepping 14 units from 102.
        foreach (var ligne in (TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), StoryThread.ChapterTitle(folder) ?? string.Empty, largeur, 2)))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, retrait, _d.Y(y), A(TechniqueArt.Dim));
            y += 14f;
        }

        // When RankOf has no answer, the rank shows as "1 / 1".
        var (rang, total) = StoryThread.RankOf(quete) ?? (1, 1);

        // Rang de la quête dans le chapitre.
        var rangY = _d.Y(145f);
        var rangX = _d.X(30f);
        // Each piece returns its drawn width, and rangX advances by it plus a gap, so the label,
        // the large rank number and "/ total" sit in one row.
        rangX += TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Journal.CarteQuete.ToString().ToUpperInvariant(), rangX, rangY + _d.L(5f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim)) + _d.L(8f);
        rangX += TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(34f), $"{rang}", rangX, rangY, A(TechniqueArt.Gold)) + _d.L(6f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), $"/ {total}", rangX, rangY + _d.L(5f), A(Muted));

        // Sibling quests are every quest whose trimmed folder matches this chapter's folder,
        // ignoring case.
        var frere = DatabaseObject<QuestDescriptor>.Lookup.Values.OfType<QuestDescriptor>().Where(autre => string.Equals(autre.Folder?.Trim(), folder, StringComparison.OrdinalIgnoreCase)).ToList();
        // A sibling counts as done only when its progress is completed with no current task.
        var promues = frere.Count(autre => me.QuestProgress.TryGetValue(autre.Id, out var avance) && avance.Completed && avance.TaskId == Guid.Empty);
        var powerLore = _d.R(30f, 170f, FiltresLargeur, 6f);
        TechniqueArt.Fill(renderer, powerLore, A(new Intersect.Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, powerLore, A(TechniqueArt.Line), 1);
        // The fill is the done fraction of the inner width, clamped to 0..1; Math.Max keeps the
        // divisor at least 1. For example, with a 200-wide bar and 5 of 8 done: 198 × 0.625 =
        // 123.75, which rounds to 124.
        var remplissage = (int)Math.Round((powerLore.Width - 2) * Math.Clamp(promues / (double)Math.Max(1, frere.Count), 0d, 1d));
        // Nothing is filled when no sibling is done.
        if (remplissage > 0)
        {
            TechniqueArt.FillHorizontal(renderer, new Rectangle(powerLore.X + 1, powerLore.Y + 1, remplissage, powerLore.Height - 2), A(new Intersect.Color(255, 184, 97, 15)), A(TechniqueArt.Ki), A(TechniqueArt.Gold));
        }

        string? objectif;
        // Tâche active s'il y en a une ; sinon le personnage à aller voir ; sinon l'invitation à chercher.
        if (me.QuestProgress.TryGetValue(quete.Id, out var progresHistoire) && progresHistoire.TaskId != Guid.Empty)
        {
            objectif = Strings.Journal.CarteSuite.ToString(QuestTrackerPanel.ObjectiveOf(quete.Tasks.FirstOrDefault(tache => tache.Id == progresHistoire.TaskId)));
        }
        else if (Globals.StoryGiver.Length > 0)
        {
            // The story place is appended after a separator only when it is not empty.
            objectif = Strings.Story.Talk.ToString(Globals.StoryGiver) + (Globals.StoryPlace.Length > 0 ? " · " + Globals.StoryPlace : "");
        }
        else
        {
            objectif = Strings.Story.Find;
        }

        var objectifY = powerLore.Bottom + _d.L(13f);
        // The objective wraps to at most two lines, starting 13 units below the progress bar.
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), objectif, _d.L(FiltresLargeur), 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), ligne, _d.X(30f), objectifY, A(TechniqueArt.Soft));
            objectifY += _d.L(16f);
        }

        // L'encart entier mène à la quête, dans l'onglet « En cours ».
        AddHit(band, "histoire", () =>
        {
            // The quest is selected with the "q:" key prefix before the tab switches, and
            // _vueAffichee is set to "-" after it.
            _choisie = $"q:{quete.Id}";
            ChoisirCategorie(Categorie.EnCours);
            _vueAffichee = "-";
        });

        // La punaise montre ou retire l'histoire du suivi à l'écran.
        var punaise = _d.R(204f, 132f, GroupeHauteur, GroupeHauteur);
        // The tracking state is read once and used both to draw the pin and to pick its help text.
        var integree = TrackedQuests.StoryShown;
        var hotPunaise = IsHot("punaise:histoire");
        DessinerPunaise(renderer, punaise, integree, hotPunaise);
        AddHit(punaise, "punaise:histoire", TrackedQuests.ToggleStory);
        if (hotPunaise)
        {
            // The help label is shown only while the pin is hovered.
            Etiqueter("punaise:histoire", punaise, AidePunaise(quete.Id, integree));
        }
    }

    /// <summary>
    ///     Onglets verticaux des catégories : « En cours », puis chaque catégorie non vide ou active,
    ///     et enfin la rubrique des quêtes terminées.
    /// </summary>
    private void DessinerCategories(Renderer renderer, float haut, float bas)
    {
        // "En cours" is always the first tab, whatever its count.
        var denree = new List<(Categorie categorie, string nom)> { (Categorie.EnCours, Strings.Journal.CatEnCours) };
        foreach (var (categorie, nom) in new[]
                 {
                     (Categorie.Histoire, Strings.Journal.CatHistoire),
                     (Categorie.Enseignements, Strings.Journal.CatEnseignements),
                     (Categorie.Annexes, Strings.Journal.CatAnnexes),
                     (Categorie.Quotidiennes, Strings.Journal.CatQuotidiennes),
                     (Categorie.Contrats, Strings.Journal.CatContrats),
                     (Categorie.AFaire, Strings.Journal.CatAFaire),
                 })
        {
            // A category appears when it has quests or is the current one, so the selected tab
            // stays visible even when its count falls to zero.
            if (Nombre(categorie) > 0 || _categorie == categorie)
            {
                denree.Add((categorie, nom));
            }
        }

        // The extra one accounts for the "Terminées" tab drawn after the loop.
        var n = denree.Count + 1;
        var y = haut + EnteteHeight + 8f;
        // The step shares the remaining height among all tabs, capped at 34. For example, 300
        // units of room for 5 tabs gives 60, which becomes 34; with 100 units it gives 20.
        var pas = Math.Min(34f, (bas - 10f - y - GroupeHauteur) / Math.Max(1, n));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Journal.CatEnCours.ToString().ToUpperInvariant(), _d.X(32f), _d.Y(haut + 19f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

        // x starts at the first tab's top and moves down by one step per tab.
        var x = y;
        foreach (var (categorie, nom) in denree)
        {
            DessinerCategorie(renderer, categorie, nom, x, pas);
            x += pas;
        }

        // La rubrique des quêtes terminées, sous le dernier onglet.
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Journal.RubriqueFini.ToString().ToUpperInvariant(), _d.X(32f), _d.Y(x + 12f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
        // The finished-quests tab is pushed down by GroupeHauteur to leave room for its heading
        // above.
        DessinerCategorie(renderer, Categorie.Terminees, Strings.Journal.CatTerminees, x + GroupeHauteur, pas);
    }

    /// <summary>Un onglet de catégorie : son rectangle cliquable, l'état survolé/actif, l'icône, le nom et le compteur.</summary>
    private void DessinerCategorie(Renderer renderer, Categorie categorie, string nom, float y, float pas)
    {
        var cadre = _d.R(EnteteHeight, y, 212f, pas - 2f);
        var key = $"categorie:{categorie}";
        // No tab looks active while a search text is entered.
        var active = _requete.Length == 0 && _categorie == categorie;
        var hot = IsHot(key);
        if (active)
        {
            TechniqueArt.Fill(renderer, cadre, A(TechniqueArt.White, 0.05f));
            TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Line2), 1);
        }
        else if (hot)
        {
            TechniqueArt.Fill(renderer, cadre, A(TechniqueArt.White, 0.03f));
        }

        var glyphe = _d.L(16f);
        var icone = new Rectangle(cadre.X + _d.L(10f), cadre.Y + (cadre.Height - glyphe) / 2, glyphe, glyphe);
        // Teinte du glyphe : vive sur l'onglet actif, adoucie au survol, terne sinon.
        var teinte = A(active ? TechniqueArt.Ki : hot ? TechniqueArt.Soft : TechniqueArt.Dim);
        switch (categorie)
        {
            case Categorie.EnCours:
                Lisser("inv_glyphe_tout.png", icone, teinte);
                break;
            case Categorie.Contrats:
                GlypheCible(renderer, icone, teinte);
                break;
            case Categorie.Terminees:
                Lisser("galvoria_suivi_coche.png", icone, teinte);
                break;
            default:
                // Every other category uses the diamond glyph; its last argument is true only for
                // Histoire.
                GlypheLosange(renderer, icone, teinte, categorie == Categorie.Histoire);
                break;
        }

        var ligneY = cadre.Y + cadre.Height / 2;
        var compteX = cadre.Right - _d.L(10f);
        // The counter is drawn first because its returned width limits the space left for the
        // name.
        var chiffre = TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(13f), $"{Nombre(categorie)}", compteX, ligneY, A(Muted));
        // Place restante pour le nom, entre l'icône et le compteur.
        var texteLargeur = cadre.Width - _d.L(36f) - _d.L(10f) - chiffre - _d.L(8f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(15f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(15f), nom, texteLargeur, 1).FirstOrDefault(), cadre.X + _d.L(36f), ligneY,
            A(active ? TechniqueArt.Text : TechniqueArt.Soft));

        // Clicking a tab selects its category through the same key that IsHot checks.
        AddHit(cadre, key, () => ChoisirCategorie(categorie));
    }

    /// <summary>
    ///     Le suivi à l'écran, au bas du rail : l'histoire, les quêtes épinglées et les contrats,
    ///     suivis d'une aide. Rend le haut du bloc.
    /// </summary>
    private float DessinerAEcran(Renderer renderer)
    {
        // The story line is shown only when the story quest id resolves to a quest that is a story
        // quest.
        var histoire = DatabaseObject<QuestDescriptor>.TryGet(Globals.StoryQuestId, out var enCours) && StoryThread.IsStoryQuest(enCours) ? enCours : null;
        // Pinned ids are kept only when they are not the story quest and still resolve to a quest;
        // their names are collected for display.
        var traquees = TrackedQuests.Pinned.Where(id => !TrackedQuests.IsStory(id)).Select(id =>
        {
            return DatabaseObject<QuestDescriptor>.TryGet(id, out var quete) ? quete.Name : null;
        }).Where(nom => nom != null).Cast<string>().ToList();
        var contrats = _entrees.Count(entree => entree.EstUnContrat);
        var aide = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Journal.AEcranAide.ToString(5), _d.L(204f), 2);

        // One row each for the story, every pinned quest and the contracts summary.
        var bloc = (histoire is not null ? 1 : 0) + traquees.Count + (contrats > 0 ? 1 : 0);
        // The height comes from fixed header and bottom margins, 21 per row and 15 per help line.
        // With 4 rows and 2 help lines: 34 + 84 + 30 + 12 = 160.
        var requis = 34 + bloc * 21 + aide.Count * 15 + 12;
        // The block is laid out upward from BodyBas, so its top moves with the number of rows.
        var haut = BodyBas - requis;

        TechniqueArt.Fill(renderer, _d.R(RailLeft + 1f, haut, RailWidth - 2f, 1f), A(TechniqueArt.Line));

        var x = _d.X(28f);
        var borne = _d.X(RailWidth);
        var y = haut + 14f + 8f;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Journal.AEcran.ToString().ToUpperInvariant(), x, _d.Y(y), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
        // Le décompte, calé à droite sur la borne du rail.
        var apres = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15f), $"/ {5}", borne, _d.Y(y), A(Muted));
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15f), $"{traquees.Count} ", borne - apres, _d.Y(y), A(TechniqueArt.Text));
        y += 22f;

        var zone = _d.L(RailWidth - 48f);

        if (histoire is not null)
        {
            var taille = _d.L(RailLeft);
            var libre = TrackedQuests.StoryShown;
            // The emblem is drawn faded at 0.35 opacity when the story is not shown on screen.
            Lisser("galvoria_embleme_quete.png", new Rectangle(x, _d.Y(y) - taille / 2, taille, taille), A(TechniqueArt.White, libre ? 1f : 0.35f));
            // When the story is shown, the row names the story quest; otherwise it shows the
            // "removed" notice in a muted colour.
            var texte = libre ? $"{Strings.Journal.CatHistoire} · {histoire.Name}" : Strings.Journal.AEcranHistoireRetiree.ToString();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), texte, zone, 1).FirstOrDefault(), x + _d.L(20f), _d.Y(y), A(libre ? TechniqueArt.Gold : Muted));
            y += 21f;
        }

        foreach (var nom in traquees)
        {
            var taille = _d.L(13f);
            Lisser("galvoria_epingle.png", new Rectangle(x, _d.Y(y) - taille / 2, taille, taille), A(TechniqueArt.Ki));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), nom, zone, 1).FirstOrDefault(), x + _d.L(20f), _d.Y(y), A(TechniqueArt.Soft));
            y += 21f;
        }

        if (contrats > 0)
        {
            var taille = _d.L(RailLeft);
            GlypheOeil(renderer, new Rectangle(x, _d.Y(y) - taille / 2, taille, taille), A(TechniqueArt.Dim));
            // A single contract uses its own string; larger counts use the numbered one.
            var texte = contrats == 1 ? Strings.Journal.AEcranContratUn.ToString() : Strings.Journal.AEcranContrats.ToString(contrats);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), texte, zone, 1).FirstOrDefault(), x + _d.L(20f), _d.Y(y), A(TechniqueArt.Dim));
            y += 21f;
        }

        // The help text starts 2 units below the last row, with 15 units between its lines.
        y += 2f;
        foreach (var ligne in aide)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, x, _d.Y(y), A(Muted));
            y += 15f;
        }

        // The top of the block is returned.
        return haut;
    }
}
