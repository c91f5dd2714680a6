/*
 * Draws the central column of the quest journal: the search box, the two filter tabs, the category
 * title with its subtitle, the column headers, a scrolling list of group banners and entry rows, a
 * scrollbar and a footer line. DessinerCentre calls the other drawing methods in screen order from
 * top to bottom. It also stores _liste and _premierMax and clamps _premier, which is the scroll
 * offset counted in elements. Clicks go through AddHit with string keys: the search box focuses
 * _recherche, the clear button calls Effacer, and the tabs write _suiviesSeulement. The row
 * heights 26 and 58 and the list height 524 appear both in PremierMax and in the drawing loop, so
 * they must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game.Quetes;

internal sealed partial class FenetreJournal : FenetreCharte
{
    /// <summary>Colonne centrale du menu des quêtes : le titre de catégorie, les
    /// onglets de filtre et la liste des entrées de cette catégorie.</summary>
    private void DessinerCentre(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer, List<FenetreJournal.Element> elements)
    {
        // The filter zone starts at 688, just past the search box, which spans 258 to 678.
        this.DessinerRecherche(renderer);
        this.DessinerFiltres(renderer, this._d.R(688f, 58f, FiltresLargeur, 40f));
        // Only non-group elements carry an entry, so group banners are left out of every count
        // used for the subtitle and the footer.
        List<FenetreJournal.Entree> list = elements.Where((FenetreJournal.Element element) => !element.EstUnGroupe).Select((FenetreJournal.Element element) => element.Entree).ToList();
        int num = list.Count((FenetreJournal.Entree entree) => !entree.EstUnContrat);
        // Every entry that is not a quest is counted as a contract.
        int num2 = list.Count - num;
        string text;
        string text2;
        // A non-empty query replaces the category title, whatever category is selected.
        if (this._requete.Length > 0)
        {
            string item = this._recherche.Text?.Trim() ?? string.Empty;
            text = Strings.Journal.TitreRecherche;
            text2 = ((list.Count == 1) ? Strings.Journal.ResultatUn.ToString(item) : Strings.Journal.ResultatsN.ToString(list.Count, item));
        }
        else
        {
            FenetreJournal.Categorie categorie = this._categorie;
            string title;
            switch (categorie)
            {
                case FenetreJournal.Categorie.Histoire:
                    title = Strings.Journal.CatHistoire;
                    break;
                case FenetreJournal.Categorie.Enseignements:
                    title = Strings.Journal.CatEnseignements;
                    break;
                case FenetreJournal.Categorie.Annexes:
                    title = Strings.Journal.CatAnnexes;
                    break;
                case FenetreJournal.Categorie.Quotidiennes:
                    title = Strings.Journal.CatQuotidiennes;
                    break;
                case FenetreJournal.Categorie.Contrats:
                    title = Strings.Journal.CatContrats;
                    break;
                case FenetreJournal.Categorie.AFaire:
                    title = Strings.Journal.CatAFaire;
                    break;
                case FenetreJournal.Categorie.Terminees:
                    title = Strings.Journal.CatTerminees;
                    break;
                // The default branch covers EnCours and any other category value.
                default:
                    title = Strings.Journal.CatEnCours.ToString();
                    break;
            }

            text = title;
            List<string> list2 = new List<string>();
            if (this._categorie == FenetreJournal.Categorie.Contrats)
            {
                // The count leaves out entries of Sorte Ruban. The cap is raised to at least 1, so
                // a zero or negative WantedMaxContracts option still prints as 1.
                list2.Add(Strings.Journal.SousTitreContrats.ToString(list.Count((FenetreJournal.Entree entree) => entree.Sorte != FenetreJournal.Sorte.Ruban), Math.Max(1, Options.Instance.Karma.WantedMaxContracts)));
            }
            else
            {
                // The quest count appears when there are quests, or when there are no contracts at
                // all. With 0 quests and 2 contracts only the contract part appears. With 0 of
                // each, QuetesN(0) appears, so the subtitle is never blank.
                bool num3 = num > 0 || num2 == 0;
                if (num3)
                {
                    list2.Add((num == 1) ? Strings.Journal.QuetesUne.ToString() : Strings.Journal.QuetesN.ToString(num));
                }
                bool num4 = num2 > 0;
                if (num4)
                {
                    list2.Add((num2 == 1) ? Strings.Journal.ContratsUn.ToString() : Strings.Journal.ContratsN.ToString(num2));
                }
                bool num5 = this._categorie == FenetreJournal.Categorie.Terminees;
                if (num5)
                {
                    list2.Add(Strings.Journal.RelireHistoire);
                }
            }
            // The parts are joined with a middle dot. In Terminees the note about rereading the
            // story is appended last.
            text2 = string.Join(" · ", list2);
        }
        this.Titre(renderer, text, text2);
        this.Colonnes(renderer);
        // The list band runs from 170 to 694. Its height of 524 must match zoneHauteur in
        // PremierMax.
        this._liste = this._d.R(CenterLeft, 170f, CenterWidth, 524f);
        this._premierMax = FenetreJournal.PremierMax(elements);
        // Clamping keeps the offset valid after the list shrinks. For example, _premier 7 with a
        // new maximum of 3 becomes 3.
        this._premier = Math.Clamp(this._premier, 0, this._premierMax);

        if (elements.Count == 0)
        {
            string text3;
            if (this._requete.Length > 0)
            {
                text3 = Strings.Journal.VideRecherche.ToString((this._recherche.Text?.Trim() ?? string.Empty));
            }
            else
            {
                bool suiviesSeulement = this._suiviesSeulement;
                string empty;
                if (suiviesSeulement)
                {
                    empty = Strings.Journal.VideSuivies.ToString();
                }
                else
                {
                    FenetreJournal.Categorie categorie = this._categorie;
                    switch (categorie)
                    {
                        case FenetreJournal.Categorie.EnCours:
                            // An empty journal (no _entrees at all) gets the generic quest-log
                            // message. Otherwise the message says only that nothing is in
                            // progress.
                            empty = ((this._entrees.Count != 0) ? Strings.Journal.VideEnCours.ToString() : Strings.QuestLog.Empty.ToString());
                            break;
                        case FenetreJournal.Categorie.Contrats:
                            empty = Strings.Journal.VideContrats.ToString();
                            break;
                        case FenetreJournal.Categorie.Terminees:
                            empty = Strings.Journal.VideTerminees.ToString();
                            break;
                        default:
                            empty = Strings.Journal.VideCategorie.ToString();
                            break;
                    }
                }
                text3 = empty;
            }
            string text4 = text3;
            float num7 = 190f;
            // The message is wrapped to at most 3 lines. The lines start at 190 and step down by
            // 19 each.
            foreach (string text5 in TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(13f), text4, this._d.L(590f), 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(13f), text5, this._d.X(270f), this._d.Y(num7), this.A(TechniqueArt.Dim));
                num7 += 19f;
            }
        }
        float num9 = 170f;
        for (int i = this._premier; i < elements.Count; i++)
        {
            FenetreJournal.Element element2 = elements[i];
            // Group banners take 26 units and entries take 58. The last 4 units of an entry are
            // spacing, and they may fall past the bottom edge.
            float num10 = (element2.EstUnGroupe ? 26f : 58f);
            // Example: an entry at 640 ends at 640 + 58 - 4 = 694, which is within 694.5, so it is
            // drawn. At 692 the end is 746, so the loop stops. Rows after the first overflow are
            // never drawn.
            bool flag = num9 + num10 - (element2.EstUnGroupe ? 0f : 4f) > 694.5f;
            if (flag)
            {
                break;
            }
            bool estUnGroupe = element2.EstUnGroupe;
            if (estUnGroupe)
            {
                this.DessinerGroupe(renderer, element2, num9);
            }
            else
            {
                this.DessinerLigne(renderer, element2.Entree, num9);
            }
            num9 += num10;
        }
        // The scrollbar appears only when some elements are out of reach, that is when _premierMax
        // is above 0.
        bool flag2 = this._premierMax > 0;
        if (flag2)
        {
            Intersect.Client.Framework.GenericClasses.Rectangle rectangle = new Intersect.Client.Framework.GenericClasses.Rectangle(this._d.X(882f), this._liste.Y, this._d.L(4f), this._liste.Height);
            TechniqueArt.Fill(renderer, rectangle, this.A(new global::Intersect.Color(255, 10, 14, 24)));
            // The thumb length is the share of elements visible when scrolled to the end, by
            // count, not by height. It is never shorter than L(24). Example: 20 elements with
            // _premierMax 8 on a 524-high track give 524 * 12 / 20 = 314.
            int num12 = Math.Max(this._d.L(24f), rectangle.Height * (elements.Count - this._premierMax) / Math.Max(1, elements.Count));
            // The thumb slides over the free track in proportion to _premier / _premierMax. At
            // _premier 0 it sits at the top, and at the maximum it touches the bottom.
            int num13 = rectangle.Y + ((rectangle.Height - num12) * this._premier / Math.Max(1, this._premierMax));
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.X, num13, rectangle.Width, num12), this.A(TechniqueArt.Line2));
        }
        int y = this._d.Y(719f);
        int num14 = this._d.X(888f);
        bool flag3 = this._premierMax > 0;
        if (flag3)
        {
            // TextRight returns the drawn width. The footer text's right limit moves left by that
            // width plus 16, so the text cannot run into the scroll hint.
            num14 -= TechniqueArt.TextRight(renderer, TechniqueArt.Body, this.Pt(13f), Strings.Atelier.Molette, num14, y, this.A(Muted)) + this._d.L(16f);
        }
        int x = this._d.X(258f);
        string text6;
        // Any active search falls through to the tracked-quests footer, even inside Contrats or
        // Terminees.
        if (this._categorie == FenetreJournal.Categorie.Contrats && this._requete.Length == 0)
        {
            text6 = Strings.Journal.PiedContrats;
        }
        else
        {
            bool flag4 = this._categorie == FenetreJournal.Categorie.Terminees && this._requete.Length == 0;
            if (flag4)
            {
                // Story quests are counted apart, and every other entry in the list counts toward
                // the second number.
                int num16 = list.Count((FenetreJournal.Entree entree) => entree.Genre == FenetreJournal.Genre.Histoire);
                text6 = Strings.Journal.PiedTerminees.ToString(num16, list.Count - num16);
            }
            else
            {
                // The tracked count is shown out of a fixed 5.
                text6 = Strings.Journal.PiedSuivies.ToString(TrackedQuests.Count, 5);
            }
        }
        // The footer is cut to one line, in a width of at least L(40), even when the scroll hint
        // leaves less room.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(13f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(13f), text6, Math.Max(this._d.L(40f), num14 - x), 1).FirstOrDefault<string>(), x, y, this.A(Muted));
    }

    /// <summary>Index de la première entrée à partir de laquelle la fin de la liste
    /// tient entière dans la zone ; 0 si toute la liste y tient.</summary>
    private static int PremierMax(List<FenetreJournal.Element> elements)
    {
        // This must equal the list band height set in DessinerCentre.
        float zoneHauteur = 524f;
        float num = 0f;
        // Heights are summed from the last element backward until one more element would overflow
        // the band.
        for (int i = elements.Count - 1; i >= 0; i--)
        {
            float num2 = elements[i].EstUnGroupe ? 26f : 58f;
            float num3 = num + num2;
            // The 4-unit trailing gap is forgiven only for a final entry, matching the drawing
            // loop, which lets that gap hang past the bottom.
            float num4 = ((i == elements.Count - 1) && !elements[i].EstUnGroupe) ? 4f : 0f;
            bool flag = num3 - num4 > zoneHauteur;
            if (flag)
            {
                // Example: 10 entries of 58. Going back to index 1 gives 522 - 4 = 518, which
                // fits. Adding index 0 gives 576, which does not, so the method returns 1. From
                // offset 1, the last nine entries fit, and the last one is drawn.
                return i + 1;
            }
            num += num2;
        }
        return 0;
    }

    /// <summary>Champ de recherche (#170), au sommet du centre : loupe et indice quand il
    /// est vide, bouton d'effacement quand il contient du texte.</summary>
    private void DessinerRecherche(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer)
    {
        Intersect.Client.Framework.GenericClasses.Rectangle boite = this._d.R(258f, 58f, 420f, 40f);
        // Despite its name, this flag is true when the field holds text. Keyboard focus is tested
        // separately on the next line.
        bool focus = !string.IsNullOrEmpty(this._recherche.Text);
        TechniqueArt.Fill(renderer, boite, this.A(new global::Intersect.Color(255, 10, 14, 24)));
        // The outline turns Ki while the field holds text or has keyboard focus, and is Line2
        // otherwise.
        TechniqueArt.Outline(renderer, boite, this.A(focus || InputHandler.KeyboardFocus == this._recherche ? TechniqueArt.Ki : TechniqueArt.Line2), 1);
        int num = this._d.L(15f);
        this.Lisser("inv_loupe.png", new Intersect.Client.Framework.GenericClasses.Rectangle(boite.X + this._d.L(14f), boite.Y + ((boite.Height - num) / 2), num, num), this.A(TechniqueArt.Dim));
        // A click anywhere in the box gives keyboard focus to the _recherche field.
        this.AddHit(boite, "recherche", delegate
        {
            this._recherche.Focus(false);
        }, string.Empty);
        bool flag = !focus;
        if (flag)
        {
            // The hint starts at 40, clear of the magnifier drawn from 14 to 29. It is cut to one
            // line in the box width minus 52.
            string item = TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(15f), Strings.Journal.RechercheIndice, boite.Width - this._d.L(52f), 1).FirstOrDefault<string>();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(15f), item, boite.X + this._d.L(40f), boite.Y + (boite.Height / 2), this.A(Muted));
        }
        else
        {
            // The clear button is a 26-unit square whose left edge is 32 in from the right, which
            // leaves a 6-unit margin.
            Intersect.Client.Framework.GenericClasses.Rectangle rectangle = new Intersect.Client.Framework.GenericClasses.Rectangle(boite.Right - this._d.L(32f), boite.Y + ((boite.Height - this._d.L(26f)) / 2), this._d.L(26f), this._d.L(26f));
            bool hot = this.IsHot("effacer");
            int num2 = this._d.L(11f);
            this.Lisser("tech_croix.png", new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.X + ((rectangle.Width - num2) / 2), rectangle.Y + ((rectangle.Height - num2) / 2), num2, num2), this.A(hot ? TechniqueArt.White : TechniqueArt.Dim));
            this.AddHit(rectangle, "effacer", new Action(this.Effacer));
            bool flag2 = hot;
            if (flag2)
            {
                // The close-search label is shown only while the pointer is over the clear button.
                this.Etiqueter("effacer", rectangle, Strings.Inventaire.CloseSearch);
            }
        }
    }

    /// <summary>Deux onglets de filtre : Toutes · Suivies. Le filtre ne porte pas sur la
    /// nature des entrées, mais sur le sous-ensemble suivi.</summary>
    private void DessinerFiltres(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer, Intersect.Client.Framework.GenericClasses.Rectangle zone)
    {
        ValueTuple<bool, string>[] filtres = new ValueTuple<bool, string>[]
        {
            new ValueTuple<bool, string>(false, Strings.Journal.FiltreToutes.ToString().ToUpperInvariant()),
            new ValueTuple<bool, string>(true, Strings.Journal.FiltreSuivies.ToString().ToUpperInvariant())
        };
        float espacement = this._d.Em(0.1f, 12f);
        int num = this.Pt(12f);
        // The label size drops one step at a time until both spaced labels, each with 16 of
        // padding, fit the zone. It never goes below 9, so the text may still overflow at that
        // size.
        while (filtres.Sum((ValueTuple<bool, string> filtre) => TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, num, filtre.Item2, espacement) + this._d.L(16f)) > zone.Width && num > 9)
        {
            num--;
        }
        int num2 = zone.X;
        for (int i = 0; i < filtres.Length; i++)
        {
            // Each tab gets Width / 2, and the last one takes the remainder. For example, a width
            // of 181 splits into 90 and 91, leaving no gap at the right edge.
            int cote = ((i == filtres.Length - 1) ? zone.Right - num2 : zone.Width / filtres.Length);
            Intersect.Client.Framework.GenericClasses.Rectangle onglet = new Intersect.Client.Framework.GenericClasses.Rectangle(num2, zone.Y, cote, zone.Height);
            ValueTuple<bool, string> valueTuple = filtres[i];
            bool item = valueTuple.Item1;
            string item2 = valueTuple.Item2;
            string cle = (item ? "filtre:suivies" : "filtre:toutes");
            // A tab is active when its value equals _suiviesSeulement: false for all entries, true
            // for tracked only.
            bool state = this._suiviesSeulement == item;
            bool hot = this.IsHot(cle);
            bool flag = state;
            if (flag)
            {
                TechniqueArt.FillVertical(renderer, onglet, this.A(new global::Intersect.Color(255, 255, 194, 122)), this.A(new global::Intersect.Color(255, 224, 117, 26)));
            }
            else
            {
                TechniqueArt.Fill(renderer, onglet, this.A(hot ? new global::Intersect.Color(255, 16, 22, 36) : new global::Intersect.Color(255, 10, 14, 24)));
            }
            bool flag2 = i > 0;
            if (flag2)
            {
                // Every tab after the first gets a 1-pixel divider on its left edge.
                TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(onglet.X, onglet.Y, 1, onglet.Height), this.A(TechniqueArt.Line2));
            }
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, num, item2, onglet.X + (onglet.Width / 2), onglet.Y + (onglet.Height / 2), espacement, this.A(state ? new global::Intersect.Color(255, 23, 11, 2) : ((!hot) ? TechniqueArt.Dim : TechniqueArt.Text)));
            // The value is copied to a local so that each click delegate sets its own tab's value.
            bool choix = item;
            this.AddHit(onglet, cle, delegate
            {
                this._suiviesSeulement = choix;
            });
            num2 += cote;
        }
        // The outline is drawn after the tab fills, so it stays on top of them.
        TechniqueArt.Outline(renderer, zone, this.A(TechniqueArt.Line2), 1);
    }

    /// <summary>Titre de la catégorie courante précédé d'un diamant vert, suivi de son
    /// complément sur une ligne.</summary>
    private void Titre(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer, string titre, string complement)
    {
        int y = this._d.Y(127f);
        int num = this._d.X(258f);
        // The diamond is drawn 2 units in from the column's left edge at 258.
        Intersect.Client.Interface.Game.Dungeons.DungeonHud.Diamond(renderer, num + this._d.L(2f), y, this._d.L(10f), this.A(TechniqueArt.Green));
        // TextMiddle returns the title width, which places the complement 12 units after the
        // title.
        int num2 = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, this.Pt(26f), titre.ToUpperInvariant(), num + this._d.L(20f), y, this.A(TechniqueArt.Text));
        int x = num + this._d.L(20f) + num2 + this._d.L(12f);
        // The complement is cut to one line ending at 888 and is drawn 2 units lower than the
        // title.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, this.Pt(16f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, this.Pt(16f), complement, this._d.X(888f) - x, 1).FirstOrDefault<string>(), x, y + this._d.L(2f), this.A(TechniqueArt.Dim));
    }

    /// <summary>En-têtes des colonnes de la liste : quête, lieu et récompense.</summary>
    private void Colonnes(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer)
    {
        int centre = this._d.Y(156f);

        // The local function draws left-aligned headers at offsets measured from the list's left
        // edge at 258.
        void colonne(string texte, float nom)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(10f), texte.ToUpperInvariant(), this._d.X(258f + nom), centre, this._d.Em(0.16f, 10f), this.A(TechniqueArt.Dim));
        }
        colonne(Strings.Journal.ColonneQuete, 64f);
        colonne(Strings.Journal.ColonneOu, 280f);
        // The reward header is right-aligned at 832.
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, this.Pt(10f), Strings.Journal.ColonneRecompense.ToString().ToUpperInvariant(), this._d.X(832f), centre, this._d.Em(0.16f, 10f), this.A(TechniqueArt.Dim));
    }

    /// <summary>Bandeau d'un groupe : le nom du groupe dans sa couleur, son détail, puis
    /// un trait jusqu'au bord droit de la liste.</summary>
    private void DessinerGroupe(global::Intersect.Client.Framework.Gwen.Renderer.Base renderer, FenetreJournal.Element element, float y)
    {
        // The text line sits 18 units into the 26-unit banner, toward its lower edge.
        int num = this._d.Y(y + 26f - 8f);
        int left = this._d.X(260f);
        // Spaced returns the drawn width, so left moves past the group name plus a 12-unit gap.
        left += TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(11f), element.Titre.ToUpperInvariant(), left, num, this._d.Em(0.18f, 11f), this.A(element.Couleur)) + this._d.L(12f);
        int num2 = this._d.X(872f);
        bool flag = element.Detail.Length > 0;
        if (flag)
        {
            // The detail keeps 30 units free before 872 for the rule, with a width of at least
            // L(20). Its drawn width plus 12 moves left again.
            left += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(11.5f), element.Detail, Math.Max(this._d.L(20f), num2 - left - this._d.L(30f)), 1).FirstOrDefault<string>(), left, num, this.A(Muted)) + this._d.L(12f);
        }
        // The rule from left to 872 is skipped when the name and detail already reach that edge.
        bool flag2 = num2 > left;
        if (flag2)
        {
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(left, num, num2 - left, 1), this.A(TechniqueArt.Line));
        }
    }
}
