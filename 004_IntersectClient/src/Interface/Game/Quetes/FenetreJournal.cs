using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.GameObjects;
using Intersect.Models;
using Intersect.Network.Packets.Server;

using Microsoft.Extensions.Logging;

namespace Intersect.Client.Interface.Game.Quetes;

/// <summary>
/// Journal des quêtes, en fenêtre flottante : les quêtes du carnet — histoire,
/// enseignements, annexes, quotidiennes — et les contrats, primes, criminels et ruban à
/// remettre. Partage la fenêtre-charte des Techniques.
/// </summary>
internal sealed partial class FenetreJournal : FenetreCharte
{
    // Même géométrie que la fiche de Technique et le Personnage : la même feuille de
    // papier que le reste de la charte.
    private const float Largeur = 1240f;
    private const float Hauteur = 748f;
    private const float BodyTop = 58f;
    private const float BodyHeight = 676f;
    private const float BodyBas = 734f;

    // Trois colonnes, sur le patron de la fenêtre des techniques : des catégories, la
    // liste, et à droite ce que l'on a choisi — ici le récit de la quête.
    private const float RailLeft = 14f;
    private const float RailWidth = 232f;
    private const float CenterLeft = 258f;
    private const float CenterWidth = 630f;
    private const float FicheLeft = 900f;
    private const float FicheWidth = 326f;
    private const float ChampTop = 58f;
    private const float ChampHeight = 40f;
    // Les filtres et la recherche : une rangée, sur le papier, tout en haut.
    private const float FiltresLargeur = 200f;
    private const float ChampLargeur = 420f;
    private const float TitreTop = 112f;
    private const float TitreHeight = 30f;
    private const float EnteteTop = 144f;
    private const float EnteteHeight = 24f;
    private const float ListeTop = 170f;
    private const float LigneWidth = 614f;
    private const float LigneHeight = 54f;
    private const float Pas = 4f;
    private const float GroupeHauteur = 26f;
    private const float PiedHeight = 30f;
    private const float PiedTop = 704f;
    private const float ListeBas = 694f;
    // Les colonnes de la liste sont identiques sous tout groupe, pour que les en-têtes
    // restent alignés.
    private const float ColonneNom = 64f;
    private const float ColonneOu = 280f;
    private const float ColonneOuLargeur = 170f;
    private const float RecompenseDroite = 574f;
    private const float ColonnePunaise = 581f;
    private const float HistoireHauteur = 156f;
    // La vitrine d'un contrat : photo d'identité à gauche, ce qu'il faut savoir à droite —
    // portée et règles, le minimum pour sortir.
    private const float VitrineTop = 72f;
    private const float VitrineHauteur = 118f;
    private const float BoutonHeight = 40f;
    private const float BoutonTop = 680f;

    private Categorie _categorie;
    private bool _suiviesSeulement;
    private int _premier;
    private int _premierMax;
    private Framework.GenericClasses.Rectangle _liste;

    private readonly TextBox _recherche;
    private string? _bulleCle;
    private Bulle? _bulle;
    private string _requete = string.Empty;

    private int _signatureEntrees = int.MinValue;
    private List<Entree> _entrees = [];

    /// <summary>La clé de la quête ou du contrat choisi — la vue reste là entre deux relevés.</summary>
    private string _choisie = string.Empty;
    private string _vueAffichee = "-";

    private readonly List<(Framework.GenericClasses.Rectangle zone, string cle, Func<Bulle> bulle)> _zonesBulles = [];

    public FenetreJournal(Canvas gameCanvas) : base(gameCanvas, nameof(FenetreJournal))
    {
        _recherche = new TextBox(this, "JournalRecherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 40,
            IsHidden = true,
        };

        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        _recherche.TextChanged += (_, _) =>
        {
            // A null text is trimmed through ?. and passed to Normaliser as null.
            _requete = PersonnageScreen.Normaliser(_recherche.Text?.Trim());
        };
        Interface.FocusComponents.Add(_recherche);
    }

    /// <summary>La place de la fenêtre : presque tout l'écran.</summary>
    protected override Framework.GenericClasses.Rectangle Place => new(180, 76, (int)Largeur, (int)Hauteur);

    /// <summary>Les quêtes ont changé : la liste sera relevée au prochain passage.</summary>
    public void Update(bool quetesChangees)
    {
        if (quetesChangees)
        {
            // int.MinValue is used as a "never computed" marker, so the next Actualiser always
            // rebuilds; a real hash equal to int.MinValue would skip one rebuild.
            _signatureEntrees = int.MinValue;
        }
    }

    public override void Show()
    {
        // The search box is placed only when the window goes from hidden to shown; later
        // placements happen in DoPrelayout.
        var etaitCachee = IsHidden;
        base.Show();

        if (etaitCachee)
        {
            PlacerRecherche();
        }
    }

    public override void Hide()
    {
        // Focus is released before hiding so keystrokes no longer go to the hidden search box.
        _recherche.Blur();
        base.Hide();
    }

    /// <summary>La quête précise : son onglet s'ouvre, elle y est.</summary>
    public void ShowQuest(Guid questId)
    {
        Ouvrir();
        // Le catalogue n'est chargé que sur un vrai serveur — en aperçu de charte il ne
        // l'est pas, et la quête reste là où l'on était : la clé, elle, suffit à choisir.
        if (QuestDescriptor.TryGet(questId, out var quete) &&
            Globals.Me is { } moi)
        {
            // The quest's state picks the tab: not started goes to To Do, finished to Completed,
            // anything else, including a null state, to In Progress.
            _categorie = EtatDe(moi, quete, out _) switch
            {
                Etat.AFaire => Categorie.AFaire,
                Etat.Terminee => Categorie.Terminees,
                _ => Categorie.EnCours,
            };
        }

        // The same "q:" prefix as in Actualiser; the key must match exactly or the chosen quest is
        // not found in the list.
        _choisie = $"q:{questId}";
        // Resetting to "-" forces the right-hand view to be redrawn for the new choice even if the
        // key is unchanged.
        _vueAffichee = "-";
    }

    /// <summary>Le contrat désigné, au mur ou au panneau : la fenêtre s'ouvre sur l'onglet des Contrats.</summary>
    public void ShowContract(string cle)
    {
        Ouvrir();
        _categorie = Categorie.Contrats;
        _choisie = cle;
        _vueAffichee = "-";
    }

    private void Ouvrir()
    {
        // Clearing the search when opening on a quest or contract matters because an active query
        // overrides the chosen category in Vue and could hide the target.
        if (_requete.Length > 0)
        {
            _recherche.Text = string.Empty;
            _requete = string.Empty;
        }

        // The pinned-only filter is also dropped so that an unpinned quest being opened is
        // visible.
        _suiviesSeulement = false;

        if (IsHidden)
        {
            Show();
        }

        BringToFront();
    }

    protected override void DoPrelayout(Framework.Gwen.Skin.Base skin)
    {
        base.DoPrelayout(skin);

        if (IsHidden)
        {
            return;
        }

        Placer();
        PlacerRecherche();
    }

    private void PlacerRecherche()
    {
        var zone = _d.R(296f, 63f, 348f, 30f);
        if (_recherche.IsHidden)
        {
            _recherche.IsHidden = false;
        }

        if (_recherche.FontSize != Pt(RailLeft))
        {
            _recherche.FontSize = Pt(RailLeft);
        }

        // Bounds and font are set only when they differ, so the per-layout call does not
        // invalidate the control every frame.
        if (_recherche.X != zone.X || _recherche.Y != zone.Y || _recherche.Width != zone.Width || _recherche.Height != zone.Height)
        {
            _recherche.SetBounds(zone.X, zone.Y, zone.Width, zone.Height);
        }
    }

    private static Etat? EtatDe(Entities.Player me, QuestDescriptor quete, out QuestProgress progres)
    {
        progres = null!;

        if (me.QuestProgress.TryGetValue(quete.Id, out var p))
        {
            progres = p;

            // A non-empty TaskId is checked before Completed, so a repeatable quest that was
            // completed once and restarted counts as in progress, not finished.
            if (p.TaskId != Guid.Empty)
            {
                return Etat.EnCours;
            }

            if (p.Completed)
            {
                return quete.LogAfterComplete ? Etat.Terminee : null;
            }
        }

        // Returns null when the quest is neither in progress, nor a logged completion, nor
        // offerable and not hidden; callers skip null entries entirely, so such quests never
        // appear in any tab or count.
        return quete.LogBeforeOffer && !me.HiddenQuests.Contains(quete.Id) ? Etat.AFaire : null;
    }

    private static Genre GenreDe(QuestDescriptor quete)
    {
        if (StoryThread.IsStoryQuest(quete))
        {
            return Genre.Histoire;
        }

        if (quete.Repeatable)
        {
            return Genre.Quotidienne;
        }

        // Only a folder named "Enseignements", ignoring case and surrounding spaces, makes a
        // lesson; story and repeatable checks take precedence over the folder.
        return string.Equals(quete.Folder?.Trim(), "Enseignements", StringComparison.OrdinalIgnoreCase)
            ? Genre.Enseignement
            : Genre.Annexe;
    }

    private static int NumeroDeChapitre(QuestDescriptor quete)
    {
        // Keeps every digit in the folder name, in order; a folder with no digits gives 0, and
        // digits too long for int also give 0.
        var chiffres = new string((quete.Folder ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(chiffres, out var n) ? n : 0;
    }

    /// <summary>Tout ce que l'état du joueur et ses contrats conditionnent — dans un seul de hash.</summary>
    private static int Signature(Entities.Player me)
    {
        var empreinte = new HashCode();

        foreach (var (id, progres) in me.QuestProgress)
        {
            empreinte.Add(id);
            empreinte.Add(progres.TaskId);
            empreinte.Add(progres.TaskProgress);
            empreinte.Add(progres.Completed);
        }

        // Only the length of HiddenQuests is hashed, so swapping one hidden quest for another with
        // the same count does not trigger a rebuild.
        empreinte.Add(me.HiddenQuests.Length);
        empreinte.Add(QuestDescriptor.Lookup.Count);
        empreinte.Add(Globals.WantedContracts);
        empreinte.Add(Globals.WantedContractsAt);
        empreinte.Add(Globals.RibbonContract);
        empreinte.Add(Globals.RibbonContractAt);
        return empreinte.ToHashCode();
    }

    private void Actualiser(Entities.Player me)
    {
        // The signature folds in progress per quest, the hidden-quest count, catalogue size and
        // both contract lists with their timestamps; if none changed, the previous entries are
        // kept and nothing is rebuilt.
        var signature = Signature(me);
        if (signature == _signatureEntrees)
        {
            return;
        }

        _signatureEntrees = signature;
        var entrees = new List<Entree>();

        foreach (var quete in QuestDescriptor.Lookup.Values.OfType<QuestDescriptor>())
        {
            if (EtatDe(me, quete, out var progres) is not { } etat)
            {
                continue;
            }

            var objectifs = string.Join(" ", quete.Tasks.Select(
                tache => QuestTrackerPanel.ObjectiveOf(tache)
            ));
            var dossier = quete.Folder?.Trim() ?? string.Empty;
            var cherche = PersonnageScreen.Normaliser(
                $"{quete.Name} {Traduction.Contenu(dossier)} {StoryThread.ChapterTitle(dossier)} {objectifs}"
            );

            entrees.Add(new Entree($"q:{quete.Id}", Sorte.Quete, cherche)
            {
                Quete = quete,
                Progres = progres,
                Etat = etat,
                Genre = GenreDe(quete),
            });
        }

        // Les cartes : la même liste que les panneaux et que le mur, une seule fois par cible.
        var vus = new HashSet<(WantedContractKind, Guid)>();

        foreach (var entree in Globals.WantedContracts ?? [])
        {
            // Duplicate contracts for the same kind and target are dropped, keeping the first;
            // null entries in the server list are skipped rather than failing.
            if (entree is null || !vus.Add((entree.Kind, entree.TargetId)))
            {
                continue;
            }

            var sorte = entree.Kind == WantedContractKind.Bounty ? Sorte.Prime : Sorte.Criminel;
            var cherche = PersonnageScreen.Normaliser(
                $"{entree.Name} {entree.Place} {WantedPlaces.ZoneOf(entree.MapId)} {Strings.Journal.CatContrats}"
            );

            // The key encodes the kind as its integer value plus the target id, matching the
            // deduplication pair, so a bounty and a criminal contract on the same target stay
            // distinct.
            entrees.Add(new Entree($"c:{(int)entree.Kind}:{entree.TargetId}", sorte, cherche)
            {
                Contrat = entree,
                Etat = Etat.EnCours,
            });
        }

        // Le ruban à remettre, quand il y en a un.
        if (Globals.RibbonContract is { } ruban)
        {
            var cherche = PersonnageScreen.Normaliser(
                $"{ruban.Name} {ruban.Place} {WantedPlaces.ZoneOf(ruban.MapId)} {Strings.Journal.GroupeRuban} {Strings.Journal.CatContrats}"
            );

            entrees.Add(new Entree($"r:{ruban.Key}", Sorte.Ruban, cherche)
            {
                Ruban = ruban,
                Etat = Etat.EnCours,
            });
        }

        _entrees = entrees;
    }

    /// <summary>
    /// Les quêtes en cours, d'un seul genre quand il est donné, ordonnées par genre, puis
    /// par rang, puis par nom.
    /// </summary>
    private IEnumerable<Entree> EnCours(Genre? genre) =>
        _entrees
            .Where(entree => entree.Sorte == Sorte.Quete &&
                             entree.Etat == Etat.EnCours &&
                             (genre is not { } voulu || entree.Genre == voulu))
            .OrderBy(entree => entree.Genre).ThenBy(entree => entree.Quete.OrderValue)
            .ThenBy(entree => entree.Quete.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Les contrats, par sorte, les accomplis après les autres.</summary>
    private IEnumerable<Entree> Contrats() => _entrees
        .Where(entree => entree.EstUnContrat)
        .OrderBy(entree => entree.Sorte).ThenBy(entree => entree.Contrat?.Completed ?? false);

    /// <summary>Le nombre affiché sur chaque bouton : les quêtes de l'onglet.</summary>
    private int Nombre(Categorie categorie) => categorie switch
    {
        Categorie.EnCours => EnCours(null).Count() + Contrats().Count(),
        Categorie.Histoire => EnCours(Genre.Histoire).Count(),
        Categorie.Enseignements => EnCours(Genre.Enseignement).Count(),
        Categorie.Annexes => EnCours(Genre.Annexe).Count(),
        Categorie.Quotidiennes => EnCours(Genre.Quotidienne).Count(),
        Categorie.Contrats => Contrats().Count(),
        Categorie.AFaire => _entrees.Count(entree => entree.Etat == Etat.AFaire),
        _ => _entrees.Count(entree => entree.Etat == Etat.Terminee),
    };

    /// <summary>
    /// Le suivi retient les contrats et les quêtes en cours épinglées.
    /// </summary>
    private bool Garder(Entree entree) =>
        !_suiviesSeulement ||
        entree.EstUnContrat ||
        entree.Quete is { } quete && entree.Etat == Etat.EnCours && TrackedQuests.IsPinned(quete.Id);

    private List<Element> Vue()
    {
        var elements = new List<Element>();
        List<Entree> filtrees;

        // Une recherche : toutes les catégories, groupées par genre pour le carnet, et
        // les contrats après ; comme la fenêtre des techniques.
        if (_requete.Length > 0)
        {
            filtrees = _entrees
                .Where(entree => entree.Cherche.Contains(_requete, StringComparison.Ordinal) && Garder(entree))
                .ToList();

            // During a search, contracts are excluded from the in-progress group even though their
            // state is EnCours, so each appears only once, under Contracts.
            Grouper(elements, Strings.Journal.CatEnCours, string.Empty, TechniqueArt.Ki,
                filtrees.Where(entree => !entree.EstUnContrat && entree.Etat == Etat.EnCours)
                    .OrderBy(entree => entree.Genre).ThenBy(entree => entree.Quete.OrderValue));

            Grouper(elements, Strings.Journal.CatContrats, string.Empty, KiClair,
                filtrees.Where(entree => entree.EstUnContrat));

            Grouper(elements, Strings.Journal.CatAFaire, string.Empty, TechniqueArt.Dim,
                filtrees.Where(entree => entree.Etat == Etat.AFaire).OrderBy(entree => entree.Quete.OrderValue));

            Grouper(elements, Strings.Journal.CatTerminees, string.Empty, TechniqueArt.Green,
                Terminees(filtrees));

            return elements;
        }

        // Sans recherche : les groupes de la catégorie choisie.
        switch (_categorie)
        {
            case Categorie.EnCours:
                GrouperEnCours(elements, Genre.Histoire);
                GrouperEnCours(elements, Genre.Enseignement);
                GrouperEnCours(elements, Genre.Annexe);
                GrouperEnCours(elements, Genre.Quotidienne);

                var contrats = Contrats().Where(Garder).ToList();
                var max = Math.Max(1, Options.Instance.Karma.WantedMaxContracts);
                // The counter compares bounty and criminal contracts against the limit; the ribbon
                // does not count. Math.Max keeps the displayed maximum at least 1 when the option
                // is zero or negative.
                var primes = contrats.Count(entree => entree.Sorte != Sorte.Ruban);
                Grouper(elements, Strings.Journal.CatContrats, Strings.Journal.DetailContrats.ToString(primes, max), KiClair, contrats);
                break;

            case Categorie.Histoire:
                GrouperEnCours(elements, Genre.Histoire);
                break;

            case Categorie.Enseignements:
                GrouperEnCours(elements, Genre.Enseignement);
                break;

            case Categorie.Annexes:
                GrouperEnCours(elements, Genre.Annexe);
                break;

            case Categorie.Quotidiennes:
                GrouperEnCours(elements, Genre.Quotidienne);
                break;

            case Categorie.Contrats:
                var contratsSuivis = Contrats().Where(Garder).ToList();
                Grouper(elements, Strings.Journal.GroupePrimes, Strings.Journal.DetailPrimes, BleuPolice,
                    contratsSuivis.Where(entree => entree.Sorte == Sorte.Prime));
                Grouper(elements, Strings.Journal.GroupeCriminels, Strings.Journal.DetailCriminels, TechniqueArt.Red,
                    contratsSuivis.Where(entree => entree.Sorte == Sorte.Criminel));
                Grouper(elements, Strings.Journal.GroupeRuban, Strings.Journal.DetailRuban, Brun,
                    contratsSuivis.Where(entree => entree.Sorte == Sorte.Ruban));
                break;

            case Categorie.AFaire:
                Grouper(elements, Strings.Journal.CatAFaire, string.Empty, TechniqueArt.Dim,
                    _entrees.Where(entree => entree.Etat == Etat.AFaire && Garder(entree))
                        .OrderBy(entree => entree.Quete.OrderValue));
                break;

            default:
                var terminees = Terminees(_entrees.Where(entree => entree.Etat == Etat.Terminee && Garder(entree))).ToList();

                // Finished story quests are grouped by trimmed folder, one group per chapter. The
                // total counts every quest in that folder, finished or not, so for example 3 done
                // out of 7 shows 3/7.
                foreach (var parChapitre in terminees.Where(entree => entree.Genre == Genre.Histoire).GroupBy(entree => entree.Quete.Folder?.Trim() ?? string.Empty))
                {
                    var dossier = parChapitre.Key;
                    // This count compares folders ignoring case, while GroupBy uses exact case, so
                    // folders that differ only in case form separate groups that share one total.
                    var chapitres = QuestDescriptor.Lookup.Values.OfType<QuestDescriptor>()
                        .Count(quete => string.Equals(quete.Folder?.Trim(), dossier, StringComparison.OrdinalIgnoreCase));
                    var titreChapitre = StoryThread.ChapterTitle(dossier);
                    var titre = titreChapitre is { Length: > 0 } ? $"{Traduction.Contenu(dossier)} · {titreChapitre}" : Traduction.Contenu(dossier);
                    Grouper(elements, titre, Strings.QuestLog.Progress.ToString(parChapitre.Count(), chapitres),
                        TechniqueArt.Gold, parChapitre);
                }

                Grouper(elements, Strings.Journal.CatEnseignements, string.Empty, Violet,
                    terminees.Where(entree => entree.Genre == Genre.Enseignement));
                // Daily quests are listed with side quests under Completed; there is no separate
                // group for them.
                Grouper(elements, Strings.Journal.CatAnnexes, string.Empty, TechniqueArt.Green,
                    terminees.Where(entree => entree.Genre is Genre.Annexe or Genre.Quotidienne));
                break;
        }

        return elements;
    }
}
