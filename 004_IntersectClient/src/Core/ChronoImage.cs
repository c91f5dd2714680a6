using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Text;
using Intersect.Client.Entities;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Core;

/// <summary>
/// Dit en une ligne où le temps d'une image s'en va, quand elle est longue — cinq fois par seconde
/// au plus, pour que le journal ne se noie pas — et tient un bilan des images et de la mémoire.
/// </summary>
internal static class ChronoImage
{
    private static readonly Stopwatch Montre = Stopwatch.StartNew();
    private static readonly Dictionary<string, double> Etapes = new(32);
    private static readonly List<string> Notes = new(8);

    private static double _debutImage = -1;
    private static double _secondeDesTraces;
    private static int _tracesDeLaSeconde;
    /// <summary>
    /// Starts at 4 ms and adapts, so the first frames are judged against a low estimate until it
    /// converges.
    /// </summary>
    private static double _periodeHabituelle = 4;
    /// <summary>
    /// Holds the collection counts per generation; a zero means not yet read, so the first frame
    /// reports no collection.
    /// </summary>
    private static readonly int[] RamasseMiettes = new int[3];

    // Nombre d'étapes citées au bilan.
    internal static int EtapesAuBilan { get; set; } = 10;

    // Le texte des traces et du bilan : un seul tampon, vidé à chaque usage.
    private static readonly StringBuilder Ligne = new(256);

    // Les dessins se lisent par différence du compteur du rendu, d'un tour à l'autre.
    private static readonly Dictionary<string, int> Dessins = new(32);

    // Le bilan cumule d'abord les temps et les dessins de chaque étape.
    private static readonly Dictionary<string, double> Moyennes = new(32);
    private static readonly Dictionary<string, int> DessinsMoyens = new(32);

    // La mémoire est comptée au vol, par thread : chaque étape s'encadre, et le delta se cumule à
    // part du temps.
    private static readonly Dictionary<string, long> Octets = new(32);
    private static readonly Dictionary<string, long> OctetsCumules = new(32);
    /// <summary>
    /// -1 means no summary period has started yet; it is set at the first accumulated frame.
    /// </summary>
    private static long _tousLesFilsAuDebutDuBilan = -1;
    /// <summary>
    /// Captured on the first NouvelleImage call, so the thread calling it defines the game thread.
    /// </summary>
    private static int _filDuJeu = -1;
    private static readonly StringBuilder LigneMemoire = new(512);

    public static double Maintenant => Montre.Elapsed.TotalMilliseconds;

    /// <summary>Numéro de l'image en cours, croissant depuis le premier tour du jeu.</summary>
    public static long Image { get; private set; }

    /// <summary>
    /// Mesure un bloc : <c>using (ChronoImage.Etape("journal"))</c>. Le temps se cumule à l'étape du
    /// nom donné ; <c>principale</c> dit qu'il compte dans le total de l'image, celui contre lequel
    /// le reste de l'image se juge — à ne passer que quand le bloc n'enveloppe pas un autre temps,
    /// sous peine de toutes les compter deux fois. <see cref="Mesure"/> tient sur la pile.
    /// </summary>
    public static Mesure Etape(string nom, bool principale = false) => new(nom, Maintenant, principale);

    public static void Ajouter(string nom, double millisecondes, bool principale = false)
    {
        // Repeated names in one frame add up rather than replace each other.
        Etapes[nom] = Etapes.TryGetValue(nom, out var deja) ? deja + millisecondes : millisecondes;

        if (principale)
        {
            // Only the main blocks count here; the remainder of the frame shown as screen wait is
            // the duration minus this sum.
            _principales += millisecondes;
        }
    }

    /// <summary>
    /// Une étape en cours de mesure : Dispose cumule son temps et les octets alloués pendant.
    /// </summary>
    public readonly struct Mesure : IDisposable
    {
        private readonly string _nom;
        private readonly double _debut;
        private readonly bool _principale;
        private readonly long _octets;

        public Mesure(string nom, double debut, bool principale)
        {
            _nom = nom;
            _debut = debut;
            _principale = principale;
            // Per-thread counter: allocations made by other threads during the block are not
            // counted.
            _octets = GC.GetAllocatedBytesForCurrentThread();
        }

        public void Dispose()
        {
            Ajouter(_nom, Maintenant - _debut, _principale);
            CompterLesOctets(_nom, _octets, GC.GetAllocatedBytesForCurrentThread());
        }
    }

    /// <summary>
    /// Après <c>graphics.Clear()</c> : repart le chrono des tours, avec le compteur de dessins et
    /// les octets alloués de ce moment.
    /// </summary>
    public static void DebutDesTours()
    {
        _dernierTour = Maintenant;
        _dessinsDuDernierTour = Graphics.Renderer?.DessinsDeLImage ?? 0;
        _octetsDuDernierTour = GC.GetAllocatedBytesForCurrentThread();
    }

    /// <summary>
    /// Coupe le tour : tout ce qui vient d'être fait reçoit le nom donné. Les tours s'additionnent
    /// d'une image à l'autre tant qu'ils ne sont pas coupés.
    /// </summary>
    public static void Tour(string nom)
    {
        var maintenant = Maintenant;
        Ajouter(nom, maintenant - _dernierTour);
        _dernierTour = maintenant;

        // Le nombre de dessins se lit par différence du compteur du rendu depuis le tour précédent.
        var tour = Graphics.Renderer?.DessinsDeLImage ?? 0;
        // Difference from the previous cut: if the previous tour read 120 draws and the renderer
        // now reads 150, this tour gets 30.
        Dessins[nom] = Dessins.TryGetValue(nom, out var deja) ? deja + tour - _dessinsDuDernierTour : tour - _dessinsDuDernierTour;
        _dessinsDuDernierTour = tour;

        // Le tour se referme dans la mémoire aussi.
        var maintenantOctets = GC.GetAllocatedBytesForCurrentThread();
        CompterLesOctets(nom, _octetsDuDernierTour, maintenantOctets);
        _octetsDuDernierTour = maintenantOctets;
    }

    /// <summary>
    /// Un fait sur l'image en cours — un secteur refait malgré le cache, un lot atypique — gardé
    /// pour l'éventuelle trace de lenteur. Sans effet quand cette image n'a rien montré de lent.
    /// </summary>
    public static void Noter(string note)
    {
        // At most eight notes per frame; further notes are dropped so a bad frame does not grow
        // the list.
        if (Notes.Count < 8)
        {
            Notes.Add(note);
        }
    }

    /// <summary>
    /// En tête de tour : juge l'image qui vient de finir (temps d'écran compris), la cumule au bilan,
    /// puis repart pour la suivante.
    /// </summary>
    public static void NouvelleImage(bool fenetreActive)
    {
        var maintenant = Maintenant;
        Image++;

        var pausees = GC.GetTotalPauseDuration();
        // Must run before the frame tables are cleared: it reads the allocation delta for the
        // frame that just ended.
        MesurerLaMemoireDeLImage();

        // Dedans seulement (fenêtre active des deux côtés) : un écart qui commence dehors n'est pas
        // une image lente, c'est un temps de veille.
        if (_debutImage >= 0 && fenetreActive && _fenetreActivePrecedente)
        {
            var durée = maintenant - _debutImage;

            // GC pause during the frame is the growth of the total pause since the frame started.
            Juger(durée, (pausees - _pausesAuDebutImage).TotalMilliseconds);
            Cumuler(maintenant, durée);
        }

        _pausesAuDebutImage = pausees;
        _fenetreActivePrecedente = fenetreActive;

        _debutImage = maintenant;
        // Clearing comes after judging and accumulating, which read these tables for the previous
        // frame.
        Etapes.Clear();
        Dessins.Clear();
        Octets.Clear();
        Notes.Clear();
        _principales = 0;

        for (var generation = 0; generation < RamasseMiettes.Length; generation++)
        {
            var passes = GC.CollectionCount(generation);

            // Skips generations still at zero, so a first read never looks like a new collection.
            if (RamasseMiettes[generation] != 0 && passes != RamasseMiettes[generation])
            {
                Noter($"ramasse-miettes gen{generation}");
            }

            RamasseMiettes[generation] = passes;
        }
    }

    private static double _principales;
    private static bool _fenetreActivePrecedente;

    // Le bilan agrège pour donner une lecture stable :
    private static double _debutDuBilan;
    private static double _dureeDuBilan;
    private static double _pireDuBilan;
    private static int _imagesDuBilan;
    private static int _longuesDuBilan;
    private static TimeSpan _pausesAuDebutDuBilan;

    // Les pauses du ramasse-miettes au début de l'image en cours.
    private static TimeSpan _pausesAuDebutImage;
    /// <summary>
    /// Milliseconds a single map layer or entity must take before it is noted.
    /// </summary>
    private const double SeuilDeLenteur = 2;

    // Le tour en cours : son début, et le compteur de dessins d'alors.
    private static double _dernierTour;
    private static int _dessinsDuDernierTour;

    // Les octets du jeu sont sa pression de ramasse-miettes.
    private static long _octetsDuDernierTour;
    private static long _octetsAuDebutImage;
    private static long _octetsDeLImage;
    private static long _octetsDuBilan;
    private static long _envoisDuBilan;
    private static long _texturesDuBilan;

    // L'écoute des événements du ramasse-miettes du runtime.
    private static Ecoute? _ecoute;

    private static void Cumuler(double maintenant, double duree)
    {
        // The period starts where its first frame began, and GC pauses are counted from there.
        if (_imagesDuBilan == 0)
        {
            _debutDuBilan = maintenant - duree;
            _pausesAuDebutDuBilan = GC.GetTotalPauseDuration();
        }

        _imagesDuBilan++;
        _dureeDuBilan += duree;
        _pireDuBilan = Math.Max(_pireDuBilan, duree);

        // A frame is long above max(1.6 × usual, usual + 5): at 10 ms usual that is 16 ms, at 4 ms
        // it is 9 ms.
        if (duree > Math.Max(_periodeHabituelle * 1.6, _periodeHabituelle + 5))
        {
            _longuesDuBilan++;
        }

        foreach (var (nom, ms) in Etapes)
        {
            Moyennes[nom] = Moyennes.TryGetValue(nom, out var deja) ? deja + ms : ms;
        }

        foreach (var (nom, dessins) in Dessins)
        {
            DessinsMoyens[nom] = DessinsMoyens.TryGetValue(nom, out var deja) ? deja + dessins : dessins;
        }

        CumulerLaMemoire();

        var fenetre = maintenant - _debutDuBilan;

        // A summary needs both at least 5 s and at least 30 frames; until then frames keep
        // accumulating.
        if (fenetre < 5000 || _imagesDuBilan < 30)
        {
            return;
        }

        Ligne.Clear();

        foreach (var (nom, ms) in Moyennes.OrderByDescending(etape => etape.Value).Take(EtapesAuBilan))
        {
            var parImage = ms / _imagesDuBilan;

            // Steps are sorted by descending time, so the first one under 0.05 ms per frame ends
            // the list.
            if (parImage < 0.05)
            {
                break;
            }

            Ligne.Append(Ligne.Length == 0 ? string.Empty : ", ")
                .Append(nom)
                .Append(' ')
                .Append(parImage.ToString("0.00"))
                .Append(" ms");

            if (DessinsMoyens.TryGetValue(nom, out var dessinsMoyens) && dessinsMoyens > 0)
            {
                Ligne.Append(" (").Append(dessinsMoyens / _imagesDuBilan).Append(" dessins)");
            }
        }

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Bilan des images : {Images} images en {Fenetre:0.0} s, {Moyenne:0.00} ms en moyenne ({Cadence:0} images/s), pire {Pire:0.0} ms, {Longues} longues ; {Lots} lots et {Dessins} dessins par image ; ramasse-miettes {Pauses:0.0} ms ; {Etapes}",
            _imagesDuBilan,
            fenetre / 1000,
            _dureeDuBilan / _imagesDuBilan,
            1000 * _imagesDuBilan / Math.Max(1, fenetre),
            _pireDuBilan,
            _longuesDuBilan,
            Graphics.Renderer?.LotsDeLImagePrecedente ?? 0,
            Graphics.Renderer?.DessinsDeLImagePrecedente ?? 0,
            (GC.GetTotalPauseDuration() - _pausesAuDebutDuBilan).TotalMilliseconds,
            Ligne.Length == 0 ? "aucune etape mesuree" : Ligne.ToString()
        );

        EcrireLaMemoire(fenetre, _imagesDuBilan);
        // The advice sees the same average frame time that is logged.
        ConseilDePerformances.Bilan(_dureeDuBilan / _imagesDuBilan);

        Moyennes.Clear();
        DessinsMoyens.Clear();
        _imagesDuBilan = 0;
        _longuesDuBilan = 0;
        _dureeDuBilan = 0;
        _pireDuBilan = 0;
    }

    /// <summary>
    /// Juge l'image contre la période habituelle, qui suit lentement les images longues et vite les
    /// autres ; une image longue s'écrit avec ses étapes les plus lourdes, cinq par seconde au plus.
    /// </summary>
    private static void Juger(double duree, double pauseGC)
    {
        var longue = duree > Math.Max(_periodeHabituelle * 1.6, _periodeHabituelle + 5);
        // The estimate moves 5 % toward normal frames but only 0.4 % toward long ones, capped at
        // 4× usual; with usual 10 ms and a 100 ms frame it rises only (40−10)×0.004 = 0.12 ms.
        _periodeHabituelle += (Math.Min(duree, _periodeHabituelle * 4) - _periodeHabituelle) * (longue ? 0.004 : 0.05);

        if (!longue)
        {
            return;
        }

        // The limit of five traces resets on each wall second of the stopwatch, not on a sliding
        // window.
        var seconde = Math.Floor(Maintenant / 1000);

        if (seconde != _secondeDesTraces)
        {
            _secondeDesTraces = seconde;
            _tracesDeLaSeconde = 0;
        }

        if (++_tracesDeLaSeconde > 5)
        {
            return;
        }

        Ligne.Clear();

        foreach (var (nom, ms) in Etapes.OrderByDescending(etape => etape.Value).Take(8))
        {
            if (ms < 0.3)
            {
                // Sorted by descending time, so once one step is under 0.3 ms the rest are too.
                break;
            }

            Ligne.Append(Ligne.Length == 0 ? string.Empty : ", ")
                .Append(nom)
                .Append(' ')
                .Append(ms.ToString("0.0"))
                .Append(" ms");
        }

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Image longue : {Duree:0.0} ms (habituel {Habituel:0.0}) ; {Etapes} ; attente de l'ecran et reste {Reste:0.0} ms ; ramasse-miettes {Pause:0.0} ms ; {Notes}",
            duree,
            _periodeHabituelle,
            Ligne.Length == 0 ? "aucune etape lourde" : Ligne.ToString(),
            Math.Max(0, duree - _principales),
            pauseGC,
            Notes.Count == 0 ? "rien a signaler" : string.Join(", ", Notes)
        );
    }

    private static void CumulerLaMemoire()
    {
        // The all-threads baseline is taken only once; after that EcrireLaMemoire moves it
        // forward.
        if (_tousLesFilsAuDebutDuBilan < 0)
        {
            _tousLesFilsAuDebutDuBilan = GC.GetTotalAllocatedBytes();
        }

        _octetsDuBilan += _octetsDeLImage;
        _envoisDuBilan += Graphics.Renderer?.EnvoisDeLImagePrecedente ?? 0;
        _texturesDuBilan += Graphics.Renderer?.TexturesDeLImagePrecedente ?? 0;

        foreach (var (nom, octets) in Octets)
        {
            OctetsCumules[nom] = OctetsCumules.GetValueOrDefault(nom) + octets;
        }
    }

    private static void EcrireLaMemoire(double fenetre, int images)
    {
        var tousLesFils = GC.GetTotalAllocatedBytes();
        // Keeps the per-second rates finite if the period length is zero.
        var secondes = Math.Max(0.001, fenetre / 1000);

        LigneMemoire.Clear();

        foreach (var (nom, octets) in OctetsCumules.OrderByDescending(etape => etape.Value).Take(EtapesAuBilan))
        {
            var parImage = octets / 1024.0 / images;

            if (parImage < 0.1)
            {
                break;
            }

            LigneMemoire.Append(LigneMemoire.Length == 0 ? string.Empty : ", ")
                .Append(nom)
                .Append(' ')
                .Append(parImage.ToString("0.0"))
                .Append(" Ko");
        }

        var etapes = LigneMemoire.Length == 0 ? "aucune" : LigneMemoire.ToString();
        var (passagesDeSuite, petitsObjets, gros) = _ecoute?.Releve()
            ?? ("ecoute absente", string.Empty, string.Empty);

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Memoire des images : fil du jeu {ParImage:0.0} Ko par image ({FilDuJeu:0.0} Mo/s), tous fils {TousFils:0.0} Mo/s ; ramasse-miettes : {Passages} ; etapes (Ko par image) : {Etapes} ; objets crees (echantillons) : {Petits} ; gros objets : {Gros} ; carte graphique : {Envois} envois et {Textures} textures posees par image",
            _octetsDuBilan / 1024.0 / images,
            _octetsDuBilan / 1048576.0 / secondes,
            (tousLesFils - _tousLesFilsAuDebutDuBilan) / 1048576.0 / secondes,
            passagesDeSuite,
            etapes,
            string.IsNullOrEmpty(petitsObjets) ? "aucun" : petitsObjets,
            string.IsNullOrEmpty(gros) ? "aucun" : gros,
            _envoisDuBilan / images,
            _texturesDuBilan / images
        );

        OctetsCumules.Clear();
        _octetsDuBilan = 0;
        _envoisDuBilan = 0;
        _texturesDuBilan = 0;
        // The next period's baseline is this reading, so no allocation falls between two
        // summaries.
        _tousLesFilsAuDebutDuBilan = tousLesFils;
    }

    private static void CompterLesOctets(string nom, long depuis, long maintenant) =>
        Octets[nom] = Octets.GetValueOrDefault(nom) + (maintenant - depuis);

    /// <summary>
    /// Borne d'image : les octets alloués par le fil du jeu depuis la précédente — c'est sa
    /// pression de ramasse-miettes ; démarre l'écoute du ramasse-miettes au premier passage.
    /// </summary>
    private static void MesurerLaMemoireDeLImage()
    {
        if (_filDuJeu < 0)
        {
            _filDuJeu = Environment.CurrentManagedThreadId;
        }

        var maintenant = GC.GetAllocatedBytesForCurrentThread();
        // A zero baseline means the first call: it reports 0 instead of all bytes allocated since
        // the thread started.
        _octetsDeLImage = _octetsAuDebutImage == 0 ? 0 : maintenant - _octetsAuDebutImage;
        _octetsAuDebutImage = maintenant;

        try
        {
            // The listener is created once; if creation throws, the next frame tries again, and
            // summaries say the listener is absent until it works.
            _ecoute ??= new Ecoute();
        }
        catch (Exception exception)
        {
            _ecoute = null;
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Ecoute du ramasse-miettes impossible");
        }
    }

    /// <summary>
    /// Ajoute une mesure seulement si l'appel vient du fil du jeu ; ailleurs, rien.
    /// </summary>
    public static void AjouterDepuisLeSon(string nom, double millisecondes)
    {
        // Before the first frame sets the game thread, the id is -1 and no call can match it.
        if (Environment.CurrentManagedThreadId == _filDuJeu)
        {
            Ajouter(nom, millisecondes);
        }
    }

    /// <summary>
    /// Note une couche de carte dont le rendu a passé le seuil de lenteur.
    /// </summary>
    public static void CarteLente(string nom, int couche, double debut)
    {
        var temps = Maintenant - debut;

        if (temps >= SeuilDeLenteur)
        {
            Noter($"carte {nom} (couche {couche}) {temps:0.0} ms");
        }
    }

    /// <summary>Note une entité dont le traitement a passé le seuil de lenteur.</summary>
    public static void EntiteLente(Entity entite, double debut, string quoi)
    {
        var temps = Maintenant - debut;

        if (temps >= SeuilDeLenteur)
        {
            Noter($"{quoi} {entite.GetType().Name} {entite.Name} {temps:0.0} ms");
        }
    }

    /// <summary>
    /// Écoute les événements du ramasse-miettes du runtime : passages avec leur raison et leurs
    /// pauses, et échantillons d'allocations par type.
    /// </summary>
    private sealed class Ecoute : EventListener
    {
        private const EventKeywords MotsCleRamasseMiettes = (EventKeywords)0x1;

        private readonly object _verrou = new();
        private readonly Dictionary<string, (int Nombre, double Total, double Pire)> _passages = new();
        private readonly Dictionary<string, long> _petits = new();
        private readonly Dictionary<string, long> _gros = new();
        private string _passageEnCours = "inconnu";
        private DateTime _suspenduA;

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
            {
                // Only the GC keyword at verbose level, which is needed for the allocation sample
                // events.
                EnableEvents(source, EventLevel.Verbose, MotsCleRamasseMiettes);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs evenement)
        {
            switch (evenement.EventId)
            {
                // Début d'un passage.
                case 1:
                {
                    var profondeur = Lire(evenement, "Depth");
                    // Unknown reasons are kept under their number instead of being dropped.
                    var raison = Lire(evenement, "Reason") switch
                    {
                        0 => "petits objets",
                        1 => "demande",
                        2 => "memoire basse",
                        4 => "gros objets",
                        5 => "place (petits)",
                        6 => "place (gros)",
                        7 => "demande douce",
                        var autre => $"raison {autre}",
                    };
                    var fond = Lire(evenement, "Type") switch
                    {
                        1 => " en arriere-plan",
                        2 => " pendant l'arriere-plan",
                        _ => string.Empty,
                    };

                    // Events come in on runtime threads while Releve runs on the game thread, so
                    // every table access takes the lock.
                    lock (_verrou)
                    {
                        _passageEnCours = $"gen{profondeur} {raison}{fond}";
                        var passage = _passages.GetValueOrDefault(_passageEnCours);
                        _passages[_passageEnCours] = (passage.Nombre + 1, passage.Total, passage.Pire);
                    }

                    break;
                }

                // Début de la suspension des fils.
                case 9:
                    lock (_verrou)
                    {
                        _suspenduA = evenement.TimeStamp;
                    }

                    break;

                // Fin de la reprise des fils : la pause se compte au passage en cours.
                case 3:
                    lock (_verrou)
                    {
                        // A resume without a recorded suspension is ignored, so no pause is
                        // measured from the default time.
                        if (_suspenduA != default)
                        {
                            var pause = (evenement.TimeStamp - _suspenduA).TotalMilliseconds;
                            var passage = _passages.GetValueOrDefault(_passageEnCours);
                            _passages[_passageEnCours] = (passage.Nombre, passage.Total + pause, Math.Max(passage.Pire, pause));
                            _suspenduA = default;
                        }
                    }

                    break;

                // Échantillon d'allocation.
                case 10:
                {
                    var type = LireTexte(evenement, "TypeName") ?? "?";
                    // If the 64-bit amount is missing (reads as -1) or zero, the 32-bit field is
                    // used instead.
                    var octets = Lire(evenement, "AllocationAmount64");

                    if (octets <= 0)
                    {
                        octets = Lire(evenement, "AllocationAmount");
                    }

                    var grosObjet = Lire(evenement, "AllocationKind") == 1;

                    lock (_verrou)
                    {
                        var table = grosObjet ? _gros : _petits;
                        table[type] = table.GetValueOrDefault(type) + octets;
                    }

                    break;
                }
            }
        }

        /// <summary>Le relevé depuis le précédent : passages, petits objets, gros objets.</summary>
        public (string Passages, string Petits, string Gros) Releve()
        {
            lock (_verrou)
            {
                var passages = _passages.Count == 0
                    ? "aucun"
                    : string.Join(
                        ", ",
                        _passages.OrderByDescending(passage => passage.Value.Total)
                            .Select(passage => $"{passage.Value.Nombre} x {passage.Key} ({passage.Value.Total:0.0} ms, pire {passage.Value.Pire:0.0})")
                    );
                var petits = Haut(_petits, 8);
                var gros = Haut(_gros, 5);

                // Reading also empties the tables, so each summary covers only the time since the
                // previous one.
                _passages.Clear();
                _petits.Clear();
                _gros.Clear();

                return (passages, petits, gros);
            }
        }

        private static string Haut(Dictionary<string, long> table, int combien) =>
            string.Join(
                ", ",
                table.OrderByDescending(type => type.Value)
                    .Take(combien)
                    .Select(type => $"{type.Key} {type.Value / 1048576.0:0.0} Mo")
            );

        private static long Lire(EventWrittenEventArgs evenement, string nom)
        {
            var index = evenement.PayloadNames?.IndexOf(nom) ?? -1;

            if (index < 0 || evenement.Payload is not { } valeurs || index >= valeurs.Count)
            {
                // -1 marks a missing field or an unexpected type; callers see it through fallbacks
                // such as "raison -1".
                return -1;
            }

            return valeurs[index] switch
            {
                uint valeur => valeur,
                int valeur => valeur,
                ulong valeur => (long)valeur,
                long valeur => valeur,
                ushort valeur => valeur,
                _ => -1,
            };
        }

        private static string? LireTexte(EventWrittenEventArgs evenement, string nom)
        {
            var index = evenement.PayloadNames?.IndexOf(nom) ?? -1;

            if (index < 0 || evenement.Payload is not { } valeurs || index >= valeurs.Count)
            {
                return null;
            }

            return valeurs[index] as string;
        }
    }
}
