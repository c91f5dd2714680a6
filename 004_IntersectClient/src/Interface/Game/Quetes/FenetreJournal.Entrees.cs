/*
 * Builds the quest journal's entry list, keeps the selection and scroll position in step with the
 * current view, and formats the titles, subtitles, places and colours shown for quests, ribbon
 * contracts and wanted contracts. Dessiner runs each frame in this order: it refreshes data
 * through Actualiser, builds rows with Vue, reconciles the selection with SuivreLaVue, and then
 * draws the header, the left rail, the centre list and the detail sheet. While drawing, the code
 * registers tooltip zones with BulleSur, and DessinerLaBulle resolves them from DessinerDessus.
 * Pinning, following and abandoning go through TrackedQuests, confirmation cards and PacketSender.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Gwen.Skin.Texturing;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.GameObjects;
using Intersect.Models;
using Intersect.Network.Packets.Server;
using Art = Intersect.Client.Interface.Game.Techniques.TechniqueArt;

namespace Intersect.Client.Interface.Game.Quetes;

internal sealed partial class FenetreJournal : FenetreCharte
{
    /// <summary>
    /// Completed entries are sorted with story entries first (key 0, all others 1), then by chapter
    /// number with the highest first, then by OrderValue with the highest first. For example, story
    /// quests in chapters 2 and 3 list chapter 3 first, and every side quest follows all story
    /// quests.
    /// </summary>
    private static IEnumerable<Entree> Terminees(IEnumerable<Entree> entrees) =>
        entrees.Where(entree => entree.Etat == Etat.Terminee)
            .OrderBy(entree => entree.Genre != Genre.Histoire ? 1 : 0)
            .ThenByDescending(entree => NumeroDeChapitre(entree.Quete))
            .ThenByDescending(entree => entree.Quete.OrderValue);

    private void GrouperEnCours(List<Element> elements, Genre genre)
    {
        // Only entries that pass Garder count. An empty result returns early, so no header row is
        // added for a category with nothing to show.
        var entrees = EnCours(genre).Where(Garder).ToList();
        if (entrees.Count == 0)
        {
            return;
        }

        string titre;
        string detail;
        Color couleur;
        switch (genre)
        {
            case Genre.Histoire:
                {
                    // The story header takes its folder from the first kept entry only. A null
                    // folder becomes an empty string before it is translated.
                    var dossier = entrees[0].Quete.Folder?.Trim() ?? string.Empty;
                    var chapitre = StoryThread.ChapterTitle(dossier);
                    titre = Strings.Journal.CatHistoire;
                    // The detail reads "folder · chapter" when ChapterTitle returns non-empty
                    // text, and otherwise shows the translated folder alone.
                    detail = chapitre is { Length: > 0 } ? Traduction.Contenu(dossier) + " · " + chapitre : Traduction.Contenu(dossier);
                    couleur = Art.Gold;
                }

                break;
            case Genre.Enseignement:
                titre = Strings.Journal.CatEnseignements;
                // The count is the number of entries that passed Garder, not every in-progress
                // entry of this kind.
                detail = Strings.Journal.DetailNEnCours.ToString(entrees.Count);
                couleur = Violet;
                break;
            case Genre.Quotidienne:
                titre = Strings.Journal.CatQuotidiennes;
                detail = Strings.Journal.DetailQuotidienne;
                couleur = Art.Cyan;
                break;
            default:
                titre = Strings.Journal.CatAnnexes;
                detail = Strings.Journal.DetailNEnCours.ToString(entrees.Count);
                couleur = Art.Green;
                break;
        }

        Grouper(elements, titre, detail, couleur, entrees);
    }

    /// <summary>
    /// Adds one header row, with a null entry, followed by one row per entry, and every row shares
    /// the same colour. Empty input adds nothing, so no header ever appears without entries under
    /// it.
    /// </summary>
    private static void Grouper(List<Element> elements, string titre, string detail, Color couleur, IEnumerable<Entree> entrees)
    {
        // Materialising once lets the empty check and the row projection use the same items
        // without enumerating the source twice.
        var liste = entrees.ToList();
        if (liste.Count == 0)
        {
            return;
        }

        elements.Add(new Element(null, titre, detail, couleur));
        elements.AddRange(liste.Select(entree => new Element(entree, string.Empty, string.Empty, couleur)));
    }

    private void SuivreLaVue(List<Element> elements)
    {
        // The view key prefers the search text over the category and appends the tracked-only
        // flag. For example, query "loup" with the flag set gives "?loup|True", while no query
        // gives "<category>|False".
        var cleDeLaVue = $"{(_requete.Length > 0 ? "?" + _requete : _categorie.ToString())}|{_suiviesSeulement}";
        var index = elements.FindIndex(element => element.Entree?.Cle == _choisie);

        // Selection and scroll are recomputed only when the view key changes. Otherwise the user's
        // scroll position is kept from frame to frame.
        if (cleDeLaVue != _vueAffichee)
        {
            _vueAffichee = cleDeLaVue;
            // When the current selection is not in the new view, the fallback order is the guided
            // quest's "q:<id>" key, then the first non-header row, then an empty selection.
            if (index < 0)
            {
                var guidee = $"q:{Entities.QuestMarkers.GuidedQuest()}";
                index = elements.FindIndex(element => element.Entree?.Cle == guidee);
                if (index < 0)
                {
                    index = elements.FindIndex(element => !element.EstUnGroupe);
                }

                _choisie = index >= 0 ? elements[index].Entree!.Cle : string.Empty;
            }

            // The scroll start moves one row up when the row above the selection is a group
            // header, so the header stays visible. For example, a selection at 5 under a header at
            // 4 gives _premier 4.
            _premier = index >= 0 ? Math.Max(0, index - (index > 0 && elements[index - 1].EstUnGroupe ? 1 : 0)) : 0;
            // A start within the first three rows snaps to the top so the list isn't shifted by a
            // small amount.
            if (_premier <= 2)
            {
                _premier = 0;
            }
        }
        else if (index < 0 && _choisie.Length > 0)
        {
            // In an unchanged view, a selection that has disappeared falls back to the first
            // non-header row's key, or to an empty string when that row has no entry.
            _choisie = elements.FirstOrDefault(element => !element.EstUnGroupe).Entree?.Cle ?? string.Empty;
        }
    }

    private void ChoisirCategorie(Categorie categorie)
    {
        // An active search is cleared because the view key gives the query priority, and a
        // category click would otherwise have no visible effect.
        if (_requete.Length > 0)
        {
            _recherche.Text = string.Empty;
            _requete = string.Empty;
        }

        _categorie = categorie;
    }

    /// <summary>
    /// Clears both the text box and the stored query, then removes focus from the search box.
    /// </summary>
    private void Effacer()
    {
        _recherche.Text = string.Empty;
        _requete = string.Empty;
        _recherche.Focus(false);
    }

    private static void Punaiser(Guid questId)
    {
        // Toggle returns false when it cannot act. The message reports a limit of 5, which matches
        // the "/ 5" shown in the header.
        if (!TrackedQuests.Toggle(questId))
        {
            ChatboxMsg.AddMessage(new ChatboxMsg(Strings.QuestLog.TrackFull.ToString(5), CustomColors.Alerts.Error));
        }
    }

    /// <summary>
    /// The story quest, or the quest already being followed, sends following back to the story. Any
    /// other quest is pinned first if it isn't pinned and a slot is free, and it is followed even
    /// when no slot was free.
    /// </summary>
    private static void Flecher(QuestDescriptor quete)
    {
        if (TrackedQuests.IsStory(quete.Id))
        {
            TrackedQuests.FollowStory();
            return;
        }

        if (TrackedQuests.Followed == quete.Id)
        {
            TrackedQuests.FollowStory();
            return;
        }

        if (!TrackedQuests.IsPinned(quete.Id) && !TrackedQuests.IsFull)
        {
            TrackedQuests.Toggle(quete.Id);
        }

        TrackedQuests.Follow(quete.Id);
    }

    private static void DemanderAbandon(QuestDescriptor quete)
    {
        var id = quete.Id;
        // The abandon packet is sent only from the confirm callback, using the id captured before
        // the dialog opens.
        ConfirmCardWindow.Open(new ConfirmCardRequest
        {
            Title = Strings.ConfirmCard.AbandonTitle,
            Heading = quete.Name,
            Prompt = Strings.ConfirmCard.AbandonPrompt,
            Detail = Strings.ConfirmCard.AbandonDetail,
            ConfirmLabel = Strings.ConfirmCard.Abandon,
            Danger = true,
            Emblem = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Gui, "galvoria_embleme_quete.png"),
        }, () => PacketSender.SendAbandonQuest(id));
    }

    private static void DemanderAbandon(Entree entree)
    {
        // The prompt text depends on the entry's Sorte, and anything other than Criminel or Ruban
        // uses the bounty text.
        var question = entree.Sorte switch
        {
            Sorte.Criminel => Strings.Journal.AbandonContratCriminel,
            Sorte.Ruban => Strings.Journal.AbandonContratRuban,
            _ => Strings.Journal.AbandonContratPrime,
        };

        Action action;
        // A ribbon contract takes precedence over a wanted contract. An entry with neither returns
        // without opening a dialog.
        if (entree.Ruban is { } ruban)
        {
            var cle = ruban.Key;
            action = () => PacketSender.SendRibbonContract(cle, false);
        }
        else if (entree.Contrat is { } contrat)
        {
            // Kind and target are copied into locals so the callback sends the values read when
            // the dialog opened.
            var sorte = contrat.Kind;
            var cible = contrat.TargetId;
            action = () =>
            {
                WantedBoardWindow.IgnorerLeProchainPanneau();
                PacketSender.SendWantedContract(sorte, cible, false);
            };
        }
        else
        {
            return;
        }

        ConfirmCardWindow.Open(new ConfirmCardRequest
        {
            Title = Strings.Journal.AbandonContratTitre,
            Heading = TitreDe(entree),
            Prompt = Strings.Journal.AbandonContratQuestion,
            Detail = question,
            ConfirmLabel = Strings.ConfirmCard.Abandon,
            Danger = true,
            Emblem = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Gui, "galvoria_embleme_quete.png"),
        }, action);
    }

    /// <summary>
    /// Each wheel notch scrolls one row, up when delta is positive, clamped to 0.._premierMax. For
    /// example, scrolling up at row 0 stays at 0. This only applies while the window is shown and
    /// the pointer is over the list, and otherwise the event goes to the base handler.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var souris = LocalMouse();
        if (!IsHidden && _liste.Contains(souris.X, souris.Y))
        {
            _premier = Math.Clamp(_premier + (delta > 0 ? -1 : 1), 0, _premierMax);
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    /// <summary>
    /// Finds the current task through the progress TaskId. The total is non-zero only for a real
    /// objective with a positive quantity, and progress is clamped to it. For example, quantity 10
    /// with progress 12 gives (10, 10). No progress gives (null, 0, 0, -1).
    /// </summary>
    private static (QuestTaskDescriptor? Tache, int Fait, int Total, int Index) OuEnEst(Entree entree)
    {
        var quete = entree.Quete;
        var index = entree.Progres is { } progres
            ? quete.Tasks.FindIndex(tache => tache.Id == progres.TaskId)
            : -1;

        var tache = index >= 0 ? quete.Tasks[index] : null;
        var total = tache is { Objective: not Intersect.Framework.Core.GameObjects.Quests.QuestObjective.None, Quantity: > 0 } ? tache.Quantity : 0;
        var fait = total > 0 ? Math.Clamp(entree.Progres!.TaskProgress, 0, total) : 0;
        return (tache, fait, total, index);
    }

    /// <summary>
    /// A quest title comes first, then a ribbon title. Any other entry is treated as a wanted
    /// contract.
    /// </summary>
    private static string TitreDe(Entree entree)
    {
        if (entree.Quete is { } quete)
        {
            return quete.Name;
        }

        if (entree.Ruban is { } ruban)
        {
            return ruban.Kind switch
            {
                RibbonContractKind.Smuggling => Strings.RubanRouge.TrackerSmuggling.ToString(ruban.Name),
                RibbonContractKind.Sabotage => Strings.Recherche.SuiviSabotage.ToString(ruban.Name),
                _ => Strings.RubanRouge.TrackerHead.ToString(ruban.Name),
            };
        }

        var contrat = entree.Contrat!;
        if (contrat.Kind != WantedContractKind.Criminal)
        {
            return contrat.Completed
                ? Strings.WantedBoard.TrackerCompleted.ToString(contrat.Name)
                : Strings.WantedBoard.TrackerPolice.ToString(contrat.Name);
        }

        return Strings.WantedBoard.TrackerCriminal.ToString(contrat.Name);
    }

    private static string SousTitreDe(Entree entree)
    {
        if (entree.Quete is { } quete)
        {
            return entree.Genre switch
            {
                Genre.Histoire => StoryThread.ChapterTitle(quete.Folder) is { Length: > 0 } chapitre
                    ? Traduction.Contenu(quete.Folder.Trim()) + " · " + chapitre
                    : Traduction.Contenu(quete.Folder.Trim()),
                Genre.Enseignement => Strings.Journal.SousEnseignement,
                Genre.Quotidienne => Strings.Journal.SousQuotidienne,
                _ => Strings.Journal.SousAnnexe,
            };
        }

        if (entree.Ruban is { } ruban)
        {
            return Strings.Journal.SousRuban.ToString(NomDuGenre(ruban.Kind));
        }

        var contrat = entree.Contrat!;
        if (contrat.Kind == WantedContractKind.Criminal)
        {
            return Strings.Journal.SousCriminel;
        }

        // A fulfilled bounty shows elapsed time as the contract's minutes, with negatives read as
        // 0, plus the minutes since the contract list was received. An open bounty shows a level
        // of at least 1.
        return contrat.Completed
            ? Strings.Journal.SousPrimeRemplie.ToString(WantedPlaces.Elapsed(Math.Max(0, contrat.Minutes) + Vieillesse(Globals.WantedContractsAt)))
            : Strings.Journal.SousPrime.ToString(Math.Max(1, contrat.Level));
    }

    /// <summary>
    /// The quantity suffix is added only for Deliver or Gather tasks with a quantity above 1 and no
    /// description. For example, a Gather task of 3 becomes "objective (3)".
    /// </summary>
    private static string TexteDEtape(QuestTaskDescriptor tache)
    {
        var objet = QuestTrackerPanel.ObjectiveOf(tache);
        var emporte = tache.Objective is Intersect.Framework.Core.GameObjects.Quests.QuestObjective.Deliver or Intersect.Framework.Core.GameObjects.Quests.QuestObjective.Gather;
        return emporte && tache.Quantity > 1 && string.IsNullOrWhiteSpace(tache.Description)
            ? $"{objet} ({tache.Quantity})"
            : objet;
    }

    private static string NomDuGenre(RibbonContractKind genre) => genre switch
    {
        RibbonContractKind.Smuggling => Strings.RubanRouge.KindSmuggling,
        RibbonContractKind.Sabotage => Strings.RubanRouge.KindSabotage,
        _ => Strings.RubanRouge.KindHead,
    };

    /// <summary>
    /// Gives whole minutes since recuA, rounded down and never negative. For example, 150000 ms
    /// elapsed gives 2.
    /// </summary>
    private static int Vieillesse(long recuA) => Math.Max(0, (int)((Intersect.Framework.Core.Timing.Global.Milliseconds - recuA) / 60000));

    private static string OuDe(Entree entree)
    {
        if (entree.Ruban is { } ruban)
        {
            var connue = WantedPlaces.ZoneOf(ruban.MapId);
            // A known zone for the map comes first, then the trimmed stated place, then the
            // unknown-place text.
            var lieu = connue.Length > 0 ? connue : ruban.Place?.Trim() is { Length: > 0 } indique ? indique : Strings.WantedBoard.UnknownPlace.ToString();
            return ruban.Kind switch
            {
                RibbonContractKind.Smuggling => Strings.RubanRouge.TrackerDeliver.ToString(lieu),
                RibbonContractKind.Sabotage => Strings.Recherche.SuiviSabotageOu.ToString(ruban.Place?.Trim() is { Length: > 0 } corps ? corps : lieu),
                _ => Strings.RubanRouge.HeadSeen.ToString(lieu, WantedPlaces.Elapsed(Math.Max(0, ruban.Minutes) + Vieillesse(Globals.RibbonContractAt))),
            };
        }

        var contrat = entree.Contrat!;
        if (contrat.Kind == WantedContractKind.Criminal)
        {
            var connue = WantedPlaces.ZoneOf(contrat.MapId);
            // A negative minute count or an empty map id means the criminal has no sighting, so
            // the "never seen" text is shown instead of a place and time.
            return contrat.Minutes < 0 || contrat.MapId == Guid.Empty
                ? Strings.WantedBoard.NeverSeen
                : Strings.WantedBoard.LastSeen.ToString(connue.Length > 0 ? connue : Strings.WantedBoard.UnknownPlace.ToString(), WantedPlaces.Elapsed(contrat.Minutes + Vieillesse(Globals.WantedContractsAt)));
        }

        return contrat.Completed
            ? Strings.WantedBoard.TrackerGoBack
            : Strings.WantedBoard.Spotted.ToString(LieuDePrime(contrat));
    }

    private static string LieuDePrime(WantedContractEntryPacket contrat)
    {
        var connue = WantedPlaces.ZoneOf(contrat.MapId);
        var indique = contrat.Place?.Trim() ?? string.Empty;
        // The zone and the stated place are merged without repeating the zone. For example, zone
        // "Port" with "Port docks" gives "Port docks", with "north gate" gives "Port, north gate",
        // and with no place gives "Port".
        var lieu = connue.Length == 0
            ? indique
            : indique.Length == 0 || indique.Contains(connue, StringComparison.OrdinalIgnoreCase)
                ? indique.Length == 0 ? connue : indique
                : connue + ", " + indique;
        return lieu.Length > 0 ? lieu : Strings.WantedBoard.UnknownPlace.ToString();
    }

    private static string Presence(WantedContractEntryPacket contrat)
    {
        if (!contrat.Online)
        {
            // Offline minutes below zero mean no known time, so only the plain offline text is
            // shown.
            return contrat.OfflineMinutes < 0
                ? Strings.WantedBoard.Offline.ToString()
                : Strings.WantedBoard.OfflineSince.ToString(WantedPlaces.Elapsed(contrat.OfflineMinutes + Vieillesse(Globals.WantedContractsAt)));
        }

        return Strings.WantedBoard.Online;
    }

    /// <summary>
    /// Contract kinds use fixed colours, and a bounty turns gold once completed. Quests use green
    /// when finished and otherwise the colour of their kind.
    /// </summary>
    private static Color CouleurDe(Entree entree) => entree.Sorte switch
    {
        Sorte.Prime => entree.Contrat!.Completed ? Art.Gold : BleuPolice,
        Sorte.Criminel => Art.Red,
        Sorte.Ruban => Brun,
        _ => entree.Etat == Etat.Terminee ? Art.Green : entree.Genre switch
        {
            Genre.Histoire => Art.Gold,
            Genre.Enseignement => Violet,
            Genre.Quotidienne => Art.Cyan,
            _ => Art.Green,
        },
    };

    private static string Montant(long valeur) => MarketWindow.FormatAmount(valeur);

    protected override void Dessiner(Base renderer, long now)
    {
        DessinerCadre(renderer);
        var croix = DessinerBarre(renderer, Strings.QuestLog.Title);
        // Tooltip zones and the list rectangle are reset every frame before redrawing, so stale
        // hit areas are not used. This reset happens before the player check, so the zones stay
        // empty while no player exists.
        _zonesBulles.Clear();
        _liste = default;

        var me = Globals.Me;
        if (me is null)
        {
            return;
        }

        Actualiser(me);
        var elements = Vue();
        // Reconciling the selection before any drawing means the centre list and the detail sheet
        // both use this frame's selection and scroll start.
        SuivreLaVue(elements);

        DessinerEntete(renderer, croix);
        DessinerGauche(renderer, me);
        DessinerCentre(renderer, elements);
        DessinerFiche(renderer, me, elements);
    }

    protected override void DessinerDessus(Base renderer, long now)
    {
        DessinerEtiquette(renderer, now);
        DessinerLaBulle(renderer);
    }

    private void Panneau(Base renderer, Rectangle rect) => Art.Patch(renderer, "tech_panneau.png", rect, A(Art.White), 12);

    private void BulleSur(Rectangle rect, string cle, Func<Bulle> lire) => _zonesBulles.Add((rect, cle, lire));

    private void DessinerLaBulle(Base renderer)
    {
        if (!Survolee)
        {
            return;
        }

        var souris = LocalMouse();
        // Zones are scanned from the last one registered, so the zone drawn latest wins where
        // zones overlap. Only the first hit is drawn.
        for (var i = _zonesBulles.Count - 1; i >= 0; i--)
        {
            var (rect, cle, lire) = _zonesBulles[i];
            if (!rect.Contains(souris.X, souris.Y))
            {
                continue;
            }

            // The tooltip content is rebuilt only when the hovered key changes, and is otherwise
            // reused from the cache.
            if (_bulle is null || _bulleCle != cle)
            {
                _bulleCle = cle;
                _bulle = lire();
            }

            DessinerBulle(renderer, _bulle, rect);
            break;
        }
    }

    /// <summary>
    /// Header items are laid out right to left from the close button. Each draw returns its width,
    /// which is subtracted together with a gap before the next item.
    /// </summary>
    private void DessinerEntete(Base renderer, int croix)
    {
        var centre = _d.Y(23f);
        var droite = croix - _d.L(18f);
        var compte = $"{TrackedQuests.Count} / {5}";
        droite -= Art.TextRight(renderer, Art.Heavy, Pt(16f), compte, droite, centre, A(Art.Gold)) + _d.L(10f);
        droite -= Etiquette(renderer, Strings.Journal.EnteteSuivies, droite, centre) + _d.L(GroupeHauteur);
        // The story segment is drawn only when the story quest exists and RankOf returns a rank.
        if (QuestDescriptor.TryGet(Globals.StoryQuestId, out var histoire) &&
            StoryThread.RankOf(histoire) is { } rang)
        {
            var valeur = Strings.Journal.EnteteHistoireValeur.ToString(Traduction.Contenu(histoire.Folder.Trim()), rang.Item1, rang.Item2);
            droite -= Art.TextRight(renderer, Art.Heavy, Pt(16f), valeur, droite, centre, A(Art.Text)) + _d.L(10f);
            Etiquette(renderer, Strings.Journal.CatHistoire, droite, centre);
        }
    }

    /// <summary>
    /// Draws the label upper-cased and letter-spaced, ending at droite, and returns its width so
    /// callers can move left by it.
    /// </summary>
    private int Etiquette(Base renderer, string texte, int droite, int centre)
    {
        var majuscules = texte.ToUpperInvariant();
        var largeur = Art.SpacedWidth(renderer, Art.Label, Pt(10f), majuscules, _d.Em(0.16f, 10f));
        Art.Spaced(renderer, Art.Label, Pt(10f), majuscules, droite - largeur, centre + _d.L(1f), _d.Em(0.16f, 10f), A(Art.Dim));
        return largeur;
    }

    private void DessinerGauche(Base renderer, Entities.Player me)
    {
        Panneau(renderer, _d.R(RailLeft, 58f, RailWidth, BodyHeight));
        DessinerHistoire(renderer, me);
        // The category list runs from y 214 down to the bottom edge returned by DessinerAEcran.
        var bas = DessinerAEcran(renderer);
        DessinerCategories(renderer, 214f, bas);
    }
}
