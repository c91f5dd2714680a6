/*
 * Draws the journal window's entry rows and picks what the detail panel shows. DessinerLigne
 * paints one row: a background chosen by selection, a gold completed bounty or the plain state,
 * then a thumbnail square from DessinerCase, the title and subtitle, a progress gauge or status
 * text, and a short reward summary from DessinerRecompenseCourte. Row clicks are registered
 * through AddHit and set the shared _choisie key. An icon box on the right of the row shows an eye
 * for contracts or a pin toggle for quests in progress. DessinerFiche then resolves _choisie to an
 * entry and hands it to the quest or contract detail drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;

using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;

using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Networking;
using Intersect.GameObjects;
using Intersect.Models;
using Intersect.Network.Packets.Server;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Quetes;

internal sealed partial class FenetreJournal : FenetreCharte
{
    private void DessinerLigne(Base renderer, Entree entree, float y)
    {
        var rect = _d.R(CenterLeft, y, LigneWidth, LigneHeight);
        // The "ligne:" prefix keeps the row's hover and hit key separate from the "oeil:" and
        // "punaise:" keys that share the same Cle. The same string goes to IsHot and AddHit, so
        // hover state matches the clickable area.
        var key = $"ligne:{entree.Cle}";
        var choisie = entree.Cle == _choisie;
        var hot = IsHot(key);
        // A completed contract of Sorte.Prime gets gold styling here and a cash-in chip in the
        // status column further down.
        var gold = entree.Contrat is { Completed: true } && entree.Sorte == Sorte.Prime;
        // Selection wins over gold. In the plain branch, fill alpha is 0.015 for a finished entry,
        // 0.055 when hovered and 0.03 otherwise, so finished rows stay dim even under the cursor.
        if (choisie)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.16f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Ki));
            // A 3-unit solid strip on the left edge marks the selected row.
            TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(3), rect.Height), A(TechniqueArt.Ki));
        }
        else if (gold)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Gold, 0.1f), A(TechniqueArt.Gold, 0.04f), A(TechniqueArt.Gold, 0f));
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Gold, hot ? 0.7f : 0.45f));
        }
        else
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, entree.Etat == Etat.Terminee ? 0.015f : hot ? 0.055f : 0.03f));
            TechniqueArt.Outline(renderer, rect, A(hot ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        var centre = rect.Y + rect.Height / 2;
        var carre = _d.R(258 + 8, y + 6, 42, 42);
        DessinerCase(renderer, carre, entree);
        // The text column starts 64 units right of CenterLeft, leaving room for the 42-unit
        // thumbnail square.
        var left = _d.X(CenterLeft + 8 + 56);
        var width = _d.L(204);
        var titleColor = gold ? TechniqueArt.Gold : entree.Etat == Etat.Terminee ? TechniqueArt.Soft : TechniqueArt.Text;
        // Wrap is capped at one line and FirstOrDefault keeps that line, so long titles and
        // subtitles are cut to what fits in 204 units. The title sits 9 units above the row centre
        // and the subtitle 11 below.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19f), TitreDe(entree), width, 1).FirstOrDefault(), left, centre - _d.L(9), A(titleColor));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), SousTitreDe(entree), width, 1).FirstOrDefault(), left, centre + _d.L(11), A(TechniqueArt.Dim));

        var stateX = _d.X(538);
        var stateWidth = _d.L(170);
        if (entree.Quete is { } quest)
        {
            string state;
            int done;
            int total;
            var stateColor = TechniqueArt.Soft;
            if (entree.Etat == Etat.EnCours)
            {
                // When compte is positive, the gauge shows the objective counter numero / compte.
                // Otherwise it counts steps: the label reads pointe+1 over the task count, but the
                // bar fills by pointe alone. For example, pointe 1 with 4 tasks shows "2 / 4" with
                // a quarter-filled bar, and pointe -1 shows "1 / 4" with an empty bar.
                var (target, numero, compte, pointe) = OuEnEst(entree);
                state = QuestTrackerPanel.ObjectiveOf(target);
                if (compte > 0)
                {
                    done = numero;
                    total = compte;
                }
                else
                {
                    var stepsDone = Math.Max(0, pointe) + 1;
                    done = stepsDone;
                    // Math.Max(1, …) keeps the total and the fill divisor above zero when a quest
                    // has no tasks.
                    total = Math.Max(1, quest.Tasks.Count);
                }

                Jauge(renderer, stateX, centre, stateWidth, compte > 0 ? done / (float)total : Math.Max(0, pointe) / (float)Math.Max(1, quest.Tasks.Count), TechniqueArt.Ki, $"{done} / {total}");
            }
            else if (entree.Etat == Etat.Terminee)
            {
                state = Strings.Journal.OuTerminee;
                stateColor = TechniqueArt.Green;
                // A finished quest always shows a full green bar labelled with the task count on
                // both sides.
                Jauge(renderer, stateX, centre, stateWidth, 1f, TechniqueArt.Green, $"{quest.Tasks.Count} / {quest.Tasks.Count}");
            }
            else
            {
                state = Strings.Journal.OuAFaire;
                Jauge(renderer, stateX, centre, stateWidth, 0f, TechniqueArt.Ki, $"0 / {quest.Tasks.Count}");
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), state, stateWidth, 1).FirstOrDefault(), stateX, centre - _d.L(9), A(stateColor));
        }
        else
        {
            // Rows without a quest show OuDe's location text. Below it goes one of three things:
            // the cash-in chip for gold rows, an online/offline presence line for gang contracts,
            // or an empty "0 / 1" gauge.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), OuDe(entree), stateWidth, 1).FirstOrDefault(), stateX, centre - _d.L(9), A(TechniqueArt.Soft));
            if (gold)
            {
                Puce(renderer, Strings.WantedBoard.ToCashIn, stateX, centre + _d.L(10), TechniqueArt.Gold);
            }
            else if (entree.Contrat is { Kind: WantedContractKind.Gang } propose)
            {
                // The presence line is green when the gang contract's target is online and dimmed
                // otherwise.
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), "• " + Presence(propose), stateX, centre + _d.L(10), A(propose.Online ? TechniqueArt.Green : TechniqueArt.Dim));
            }
            else
            {
                Jauge(renderer, stateX, centre, stateWidth, 0f, TechniqueArt.Ki, "0 / 1");
            }
        }

        DessinerRecompenseCourte(renderer, entree, rect.X + _d.L(RecompenseDroite), centre);
        // This 839-unit box is shared: contracts draw an eye glyph in it, and quests in progress
        // draw a pin button in it.
        var oeil = _d.R(839, y + 14, GroupeHauteur, GroupeHauteur);
        if (entree.EstUnContrat)
        {
            var wanted = _d.L(15);
            GlypheOeil(renderer, new Rectangle(oeil.X + (oeil.Width - wanted) / 2, oeil.Y + (oeil.Height - wanted) / 2, wanted, wanted), A(Muted));
            if (IsHot($"oeil:{entree.Cle}"))
            {
                Etiqueter($"oeil:{entree.Cle}", oeil, Strings.Journal.OeilAide);
            }
        }

        // Clicking anywhere on the row selects it. For contracts, the eye box also only selects,
        // and the early return means no pin is drawn.
        AddHit(rect, key, () => _choisie = entree.Cle);
        if (entree.EstUnContrat)
        {
            AddHit(oeil, $"oeil:{entree.Cle}", () => _choisie = entree.Cle);
            return;
        }

        // Pins exist only for quest entries in progress. Finished, unstarted and non-quest rows
        // stop here.
        if (entree.Etat != Etat.EnCours || entree.Quete is null)
        {
            return;
        }

        var qid = entree.Quete.Id;
        var pinned = TrackedQuests.IsPinned(qid);
        var pinKey = $"punaise:{entree.Cle}";
        var pinHot = IsHot(pinKey);
        DessinerPunaise(renderer, oeil, pinned, pinHot);
        // Clicking the pin calls Punaiser with the quest id, and the tooltip is shown only while
        // the pin is hovered.
        AddHit(oeil, pinKey, () => Punaiser(qid));
        if (pinHot)
        {
            Etiqueter(pinKey, oeil, AidePunaise(qid, pinned));
        }
    }

    /// <summary>
    /// A pinned box gets a warm vertical gradient. An unpinned box gets the flat Case fill with an
    /// outline that brightens on hover. The 13-unit pin image is centred, filled or empty to match
    /// the state.
    /// </summary>
    private void DessinerPunaise(Base renderer, Rectangle boite, bool punaisee, bool chaud)
    {
        if (punaisee)
        {
            TechniqueArt.FillVertical(renderer, boite, A(new Color(255, 255, 194, 122)), A(new Color(255, 224, 117, 26)));
        }
        else
        {
            TechniqueArt.Fill(renderer, boite, A(Case));
            TechniqueArt.Outline(renderer, boite, A(chaud ? TechniqueArt.Soft : TechniqueArt.Line2));
        }

        var taille = _d.L(13);
        Lisser(punaisee ? "galvoria_epingle.png" : "galvoria_epingle_vide.png", new Rectangle(boite.X + (boite.Width - taille) / 2, boite.Y + (boite.Height - taille) / 2, taille, taille), A(punaisee ? new Color(255, 23, 11, 2) : chaud ? TechniqueArt.Text : Muted));
    }

    /// <summary>
    /// Story quests use their own remove/restore wording. Other quests show the unpin text, the
    /// tracker-full message when TrackedQuests.IsFull, or the pin text. The value 5 is passed as
    /// the format argument to the restore and full messages.
    /// </summary>
    private static string AidePunaise(Guid questId, bool punaisee)
    {
        if (TrackedQuests.IsStory(questId))
        {
            return punaisee ? Strings.Journal.HistoireRetirer.ToString() : Strings.Journal.HistoireRemettre.ToString(5);
        }

        return punaisee ? Strings.QuestLog.TrackTooltipUnpin.ToString() : TrackedQuests.IsFull ? Strings.QuestLog.TrackFull.ToString(5) : Strings.QuestLog.TrackTooltipPin.ToString();
    }

    /// <summary>
    /// Picks one picture for the square in priority order: the NPC sprite of a faction contract,
    /// cropped by Planche; the ruban's face texture inset by 8; or the ruban's item icon at
    /// TailleIcone size. If none of these loads, contracts get a target glyph and other entries get
    /// a glowing diamond in CouleurDe's colour. A colour bar along the bottom is always drawn, at
    /// 60% alpha for finished entries.
    /// </summary>
    private void DessinerCase(Base renderer, Rectangle carre, Entree entree)
    {
        TechniqueArt.Fill(renderer, carre, A(Case));
        TechniqueArt.Outline(renderer, carre, A(TechniqueArt.Line2));
        var couleur = CouleurDe(entree);
        var centreX = carre.X + carre.Width / 2;
        var centreY = carre.Y + carre.Height / 2;
        var montree = false;
        if (entree.Contrat is { Kind: WantedContractKind.Faction } pirate && DatabaseObject<NPCDescriptor>.TryGet(pirate.TargetId, out var figure))
        {
            montree = Planche(renderer, figure.Sprite, carre, true);
        }
        else if (entree.Ruban is { } bloc)
        {
            if (!string.IsNullOrEmpty(bloc.Face))
            {
                var portrait = Globals.ContentManager?.GetTexture(TextureType.Face, bloc.Face);
                if (portrait is not null)
                {
                    var logo = carre.Width - _d.L(8);
                    Lisser(portrait, new Rectangle(centreX - logo / 2, centreY - logo / 2, logo, logo), A(TechniqueArt.White));
                    montree = true;
                }
            }

            if (!montree && !string.IsNullOrEmpty(bloc.Icon))
            {
                var image = Globals.ContentManager?.GetTexture(TextureType.Item, bloc.Icon);
                if (image is not null)
                {
                    var icone = TailleIcone(image.Width);
                    GalvoriaHud.Draw(renderer, image, centreX - icone / 2, centreY - icone / 2, icone, icone, A(TechniqueArt.White));
                    montree = true;
                }
            }
        }

        if (!montree)
        {
            if (entree.EstUnContrat)
            {
                GlypheCible(renderer, new Rectangle(centreX - _d.L(11), centreY - _d.L(11), _d.L(22), _d.L(22)), A(couleur));
            }
            else
            {
                var diamant = _d.L(16);
                TechniqueArt.Glow(renderer, centreX, centreY, _d.L(16), A(couleur, 0.18f), true);
                DungeonHud.Diamond(renderer, centreX - diamant / 2, centreY, diamant, A(couleur));
            }
        }

        // Math.Max keeps the bottom bar at least 1 pixel thick at small scales.
        var barre = Math.Max(1, _d.L(2));
        TechniqueArt.Fill(renderer, new Rectangle(carre.X + 2, carre.Bottom - 2 - barre, carre.Width - 4, barre), A(couleur, entree.Etat == Etat.Terminee ? 0.6f : 1f));
    }

    /// <summary>
    /// Draws the first cell of a 4×4 sprite sheet and returns false when the name is empty or the
    /// texture is missing, so the caller can fall back to another picture. With recadrer, the scale
    /// stays at the base factor and the cell is cropped to the frame minus 2: it is centred
    /// horizontally, keeps its lower rows, and is anchored to the frame bottom. For example, on a
    /// 128×192 sheet the cell is 32×48. If the factor is 1 and the frame is 42×42, a 32×40 area is
    /// drawn, dropping the top 8 rows (source V from 8/192 to 48/192). Without recadrer, the factor
    /// grows to fit the whole cell, which is then centred.
    /// </summary>
    private bool Planche(Base renderer, string nom, Rectangle cadre, bool recadrer)
    {
        IGameTexture? texture;
        if (string.IsNullOrEmpty(nom) || (texture = Globals.ContentManager?.GetTexture(TextureType.Entity, nom)) is null)
        {
            return false;
        }

        var cellule = texture.Width / 4;
        var hauteurCase = texture.Height / 4;
        var facteur = Math.Max(1, TailleIcone(32) / 32);
        if (!recadrer)
        {
            facteur = Math.Max(facteur, Math.Min(cadre.Width / Math.Max(1, cellule), cadre.Height / Math.Max(1, hauteurCase)));
        }

        var affichageX = recadrer ? Math.Min(cellule, (cadre.Width - 2) / facteur) : cellule;
        var affichageY = recadrer ? Math.Min(hauteurCase, (cadre.Height - 2) / facteur) : hauteurCase;
        // The source coordinates are normalised to 0–1 and passed as start and end pairs, so the
        // right edge is sourceX plus width and the bottom is the cell's own bottom.
        var sourceX = (cellule - affichageX) / 2f / texture.Width;
        var sourceY = (float)(hauteurCase - affichageY) / texture.Height;
        var width = affichageX / (float)texture.Width;
        var height = (float)hauteurCase / texture.Height;
        var x = cadre.X + (cadre.Width - affichageX * facteur) / 2;
        var y = recadrer ? cadre.Bottom - 1 - affichageY * facteur : cadre.Y + (cadre.Height - affichageY * facteur) / 2;
        GalvoriaHud.Draw(renderer, texture, x, y, affichageX * facteur, affichageY * facteur, A(TechniqueArt.White), sourceX, sourceY, sourceX + width, height);
        return true;
    }

    /// <summary>
    /// The counter text is drawn right-aligned first, because its measured width decides the track
    /// length. The track fills what remains minus 8 units, with a minimum of 20 units long and 2
    /// thick.
    /// </summary>
    private void Jauge(Base renderer, int x, int milieu, int largeur, float part, Color couleur, string compte)
    {
        var compteWidth = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(RailLeft), compte, x + largeur, milieu + _d.L(10), A(TechniqueArt.Text));
        var track = new Rectangle(x, milieu + _d.L(9), Math.Max(_d.L(20), largeur - compteWidth - _d.L(8)), Math.Max(2, _d.L(4)));
        TechniqueArt.Fill(renderer, track, A(new Color(255, 7, 10, 18)));
        // part is clamped to 0–1 and rounded to whole pixels, so a 100-wide track at 0.25 fills
        // 25. When the fill rounds to zero, nothing is drawn.
        var rempli = (int)Math.Round(track.Width * Math.Clamp(part, 0f, 1f));
        if (rempli > 0)
        {
            TechniqueArt.Fill(renderer, new Rectangle(track.X, track.Y, rempli, track.Height), A(couleur));
        }
    }

    /// <summary>
    /// Draws an uppercase, letter-spaced label on a solid 18-unit-tall chip centred vertically on
    /// milieu. The chip's width is the spaced text width plus RailLeft padding, and the text is
    /// dark on the coloured fill.
    /// </summary>
    private void Puce(Base renderer, string texte, int x, int milieu, Color couleur)
    {
        var contenu = texte.ToUpperInvariant();
        var width = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), contenu, _d.Em(.14f, 10f)) + _d.L(RailLeft);
        var cadre = new Rectangle(x, milieu - _d.L(9), width, _d.L(18));
        TechniqueArt.Fill(renderer, cadre, A(couleur));
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), contenu, cadre.X + cadre.Width / 2, cadre.Y + cadre.Height / 2, _d.Em(.14f, 10f), A(new Color(255, 23, 11, 2)));
    }

    /// <summary>
    /// Builds the right-aligned reward summary from one of three sources. A quest gives currency
    /// zeni, an experience line and up to 3 non-currency items. A ruban gives zeni and reputation.
    /// Any other entry is read as a contract: gang contracts add a bounty line, and others add
    /// experience plus police reputation once completed.
    /// </summary>
    private void DessinerRecompenseCourte(Base renderer, Entree entree, int droite, int milieu)
    {
        long zeni;
        var lignes = new List<string>();
        var objets = new List<ItemDescriptor>();
        if (entree.Quete is { } quete)
        {
            var recompense = quete.Rewards;
            // Without a local player, Guid.Empty is used as the currency id when splitting zeni
            // from item rewards.
            var devise = Globals.Me?.CurrencyItemId ?? Guid.Empty;
            zeni = QuestRewardText.ZeniOf(recompense, devise);
            if (recompense.Experience > 0)
            {
                lignes.Add(Strings.Journal.RecompenseExp.ToString(Montant(recompense.Experience)));
            }

            // Items whose descriptor lookup fails are dropped before Take(3), so up to three valid
            // items remain.
            objets.AddRange(recompense.Items.Where(item => !QuestRewardText.IsCurrency(item.ItemId, devise)).Select(item => DatabaseObject<ItemDescriptor>.Get(item.ItemId)).Where(objet => objet is not null).Take(3));
        }
        else if (entree.Ruban is { } bloc)
        {
            zeni = Math.Max(0, bloc.Zeni);
            lignes.Add(Strings.Journal.RecompenseRep.ToString(Math.Max(0, bloc.Reputation)));
        }
        else
        {
            var propose = entree.Contrat!;
            zeni = Math.Max(0, propose.Zeni);
            if (propose.Kind == WantedContractKind.Gang)
            {
                lignes.Add(Strings.Journal.RecompensePrime);
            }
            else
            {
                lignes.Add(Strings.Journal.RecompenseExp.ToString(Montant(propose.Experience)));
                if (propose.Completed)
                {
                    lignes.Add(Strings.Journal.RecompenseRep.ToString(Math.Max(0, Options.Instance.Karma.ReputationPoliceBounty)));
                }
            }
        }

        // The zeni amount sits 9 units above the centre, with the coin icon at the far right edge
        // and the "+amount" text to its left.
        if (zeni > 0)
        {
            var taille = _d.L(RailLeft);
            HouseArt.Zeni(renderer, new Rectangle(droite - taille, milieu - _d.L(9) - taille / 2, taille, taille), 0, _fade);
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17f), "+" + Montant(zeni), droite - taille - _d.L(5), milieu - _d.L(9), A(TechniqueArt.Gold));
        }

        // Item icons are laid out right to left on the lower line, each 18 units wide with a
        // 2-unit gap. Icons whose texture fails to load are skipped and take no space.
        var cursor = droite;
        const int icone = 18;
        for (var index = objets.Count - 1; index >= 0; index--)
        {
            if (Globals.ContentManager?.GetTexture(TextureType.Item, objets[index].Icon) is not { } sprite)
            {
                continue;
            }

            cursor -= _d.L(icone);
            Lisser(sprite, new Rectangle(cursor, milieu + _d.L(11) - _d.L(icone) / 2, _d.L(icone), _d.L(icone)), A(TechniqueArt.White));
            cursor -= _d.L(2);
        }

        if (lignes.Count > 0)
        {
            // The text line ends left of the last icon, with 4 extra units when the item list is
            // non-empty. That check uses the list count, not the number of icons actually drawn.
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11.5f), string.Join(" · ", lignes), cursor - (objets.Count > 0 ? _d.L(4) : 0), milieu + _d.L(11), A(TechniqueArt.Dim));
        }
    }

    private void DessinerFiche(Base renderer, Intersect.Client.Entities.Player? me, List<Element> elements)
    {
        Panneau(renderer, _d.R(FicheLeft, 58, FicheWidth, BodyHeight));
        // Looks for the selected key among the visible elements first, then falls back to the full
        // _entrees list.
        var entree = elements.FirstOrDefault(element => element.Entree?.Cle == _choisie).Entree ?? _entrees.FirstOrDefault(autre => autre.Cle == _choisie);
        if (entree is null)
        {
            // With nothing selected, a prompt is wrapped to at most 3 lines starting at y 98, 18
            // units apart.
            var y = 98f;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), Strings.QuestLog.PickOne, _d.L(290), 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), ligne, _d.X(873 + 45), _d.Y(y), A(TechniqueArt.Soft));
                y += 18;
            }
        }
        else if (entree.Quete is not null)
        {
            DessinerFicheQuete(renderer, me, entree);
        }
        else
        {
            DessinerFicheContrat(renderer, entree);
        }
    }

    /// <summary>
    /// Draws the showcase box at the top of the detail panel with a gradient, a coloured glow at
    /// 72%/55% of its size, and an outline. An empty filigrane skips the emblem. "-" draws the
    /// emblem alone, unshifted, while any other text raises the emblem 8 units and writes the text
    /// under it. The label and large value appear only when valeur is non-empty, and the value's
    /// measured width places complement after it. The box is returned so callers can position
    /// further content against it.
    /// </summary>
    private Rectangle Vitrine(Base renderer, Color couleur, string puce, string filigrane, string etiquette, string valeur, string complement = "")
    {
        var boite = _d.R(873 + 41, VitrineTop, 298, VitrineHauteur);
        TechniqueArt.FillVertical(renderer, boite, A(new Color(255, 10, 16, 28)), A(new Color(255, 13, 20, 34)));
        TechniqueArt.Glow(renderer, boite.X + boite.Width * .72f, boite.Y + boite.Height * .55f, _d.L(90), A(couleur, .2f), true);
        TechniqueArt.Outline(renderer, boite, A(TechniqueArt.Line));
        if (filigrane.Length > 0)
        {
            var logo = _d.L(76);
            var logoX = boite.Right - _d.L(22) - logo;
            var logoY = boite.Y + (boite.Height - logo) / 2 - (filigrane != "-" ? _d.L(8) : 0);
            Lisser("galvoria_embleme_quete.png", new Rectangle(logoX, logoY, logo, logo), A(TechniqueArt.Mix(couleur, TechniqueArt.White, .6f), .5f));
            if (filigrane != "-")
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(22f), filigrane, logoX + logo / 2, logoY + logo + _d.L(8), A(couleur, .75f));
            }
        }

        Puce(renderer, puce, boite.X + _d.L(10), boite.Y + _d.L(19), couleur);
        if (valeur.Length > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), etiquette, boite.X + _d.L(12), boite.Bottom - _d.L(44), A(KiClair));
            var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(30f), valeur, boite.X + _d.L(12), boite.Bottom - _d.L(20), A(TechniqueArt.Text));
            if (!string.IsNullOrEmpty(complement))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(18f), complement, boite.X + _d.L(12) + largeur + _d.L(6), boite.Bottom - _d.L(18), A(Muted));
            }
        }

        return boite;
    }
}
