using System;
using System.Collections.Generic;
using System.Linq;
using Intersect;
using Intersect.Framework;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Succes;

/// <summary>
/// La chronique des succès, en plein écran : les succès viennent de <see cref="Globals.Achievements" />, déjà
/// filtrés pour le personnage en cours.
/// <para>
/// Trois colonnes de métal. La première dit l'ensemble et les catégories avec leur avancement ; la centrale présente
/// le rang du collectionneur puis les succès en cartes ciselées, filtrables par état dans une catégorie ; la troisième
/// s'ouvre sur le succès choisi : matière, état, paliers ou progression, et récompenses.
/// </para>
/// <para>
/// Les succès en chaîne sont rassemblés sur une seule carte, dont la jauge a une tranche par palier.
/// </para>
/// </summary>
internal sealed class AchievementsScreen : CharteScreen
{
    public AchievementsScreen(Canvas gameCanvas) : base(gameCanvas, "AchievementsScreen")
    {
        // The screen registers itself as an input blocker; it blocks input only while it is
        // visible.
        Interface.InputBlockingComponents.Add(this);
    }

    /// <inheritdoc />
    public override bool IsBlockingInput => !IsHidden;

    /// <summary>
    /// Ouvre ou referme la chronique.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        FitCanvas();
    }

    protected override bool OnMouseWheeled(int delta)
    {
        var pointer = LocalMouse();
        if (!IsHidden && _grille.Contains(pointer.X, pointer.Y))
        {
            // Each notch moves the grid by one row of two cards, whatever the wheel delta. The
            // upper bound keeps the last five rows filling the grid; with five rows or fewer it
            // stays at zero.
            _scroll = Math.Clamp(_scroll + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - 5));
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    private const float BodyTop = 96f;
    private const float BodyHeight = 768f;

    // Colonne de gauche.
    private const float RailLeft = 36f;
    private const float RailWidth = 250f;

    // Colonne centrale.
    private const float CenterLeft = 298f;
    private const float CenterWidth = 930f;

    // Colonne de droite.
    private const float FicheLeft = 1240f;
    private const float FicheWidth = 324f;

    private const float RankHeight = 118f;
    private const float CardWidth = 438f;
    private const float CardHeight = 96f;
    private const float CardGap = 10f;
    private const int VisibleRows = 5;

    private static readonly Color Silver = new(255, 207, 216, 230);

    private static readonly Color Bronze = new(255, 224, 160, 112);

    private static readonly Color Violet = new(255, 185, 140, 255);

    private static readonly Color Prism = new(255, 154, 208, 255);

    private static readonly Color BodyLight = new(255, 196, 204, 220);

    // Les rangs de collectionneur, de celui où l'on commence à celui que donne l'ensemble : le pourcentage
    // atteint et la matière de la bordure qu'il confère.
    private static readonly (int Percent, int Matiere)[] Rangs =
    {
        (0, 0),
        (20, 1),
        (45, 2),
        (70, 1),
        (100, 3),
    };

    private List<Carte> _cartes = new();

    private string? _categorie;

    private string _choisi = string.Empty;

    private int _filtre;

    private Rectangle _grille;

    private int _rangees;

    private int _scroll;

    // La liste telle qu'elle était au dernier montage : tant que la capture ne change pas, rien n'est reconstruit.
    private AchievementProgress[]? _source;


    /// <summary>
    /// Les cartes, reconstruites seulement quand le réseau a renouvelé la liste des succès.
    /// </summary>
    private List<Carte> Cartes()
    {
        var tous = Globals.Achievements ?? Array.Empty<AchievementProgress>();
        // The cards are rebuilt only when Globals.Achievements is a different array instance, so
        // an array changed in place would keep showing the old cards.
        if (ReferenceEquals(tous, _source))
        {
            return _cartes;
        }

        _source = tous;
        var cartes = new List<Carte>();
        var groupes = new Dictionary<string, Carte>();
        foreach (var succes in tous)
        {
            // A null or empty Chain gives a card of its own; only tiers sharing a non-empty Chain
            // string are merged, and that match is case-sensitive.
            if (string.IsNullOrEmpty(succes.Chain))
            {
                var solitaire = new Carte();
                solitaire.Paliers.Add(succes);
                cartes.Add(solitaire);

                continue;
            }

            if (!groupes.TryGetValue(succes.Chain, out var carte))
            {
                // The first tier met for a chain creates the card and adds it to the list at that
                // point, so chained cards keep the position of their first tier in the source
                // list.
                groupes[succes.Chain] = carte = new Carte();
                cartes.Add(carte);
            }

            carte.Paliers.Add(succes);
        }

        foreach (var carte in cartes)
        {
            // Chain tiers are ordered by points, then by objective when points tie. Carte.Courant
            // and the per-tier slices of the card gauge both rely on this order, easiest tier
            // first.
            carte.Paliers.Sort((a, b) => a.Points == b.Points ? a.Objective.CompareTo(b.Objective) : a.Points.CompareTo(b.Points));
        }

        return _cartes = cartes;
    }

    /// <summary>
    /// Un libellé de succès porté à la langue du client.
    /// </summary>
    private static string Texte(string? contenu) => Traduction.Contenu(contenu ?? string.Empty);

    /// <summary>
    /// Le nom d'une chaîne, laissé vide lorsqu'il n'est qu'un jeton de variable : la carte revient alors au nom
    /// du succès, qui lui, a été traduit.
    /// </summary>
    private static string NomDeChaine(AchievementProgress succes) =>
        succes.Chain.StartsWith("variable:", StringComparison.Ordinal) ? string.Empty : succes.ChainName ?? string.Empty;

    /// <summary>
    /// Un total ressemblant à ce que le monde annonce.
    /// </summary>
    private static string Nombre(long valeur) => MarketWindow.FormatAmount(valeur);

    /// <summary>
    /// La part du chemin parcouru vers un succès, entre zéro et un.
    /// </summary>
    private static float Part(AchievementProgress succes) => succes.Completed
        ? 1f
        : Math.Clamp(succes.Value / (float)Math.Max(1L, succes.Objective), 0f, 1f);

    /// <summary>
    /// Le nom d'une catégorie, en la traduisant si elle mérite de l'être.
    /// </summary>
    private static string NomDeCategorie(string categorie) => categorie.Length == 0 ? Strings.Succes.Other.ToString() : Texte(categorie);

    /// <summary>
    /// La teinte d'une catégorie, choisie sur un nom déjà connu quand il y en a un. Les autres puisent dans une sélection
    /// des couleurs de la charte, mais la même pour chacun : un nom donne toujours la teinte qui était la sienne.
    /// </summary>
    private static Color Teinte(string categorie)
    {
        var nom = categorie.ToLowerInvariant();
        if (nom.StartsWith("hist"))
        {
            return TechniqueArt.Ki;
        }

        if (nom.StartsWith("explo"))
        {
            return TechniqueArt.Cyan;
        }

        if (nom.StartsWith("comb"))
        {
            return TechniqueArt.Red;
        }

        if (nom.StartsWith("donj"))
        {
            return Violet;
        }

        if (nom.StartsWith("mét") || nom.StartsWith("met"))
        {
            return TechniqueArt.Green;
        }

        if (nom.StartsWith("karma"))
        {
            return TechniqueArt.Gold;
        }

        // Known prefixes are tested before the hash, so these categories keep a fixed hue whatever
        // their full name.
        var classiques = new[] { TechniqueArt.Ki, TechniqueArt.Cyan, Violet, TechniqueArt.Green, TechniqueArt.Gold, TechniqueArt.Red };
        var somme = 0;
        foreach (var caractere in nom)
        {
            somme += caractere;
        }

        // The sum of the character codes keeps a name tied to the same hue between sessions; the
        // empty category always gets silver.
        return nom.Length == 0 ? Silver : classiques[somme % classiques.Length];
    }

    /// <summary>
    /// La matière d'une carte, d'après ses points : le bronze, l'argent, l'or, puis le prisme à partir de cent points.
    /// </summary>
    private static int Matiere(int points) => points switch
    {
        < 15 => 0,
        < 30 => 1,
        < 100 => 2,
        _ => 3,
    };

    /// <summary>
    /// La matière d'une carte, en ses deux teintes : le vif d'un reflet et le creux d'une arête.
    /// </summary>
    private static (Color Clair, Color Sombre) Metal(int matiere) => matiere switch
    {
        1 => (new Color(255, 230, 237, 247), new Color(255, 125, 138, 160)),
        2 => (new Color(255, 255, 227, 154), new Color(255, 201, 134, 28)),
        3 => (new Color(255, 184, 243, 255), new Color(255, 138, 92, 255)),
        _ => (new Color(255, 240, 185, 138), new Color(255, 154, 90, 48)),
    };

    /// <summary>
    /// Le nom d'un rang de collectionneur.
    /// </summary>
    private static string NomDuRang(int rang) => (rang switch
    {
        1 => Strings.Succes.RankSilver,
        2 => Strings.Succes.RankGold,
        3 => Strings.Succes.RankPlatinum,
        4 => Strings.Succes.RankLegend,
        _ => Strings.Succes.RankBronze,
    }).ToString();

    /// <summary>
    /// Le palier dont la fiche est affichée : celui qu'on a choisi, ou à défaut le plus avancé des non obtenus.
    /// </summary>
    private AchievementProgress? Choisi()
    {
        var tous = _source ?? Array.Empty<AchievementProgress>();
        // If the chosen id is no longer in the list, the choice falls back to the most advanced
        // unfinished tier, or else the first tier. That id is then kept so the choice stays stable
        // from frame to frame.
        var succes = tous.FirstOrDefault(candidat => candidat.Id == _choisi);
        if (succes is not null)
        {
            return succes;
        }

        // OrderByDescending is a stable sort, so among equal shares the earlier tier in the list
        // wins.
        succes = tous.Where(candidat => !candidat.Completed).OrderByDescending(Part).FirstOrDefault()
               ?? tous.FirstOrDefault();
        _choisi = succes?.Id ?? string.Empty;

        return succes;
    }

    private void Choisir(string id)
    {
        _choisi = id;
    }

    private void Ouvrir(string? categorie)
    {
        _categorie = categorie;
        _scroll = 0;
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        DrawBackdrop(renderer, TechniqueArt.Gold);
        var cartes = Cartes();
        var tous = _source ?? Array.Empty<AchievementProgress>();
        var gagnes = tous.Where(succes => succes.Completed).Sum(succes => succes.Points);
        var total = tous.Sum(succes => succes.Points);
        DrawTopBar(
            renderer,
            Strings.Achievements.Title,
            Strings.Succes.Thread,
            [
                new Gauge(Strings.Succes.GaugeCount, $"{tous.Count(succes => succes.Completed)} / {tous.Length}", TechniqueArt.Text),
                new Gauge(Strings.Succes.GaugePoints, Nombre(gagnes) + " / " + Nombre(total), TechniqueArt.Gold)
            ]
        );
        // A category that no card holds any more is dropped back to the overview, so a refreshed
        // list never leaves an empty category open.
        if (_categorie is not null && cartes.All(carte => !string.Equals(carte.Categorie, _categorie, StringComparison.OrdinalIgnoreCase)))
        {
            _categorie = null;
        }

        DrawRail(renderer, cartes, tous);
        DrawCentre(renderer, cartes, tous, gagnes, total);
        DrawFiche(renderer, cartes);
    }

    private void Jauge(Base renderer, Rectangle rect, float part, Color clair, Color sombre)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.07f));
        var remplis = (int)MathF.Round(rect.Width * Math.Clamp(part, 0f, 1f));
        if (remplis > 0)
        {
            TechniqueArt.FillHorizontal(
                renderer,
                new Rectangle(rect.X, rect.Y, remplis, rect.Height),
                A(sombre),
                A(TechniqueArt.Mix(clair, sombre, 0.5f)),
                A(clair)
            );
        }
    }

    /// <summary>
    /// Une médaille : une pièce hexagonale ciselée de sa matière.
    /// </summary>
    private void Medaille(
        Base renderer,
        Rectangle outer,
        int matiere,
        bool faite,
        string texte,
        bool petiteLegende,
        float corps)
    {
        var (clair, sombre) = Metal(matiere);
        if (faite)
        {
            TechniqueArt.Glow(renderer, outer.X + outer.Width / 2f, outer.Y + outer.Height / 2f, outer.Width * 0.72f, A(clair, 0.28f), true);
        }

        TechniqueArt.Image(renderer, "tech_hexa_bord.png", outer, A(faite ? TechniqueArt.Mix(clair, TechniqueArt.White, 0.6f) : TechniqueArt.Mix(clair, TechniqueArt.Line2, 0.45f)));
        // The border scales with the size of the medal, about 2.4 units for every 62 of width, and
        // is never thinner than 1.
        var bordure = Math.Max(1, (int)MathF.Round(outer.Width * 2.4f / 62f));
        var face = new Rectangle(outer.X + bordure, outer.Y + bordure, outer.Width - bordure * 2, outer.Height - bordure * 2);
        if (faite)
        {
            TechniqueArt.Image(renderer, "tech_hexa.png", face, A(TechniqueArt.Mix(clair, sombre, 0.55f)));
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", face, A(TechniqueArt.Mix(TechniqueArt.White, clair, 0.5f), 0.55f));
        }
        else
        {
            TechniqueArt.Image(renderer, "tech_hexa.png", face, A(new Color(255, 8, 11, 19)));
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", face, A(TechniqueArt.Mix(clair, new Color(255, 22, 28, 44), 0.22f)));
        }

        var centreX = outer.X + outer.Width / 2;
        var centreY = outer.Y + outer.Height / 2;
        var encre = faite ? HouseArt.Dark : clair;
        if (petiteLegende)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(corps), texte, centreX, centreY - _d.L(corps * 0.2f), A(encre));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(corps * 0.4f), Strings.Achievements.PointsShort, centreX, centreY + _d.L(corps * 0.48f), _d.Em(0.14f, corps * 0.4f), A(faite ? HouseArt.Dark : TechniqueArt.Dim, faite ? 0.75f : 1f));
            return;
        }

        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(corps), texte, centreX, centreY, A(encre));
    }

    /// <summary>
    /// La médaille d'un palier, aux points qu'il vaut.
    /// </summary>
    private void MedailleDe(Base renderer, AchievementProgress succes, Rectangle outer, float corps) =>
        Medaille(renderer, outer, Matiere(succes.Points), succes.Completed, $"{succes.Points}", true, corps);

    /// <summary>
    /// La colonne de gauche : l'ensemble, les catégories, puis le mode d'emploi.
    /// </summary>
    private void DrawRail(Base renderer, List<Carte> cartes, AchievementProgress[] tous)
    {
        var rail = _d.R(RailLeft, BodyTop, RailWidth, BodyHeight);
        Panel(renderer, rail);
        var y = 110f;

        y = EntreeDuRail(renderer, y, null, Strings.Succes.Overview, TechniqueArt.Text, tous.Count(succes => succes.Completed), tous.Length, false);
        y += 8f;

        // Les catégories : la répartition, la progression de chacune et son chemin dans la chronique.
        var entete = _d.Y(y + 8f);
        var aVoir = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), Strings.Succes.Categories.ToString().ToUpperInvariant(), _d.X(RailLeft + 18f), entete, _d.Em(0.18f, 12f), A(TechniqueArt.Dim));
        TechniqueArt.Fill(
            renderer,
            new Rectangle(_d.X(RailLeft + 26f) + aVoir, entete, _d.X(RailLeft + RailWidth - 14f) - _d.X(RailLeft + 26f) - aVoir, 1),
            A(TechniqueArt.Line)
        );
        y += 22f;

        // La catégorie vide est celle des succès qui n'en portent aucune : on la laisse à sa place, en dernier.
        foreach (var categorie in cartes.Select(carte => carte.Categorie).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(nom => nom.Length == 0 ? "~" : nom, StringComparer.CurrentCultureIgnoreCase))
        {
            // Tier counts use the same trim and case-insensitive match as Carte.Categorie, so the
            // rail totals agree with the cards.
            var succes = tous.Where(succes => string.Equals(succes.Category?.Trim() ?? string.Empty, categorie, StringComparison.OrdinalIgnoreCase)).ToArray();
            y = EntreeDuRail(renderer, y, categorie, NomDeCategorie(categorie), Teinte(categorie), succes.Count(palier => palier.Completed), succes.Length, true);
        }

        // Le mode d'emploi tient tout seul en bas de la colonne, là où il gêne le moins.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), Strings.Succes.RailHint, _d.L(RailWidth - 28f), 3);
        var ligne = _d.Y(848f);
        // The hint lines are drawn upward from the bottom of the column, last line first, so the
        // block stays anchored there whatever its line count.
        for (var index = lignes.Count - 1; index >= 0; index--)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), lignes[index], _d.X(RailLeft + 14f), ligne - _d.L(7f), A(TechniqueArt.Dim));
            ligne -= _d.L(15f);
        }
    }

    /// <summary>
    /// Une ligne du rail, « Ensemble » d'abord puis une par catégorie. La teinte fait la teinte de l'encoche et, pour une
    /// catégorie, celle de la jauge de son avancement.
    /// </summary>
    private float EntreeDuRail(Base renderer, float y, string? categorie, string nom, Color teinte, int faits, int total, bool jauge)
    {
        // With a gauge the row is 44 units tall; the overview row reuses RailLeft, which is 36, as
        // its height.
        var large = jauge ? 44f : RailLeft;
        var zone = _d.R(46f, y, 230f, large);
        var choisie = categorie == null ? _categorie == null : string.Equals(categorie, _categorie, StringComparison.OrdinalIgnoreCase);
        var id = "rail-" + (categorie ?? "*");

        if (choisie)
        {
            TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Ki, 0.45f));
            TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3f), zone.Height), A(TechniqueArt.Ki));
        }
        else if (IsHot(id))
        {
            TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, 0.04f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line));
        }

        var haut = zone.Y + _d.L(jauge ? 16 : 18);
        DungeonHud.Diamond(renderer, zone.X + _d.L(12f), haut, _d.L(7f), A(teinte, 0.9f));

        // Le compte est dessiné d'abord pour réserver sa place : c'est le nom qui s'arrête avant lui.
        var acquis = total > 0 && faits == total;
        var compte = $"{faits} / {total}";
        // The count is drawn first, and its width limits the name to one line in the space that
        // remains.
        var place = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), compte, zone.Right - _d.L(CardGap), haut, A(acquis ? TechniqueArt.Gold : choisie ? TechniqueArt.Text : TechniqueArt.Dim));
        var libelle = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13.5f), nom, zone.Right - _d.L(18f) - place - (zone.X + _d.L(26f)), 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13.5f), libelle, zone.X + _d.L(26f), haut, A(choisie ? TechniqueArt.Text : BodyLight));

        if (jauge)
        {
            Jauge(renderer, new Rectangle(zone.X + _d.L(26f), zone.Y + _d.L(31f), zone.Width - _d.L(36f), _d.L(3f)), total == 0 ? 0f : (float)faits / total, TechniqueArt.Mix(teinte, TechniqueArt.White, 0.8f), TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.7f));
        }

        AddHit(zone, id, () => Ouvrir(categorie));

        return y + large + 2f;
    }

    /// <summary>
    /// La colonne centrale : le rang, puis les succès en cartes ciselées derrière les filtres.
    /// </summary>
    private void DrawCentre(
        Base renderer,
        List<Carte> cartes,
        AchievementProgress[] tous,
        int gagnes,
        int total)
    {
        var centre = _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight);
        Panel(renderer, centre);
        const float gauche = 320f;
        var y = BodyTop + 16f;

        _grille = default;
        _rangees = 0;

        DrawRang(renderer, gauche, y, tous, gagnes, total);

        if (tous.Length == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(14f), Strings.Succes.Empty, _d.X(763), _d.Y(496f), A(TechniqueArt.Soft));

            return;
        }

        y = 248f;

        // Sans catégorie choisie : ce qui est à portée de main, puis les plus beaux trophées. Avec une catégorie, ses
        // succès tels quels, filtrés par état.
        if (_categorie is null)
        {
            // Cards still in progress, sorted by the share done on their current tier; at most
            // four, which fills two rows.
            var prochains = cartes.Where(carte => !carte.Complete).OrderByDescending(carte => Part(carte.Courant)).Take(4).ToList();
            if (prochains.Count > 0)
            {
                y = Section(renderer, gauche, y, Strings.Succes.WithinReach, TechniqueArt.Ki);
                y = Grille(renderer, gauche, y, prochains, 0, 2) + 18f;
            }

            // When more than two cards are within reach they take two rows, so the trophies drop
            // to four cards (two rows) instead of six (three rows) to stay inside the column.
            var obtenus = cartes.Where(carte => carte.Complete).OrderByDescending(carte => carte.Courant.Points).Take(prochains.Count > 2 ? 4 : 6).ToList();
            y = Section(renderer, gauche, y, Strings.Succes.Finest, TechniqueArt.Gold);
            if (obtenus.Count == 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Succes.NothingYet, _d.X(gauche), _d.Y(y + 14f), A(TechniqueArt.Soft));

                return;
            }

            Grille(renderer, gauche, y, obtenus, 0, 3);

            return;
        }

        var dansCategorie = cartes.Where(carte => string.Equals(carte.Categorie, _categorie, StringComparison.OrdinalIgnoreCase)).ToList();
        var succesDuRang = dansCategorie.SelectMany(carte => carte.Paliers).ToArray();
        var teinteDuRang = Teinte(_categorie);
        var titre = _d.Y(y + 20f);
        DungeonHud.Diamond(renderer, _d.X(gauche), titre, _d.L(11f), A(teinteDuRang));
        var nomDuRang = NomDeCategorie(_categorie).ToUpperInvariant();
        var largeurDuNom = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(28f), nomDuRang, _d.X(gauche + 20f), titre, A(TechniqueArt.Text));
        var sousLeNom = Strings.Succes.CategoryCount.ToString(succesDuRang.Count(succes => succes.Completed), succesDuRang.Length, Nombre(succesDuRang.Where(succes => succes.Completed).Sum(succes => succes.Points)));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), sousLeNom, _d.X(gauche + 20f) + largeurDuNom + _d.L(14f), titre + _d.L(2f), A(TechniqueArt.Dim));

        var filtres = new[] { Strings.Succes.FilterAll.ToString(), Strings.Succes.FilterOngoing.ToString(), Strings.Succes.FilterDone.ToString() };
        var x = _d.X(gauche + 886f);
        for (var index = filtres.Length - 1; index >= 0; index--)
        {
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12.5f), filtres[index]).X + _d.L(24f);
            var zone = new Rectangle(x - largeur, titre - _d.L(15f), largeur, _d.L(30f));
            var choisi = _filtre == index;
            var id = $"filtre-{index}";
            TechniqueArt.Fill(renderer, zone, choisi ? A(TechniqueArt.Gold, 0.12f) : A(TechniqueArt.White, 0.03f));
            TechniqueArt.Outline(renderer, zone, A(choisi ? TechniqueArt.Gold : IsHot(id) ? TechniqueArt.Line2 : TechniqueArt.Line));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12.5f), filtres[index], zone.X + zone.Width / 2, titre, A(choisi || IsHot(id) ? TechniqueArt.Text : TechniqueArt.Soft));
            var filtre = index;
            AddHit(zone, id, () =>
            {
                _filtre = filtre;
                _scroll = 0;
            });
            x -= largeur + _d.L(6f);
        }

        y += 52f;
        // Filter 0 shows everything, 2 shows completed cards, and any other value shows unfinished
        // cards. A chain counts as complete only when all of its tiers are done.
        var visibles = dansCategorie.Where(carte => _filtre == 0 || (_filtre == 2 ? carte.Complete : !carte.Complete)).ToList();
        if (visibles.Count == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(14f), Strings.Succes.NothingHere, _d.X(CenterLeft + CenterWidth / 2f), _d.Y(y + 120f), A(TechniqueArt.Soft));

            return;
        }

        // Two cards per row, rounded up: 7 visible cards give 4 rows.
        _rangees = ((visibles.Count) + 1) / 2;
        // The scroll is clamped again here because changing the filter or the category can shrink
        // the row count below the stored offset.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - VisibleRows));
        // The grid rectangle is set only on this path. The reset to default just above keeps the
        // mouse wheel inert on the overview and on empty lists.
        _grille = _d.R(gauche, y, 886, VisibleRows * (CardHeight + CardGap) - CardGap);
        var extrait = TechniqueArt.BeginClip(renderer, _grille);
        // The starting index is the scroll in rows times two, because there are two cards per row.
        Grille(renderer, gauche, y, visibles, _scroll * 2, VisibleRows);
        TechniqueArt.EndClip(renderer, extrait);
        if (_rangees > VisibleRows)
        {
            var bande = new Rectangle(_grille.Right + _d.L(6f), _grille.Y, _d.L(3f), _grille.Height);
            TechniqueArt.Fill(renderer, bande, A(TechniqueArt.White, 0.05f));
            // The thumb is proportional to the visible share of rows, but never smaller than 24
            // units. With 10 rows, it covers half of the track.
            var pouce = Math.Max(_d.L(24f), bande.Height * VisibleRows / _rangees);
            // The thumb travels the free part of the track in step with the scroll. The Math.Max
            // guard is there for integer division, although this branch only runs with more than
            // five rows.
            var haut = bande.Y + (bande.Height - pouce) * _scroll / Math.Max(1, _rangees - VisibleRows);
            TechniqueArt.Fill(renderer, new Rectangle(bande.X, haut, bande.Width, pouce), A(TechniqueArt.Line2));
        }
    }

    /// <summary>
    /// Un titre de section du centre : un losange teinté, le mot en majuscules, un trait jusqu'au bord.
    /// </summary>
    private float Section(Base renderer, float gauche, float y, string titre, Color teinte)
    {
        var haut = _d.Y(y + 8f);
        DungeonHud.Diamond(renderer, _d.X(gauche), haut, _d.L(8f), A(teinte));
        var dessine = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), titre.ToUpperInvariant(), _d.X(gauche + 16f), haut, _d.Em(0.18f, 12f), A(TechniqueArt.Dim));
        TechniqueArt.Fill(renderer, new Rectangle(_d.X(gauche + 26f) + dessine, haut, _d.X(CenterLeft + CenterWidth - 22f) - _d.X(gauche + 26f) - dessine, 1), A(TechniqueArt.Line));

        return y + 26f;
    }

    /// <summary>
    /// Des cartes en deux colonnes, depuis le rang <paramref name="depuis"/> et pour au plus <paramref name="rangees"/> rangées.
    /// </summary>
    private float Grille(Base renderer, float gauche, float y, List<Carte> cartes, int depuis, int rangees)
    {
        var bas = y;
        for (var index = depuis; index < cartes.Count && index - depuis < rangees * 2; index++)
        {
            var ranger = index - depuis;
            var x = gauche + (ranger % 2) * (CardWidth + CardGap);
            var ligne = y + (ranger / 2) * (CardHeight + CardGap);
            DrawCarte(renderer, cartes[index], x, ligne);
            bas = ligne + CardHeight;
        }

        return bas;
    }

    /// <summary>
    /// Le bandeau de rang : la médaille de la matière atteinte, le rang, et la jauge jusqu'au suivant.
    /// </summary>
    private void DrawRang(Base renderer, float gauche, float y, AchievementProgress[] tous, int gagnes, int total)
    {
        var bandeau = _d.R(gauche, y, 886, RankHeight);
        // With no points in the whole list, the percentage is zero, which avoids dividing by zero
        // and keeps the first rank.
        var part = total == 0 ? 0 : 100f * gagnes / total;
        var rang = 0;
        // The rank is the last entry in Rangs whose threshold the percentage reaches. With 45
        // points earned of 100, part is 45, so the loop stops at index 2. Rangs must stay sorted
        // by ascending percent for this loop to hold.
        while (rang + 1 < Rangs.Length && part >= Rangs[rang + 1].Percent)
        {
            rang++;
        }

        var (matiereClair, matiereSombre) = Metal(Rangs[rang].Matiere);
        TechniqueArt.FillHorizontal(renderer, bandeau, A(TechniqueArt.Gold, 0.13f), A(TechniqueArt.Gold, 0.05f), A(TechniqueArt.Gold, 0.02f));
        TechniqueArt.Outline(renderer, bandeau, A(TechniqueArt.Gold, 0.28f));

        // La médaille du rang, à la matière qu'il confère.
        Medaille(renderer, _d.R(gauche + 18f, y + 17f, 84f, 84f), Rangs[rang].Matiere, true, new[] { "I", "II", "III", "IV", "V" }[rang], false, 30f);

        var accomplis = tous.Count(succes => succes.Completed && succes.TitleRewardId != Guid.Empty);
        (string Label, string Valeur, string Suffixe)[] reste =
        {
            (Strings.Succes.GaugePoints.ToString(), Nombre(gagnes), "/ " + Nombre(total)),
            (Strings.Succes.GaugeCount.ToString(), $"{tous.Count(succes => succes.Completed)}", $"/ {tous.Length}"),
            (Strings.Succes.TitlesWon.ToString(), $"{accomplis}", string.Empty),
        };
        var droite = _d.X(gauche + CenterWidth - 44f - 20f);
        // The stat blocks are laid out from the right edge, last one first; each block moves the
        // right edge left by its width plus a separator.
        for (var index = reste.Length - 1; index >= 0; index--)
        {
            var (label, valeur, suffixe) = reste[index];
            var largeurSuffixe = suffixe.Length == 0 ? 0 : TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(13f), suffixe).X + _d.L(6f);
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(24f), valeur).X;
            var largeurDuLabel = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), label.ToUpperInvariant(), _d.Em(0.14f, 10f));
            var bloc = Math.Max(largeurDuLabel, largeur + largeurSuffixe);
            var bloqueX = droite - bloc;
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), label.ToUpperInvariant(), bloqueX, _d.Y(y + 44f), _d.Em(0.14f, 10f), A(TechniqueArt.Dim));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(24f), valeur, bloqueX, _d.Y(y + 68f), A(TechniqueArt.Text));
            if (suffixe.Length > 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), suffixe, bloqueX + largeur + _d.L(6f), _d.Y(y + 70f), A(TechniqueArt.Dim));
            }

            droite = bloqueX - _d.L(18f);
            TechniqueArt.Fill(renderer, new Rectangle(droite, _d.Y(y + 34f), 1, _d.L(50f)), A(index == 0 ? TechniqueArt.Line2 : TechniqueArt.Line));
            droite -= _d.L(18f);
        }

        var rangX = gauche + 122f;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Succes.CollectorRank.ToString().ToUpperInvariant(), _d.X(rangX), _d.Y(y + 24f), _d.Em(0.18f, 11f), A(TechniqueArt.Dim));
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(34f), NomDuRang(rang).ToUpperInvariant(), _d.X(rangX), _d.Y(y + 34f), TechniqueArt.Stops.Solid(matiereClair), _fade, true);
        var prochain = rang + 1 < Rangs.Length ? Rangs[rang + 1].Percent : -1;
        // Fraction of the way between the current threshold and the next one. At 45 % with the
        // next step at 70, this gives (45-45)/25 = 0. At the last rank, prochain is -1 and the
        // gauge is shown full.
        var fraction = prochain < 0 ? 1f : (part - Rangs[rang].Percent) / Math.Max(1, prochain - Rangs[rang].Percent);
        Jauge(renderer, new Rectangle(_d.X(rangX), _d.Y(y + 80f), Math.Min(_d.L(330), droite - _d.X(rangX) - _d.L(8f)), _d.L(8f)), fraction, matiereClair, matiereSombre);
        var indication = prochain < 0
            ? Strings.Succes.TopRank.ToString()
            : Strings.Succes.NextRank.ToString(Nombre(Math.Max(1L, (long)MathF.Ceiling(total * prochain / 100f) - gagnes)), NomDuRang(rang + 1));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), indication, _d.X(rangX), _d.Y(y + 102f), A(TechniqueArt.Soft));
    }

    /// <summary>
    /// Une carte : sa médaille, son nom, sa description (le total si elle est en chaîne) et sa jauge, qui a une tranche
    /// par palier pour une chaîne.
    /// </summary>
    private void DrawCarte(Base renderer, Carte carte, float x, float y)
    {
        var zone = _d.R(x, y, CardWidth, CardHeight);
        var succes = carte.Courant;
        var obtenu = carte.Complete;
        var choisi = carte.Paliers.Any(palier => palier.Id == _choisi);
        // The hit id follows the current tier, so it changes when a tier is completed; the
        // selection itself is checked against every tier of the card.
        var id = "carte-" + succes.Id;
        var visee = IsHot(id);

        // La carte choisie prend la teinte du ki, une carte obtenue celle de l'or.
        if (choisi)
        {
            TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3f), zone.Height), A(TechniqueArt.Ki));
        }
        else if (obtenu)
        {
            TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Gold, visee ? 0.13f : 0.09f), A(TechniqueArt.Gold, 0.04f), A(TechniqueArt.Gold, 0.015f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Gold, 0.34f));
        }
        else
        {
            TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, visee ? 0.05f : 0.025f));
            TechniqueArt.Outline(renderer, zone, A(visee ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        MedailleDe(renderer, succes, _d.R(x + 14f, y + 18f, 60, 60), 23f);

        // Les gains de la carte, une pastille par sorte et deux au plus, posées à droite : le texte s'arrête avant elles.
        var gainsDuPalier = carte.Paliers.SelectMany(Gains).GroupBy(gain => gain.Sorte).Select(groupe => groupe.Last()).Take(2).ToList();
        var bordDroit = zone.Right - _d.L(14f);
        var haut = zone.Y + _d.L(gainsDuPalier.Count > 1 ? 23 : 37);
        foreach (var gain in gainsDuPalier)
        {
            var largeurDuTableau = Puce(renderer, gain, zone.Right - _d.L(14f), haut);
            // The text boundary moves left to clear the widest chip, plus a 12-unit margin.
            bordDroit = Math.Min(bordDroit, zone.Right - _d.L(14f) - largeurDuTableau - _d.L(12f));
            haut += _d.L(27f);
        }

        var marge = zone.X + _d.L(88f);
        var largeurDuTexte = bordDroit - marge;
        var enChaine = carte.Paliers.Count > 1;
        // A chain whose name is empty, or is only a variable token, falls back to the name of the
        // current tier.
        var titre = enChaine && NomDeChaine(succes).Length > 0 ? Texte(NomDeChaine(succes)) : Texte(succes.Name);
        var titreAffiche = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19f), titre, largeurDuTexte, 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), titreAffiche, marge, zone.Y + _d.L(22f), A(TechniqueArt.Text));
        var detail = enChaine && NomDeChaine(succes).Length > 0 ? $"{Texte(succes.Name)} : {Texte(succes.Description)}" : Texte(succes.Description);
        var description = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), detail, largeurDuTexte, 2);
        for (var ligne = 0; ligne < description.Count; ligne++)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), description[ligne], marge, zone.Y + _d.L(43 + ligne * 16), A(TechniqueArt.Soft));
        }

        // L'objectif, la grandeur à mesurer pour ce palier.
        var statut = obtenu
            ? (enChaine ? Strings.Succes.Complete : Strings.Succes.StateDone).ToString()
            : succes.Objective <= 1 ? Strings.Succes.ToDo.ToString() : Nombre(Math.Min(succes.Value, succes.Objective)) + " / " + Nombre(succes.Objective);
        var barreY = zone.Y + _d.L(80f);
        var largeurStatut = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), statut, bordDroit, barreY, A(obtenu ? TechniqueArt.Gold : BodyLight));

        // La barre, toute petite : une tranche par palier d'une chaîne. La médaille et le montant disent le chemin.
        var barre = new Rectangle(marge, barreY - _d.L(3f), largeurDuTexte - largeurStatut - _d.L(12f), _d.L(6f));
        var (matiereClair, matiereSombre) = Metal(Matiere(succes.Points));
        if (enChaine)
        {
            var intervalle = _d.L(3f);
            // The bar is split into equal slices with a 3-unit gap between them: a 300-unit bar
            // with 3 tiers gives slices of 98.
            var tranche = (barre.Width - intervalle * (carte.Paliers.Count - 1)) / carte.Paliers.Count;
            for (var index = 0; index < carte.Paliers.Count; index++)
            {
                var palier = carte.Paliers[index];
                var (clair, sombre) = Metal(Matiere(palier.Points));
                Jauge(renderer, new Rectangle(barre.X + index * (tranche + intervalle), barre.Y, tranche, barre.Height), Part(palier), clair, sombre);
            }
        }
        else
        {
            Jauge(renderer, barre, Part(succes), matiereClair, matiereSombre);
        }

        var cle = succes.Id;
        AddHit(zone, id, () => Choisir(cle));
    }

    /// <summary>
    /// Les gains d'un succès, un par récompense : exp, monnaie, chaque objet, puis titre et ornement. Le titre
    /// à l'obtention est inclus : il apparaît aussi bien dans la carte que dans les récompenses de la fiche.
    /// </summary>
    private static List<Gain> Gains(AchievementProgress succes)
    {
        var gains = new List<Gain>();
        if (succes.ExperienceReward > 0)
        {
            gains.Add(new Gain("exp", TechniqueArt.Tex("galvoria_orbe_xp.png"), Nombre(succes.ExperienceReward), Strings.Succes.RewardExperience.ToString(Nombre(succes.ExperienceReward)), TechniqueArt.Cyan, Guid.Empty));
        }

        var argent = Globals.Me?.CurrencyItemId ?? Guid.Empty;
        foreach (var recompense in succes.ItemRewards ?? new List<AchievementRewardItem>())
        {
            // Rewards whose item is empty or unknown to the client are skipped rather than shown
            // blank.
            if (recompense.ItemId == Guid.Empty || !ItemDescriptor.TryGet(recompense.ItemId, out var objet))
            {
                continue;
            }

            var icone = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
            var nom = Texte(objet.Name);
            gains.Add(
                recompense.ItemId == argent
                    ? new Gain("monnaie", icone, Nombre(recompense.Quantity), Strings.Succes.RewardCurrency.ToString(Nombre(recompense.Quantity), nom), TechniqueArt.Gold, Guid.Empty)
                    : new Gain($"objet-{recompense.ItemId:N}", icone, $"×{recompense.Quantity}", Strings.Succes.RewardItem.ToString(nom, recompense.Quantity), BodyLight, Guid.Empty)
            );
        }

        if (succes.TitleRewardId != Guid.Empty && TitleDescriptor.TryGet(succes.TitleRewardId, out var titre))
        {
            gains.Add(new Gain("titre", null, Strings.Succes.TitleChip, Texte(titre.Name), titre.Color, titre.Id));
        }

        if (succes.OrnamentRewardId != Guid.Empty && OrnamentDescriptor.TryGet(succes.OrnamentRewardId, out var ornement))
        {
            gains.Add(new Gain("ornement", null, Strings.Succes.OrnamentChip, Strings.Succes.RewardOrnament.ToString(Texte(ornement.Name)), Violet, Guid.Empty));
        }

        return gains;
    }

    /// <summary>
    /// Une puce de gain, posée à droite de sa rangée : l'icône ou le losange, puis le terme court. Retourne sa largeur,
    /// pour que le texte de la carte s'arrête avant la plus large.
    /// </summary>
    private int Puce(Base renderer, Gain gain, int droite, int haut)
    {
        var taille = _d.L(22f);
        var traite = _d.L(18f);
        var libelle = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12f), gain.Court).X;
        var place = gain.Icone != null ? traite + _d.L(5f) : _d.L(12f);
        var largeur = _d.L(6f) + place + libelle + _d.L(8f);
        var tableau = new Rectangle(droite - largeur, haut, largeur, taille);
        TechniqueArt.Fill(renderer, tableau, A(new Color(178, 6, 8, 14)));
        TechniqueArt.Outline(renderer, tableau, A(gain.Icone != null ? TechniqueArt.Line : gain.Couleur, gain.Icone != null ? 1f : 0.45f));
        var milieuX = tableau.X + _d.L(6f);
        var milieuY = tableau.Y + tableau.Height / 2;
        if (gain.Icone != null)
        {
            GalvoriaHud.Draw(renderer, gain.Icone, tableau.X + _d.L(4f), milieuY - traite / 2, traite, traite, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
        }
        else
        {
            DungeonHud.Diamond(renderer, tableau.X + _d.L(7f), milieuY, _d.L(7f), A(gain.Couleur));
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), gain.Court, milieuX + place, milieuY, A(gain.Icone != null ? BodyLight : gain.Couleur));

        return largeur;
    }

    /// <summary>
    /// La colonne de droite : la médaille du succès, son état, sa catégorie, son nom, ses paliers (s'il y en a
    /// plusieurs) ou sa progression avec sa jauge, puis ses récompenses.
    /// </summary>
    private void DrawFiche(Base renderer, List<Carte> cartes)
    {
        var fiche = _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight);
        Panel(renderer, fiche);
        const float corps = 13.5f;
        var succes = Choisi();
        if (succes is null)
        {
            return;
        }

        // The card is looked up by reference, so it is found only if the chosen tier comes from
        // the same list as the cards.
        var carte = cartes.FirstOrDefault(candidate => candidate.Paliers.Contains(succes));
        var matiere = Matiere(succes.Points);
        var (clair, sombre) = Metal(matiere);
        var categorie = succes.Category?.Trim() ?? string.Empty;

        // Le trophée, dans son médaillon ciselé.
        var trophee = _d.R(1254f, 110f, 296f, 196f);
        TechniqueArt.FillVertical(renderer, trophee, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, trophee.X + trophee.Width / 2f, trophee.Y + trophee.Height * 0.55f, _d.L(130), A(clair, 0.26f), true);
        TechniqueArt.Outline(renderer, trophee, A(TechniqueArt.Line));
        var tailleMedaille = _d.L(124);
        MedailleDe(renderer, succes, new Rectangle(trophee.X + (trophee.Width - tailleMedaille) / 2, trophee.Y + (trophee.Height - tailleMedaille) / 2 + _d.L(6), tailleMedaille, tailleMedaille), 48f);

        // L'état, comme sur les cartes : le joueur voit d'un coup d'œil s'il a gagné ou non.
        var etat = (succes.Completed ? Strings.Succes.StateDone : Strings.Succes.StateOngoing).ToString().ToUpperInvariant();
        var largeurEtat = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), etat, _d.Em(0.14f, 11)) + _d.L(14f);
        var etatZone = new Rectangle(trophee.X + _d.L(10f), trophee.Y + _d.L(10f), largeurEtat, _d.L(22f));
        if (succes.Completed)
        {
            TechniqueArt.Fill(renderer, etatZone, A(TechniqueArt.Gold));
        }
        else
        {
            TechniqueArt.Fill(renderer, etatZone, A(new Color(217, 6, 8, 14)));
            TechniqueArt.Outline(renderer, etatZone, A(TechniqueArt.Line2));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), etat, etatZone.X + _d.L(7f), etatZone.Y + etatZone.Height / 2, _d.Em(0.14f, 11f), A(succes.Completed ? HouseArt.Dark : TechniqueArt.Text));

        // La catégorie, sur la ligne de l'état, dans la teinte que le rail lui donne.
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(11), NomDeCategorie(categorie).ToUpperInvariant(), trophee.Right - _d.L(12f), etatZone.Y + etatZone.Height / 2, _d.Em(0.12f, 11), A(Teinte(categorie)));

        // Le nom, sa description et, en chaîne, la liste des paliers.
        var textes = _d.X(1258f);
        var bloc = _d.L(288f);
        var y = 332f;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(27f), Texte(succes.Name), bloc, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(27f), ligne, textes, _d.Y(y), A(TechniqueArt.Text));
            y += 28f;
        }

        y -= 4f;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(corps), Texte(succes.Description), bloc, 4))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(corps), ligne, textes, _d.Y(y), A(BodyLight));
            y += 18f;
        }

        y += 12f;

        // Les paliers d'une chaîne, chacun avec son avancement propre : en choisir un change ce que la fiche montre,
        // médaille comprise.
        if (carte is { Paliers.Count: > 1 })
        {
            var chaine = NomDeChaine(succes).Length == 0 ? Strings.Succes.StepsPlain.ToString() : Strings.Succes.Steps.ToString(Texte(NomDeChaine(succes)));
            var legende = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(11f), chaine.ToUpperInvariant(), bloc, 1).FirstOrDefault() ?? string.Empty;
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), legende, textes, _d.Y(y), _d.Em(0.14f, 11), A(TechniqueArt.Dim));
            y += 14f;
            foreach (var palier in carte.Paliers)
            {
                var zone = _d.R(1258f, y, 288f, 30f);
                var actuel = palier.Id == succes.Id;
                var id = "palier-" + palier.Id;
                TechniqueArt.Fill(renderer, zone, actuel ? A(TechniqueArt.Ki, 0.12f) : A(TechniqueArt.White, IsHot(id) ? 0.05f : 0.025f));
                var cyMarge = zone.Y + zone.Height / 2;
                DungeonHud.Diamond(renderer, zone.X + _d.L(8f), cyMarge, _d.L(8f), A(palier.Completed ? TechniqueArt.Gold : TechniqueArt.Line2));
                var montant = palier.Objective <= 1 ? (palier.Completed ? Strings.Succes.Done : Strings.Succes.ToDo).ToString() : Nombre(Math.Min(palier.Value, palier.Objective)) + " / " + Nombre(palier.Objective);
                var avant = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), montant, zone.Right - _d.L(8f), cyMarge, A(palier.Completed ? TechniqueArt.Gold : TechniqueArt.Dim));
                var nomAffiche = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), Texte(palier.Name), zone.Width - _d.L(40f) - avant, 1).FirstOrDefault() ?? string.Empty;
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), nomAffiche, zone.X + _d.L(24f), cyMarge, A(actuel ? TechniqueArt.Text : BodyLight));
                var cle = palier.Id;
                AddHit(zone, id, () => Choisir(cle));
                y += 31f;
            }
        }
        else
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Succes.Progression.ToString().ToUpperInvariant(), textes, _d.Y(y), _d.Em(0.14f, 11), A(TechniqueArt.Dim));
            y += 22f;
            // What remains is never shown below zero, even when the value exceeds the objective.
            var manque = succes.Completed ? Strings.Succes.Finished.ToString() : Strings.Succes.Missing.ToString(Nombre(Math.Max(0, succes.Objective - succes.Value)));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), manque, textes, _d.Y(y), A(TechniqueArt.Soft));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(21f), Nombre(Math.Min(succes.Value, succes.Objective)) + " / " + Nombre(succes.Objective), textes + bloc, _d.Y(y - 2f), A(TechniqueArt.Text));
            y += 16f;
            Jauge(renderer, _d.R(1258f, y, 288f, 8f), Part(succes), clair, sombre);
            y += 8f;
        }

        // Les récompenses, une ligne chacune ; un titre s'y lit en plaque, porté par le personnage.
        y += 18f;
        var gains = Gains(succes);
        if (gains.Count > 0)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Succes.Rewards.ToString().ToUpperInvariant(), textes, _d.Y(y), _d.Em(0.14f, 11), A(TechniqueArt.Dim));
            y += 14f;
            foreach (var gain in gains)
            {
                // A title reward is drawn as a plate with the character; every other reward is
                // drawn as a plain line.
                y = gain.Titre != Guid.Empty ? PlaqueDeTitre(renderer, gain, y) : LigneDeGain(renderer, gain, y);
            }
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Succes.Worth.ToString(succes.Points), textes, _d.Y(840f), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// Un gain ordinaire, sur sa ligne : l'icône si elle existe, le losange sinon, puis le nom de la récompense.
    /// Retourne le haut de la ligne suivante.
    /// </summary>
    private float LigneDeGain(Base renderer, Gain gain, float y)
    {
        var zone = _d.R(1258f, y, 288f, 34f);
        TechniqueArt.Fill(renderer, zone, A(new Color(153, 6, 8, 14)));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line));
        var cy = zone.Y + zone.Height / 2;
        var taille = _d.L(24f);
        if (gain.Icone != null)
        {
            GalvoriaHud.Draw(renderer, gain.Icone, zone.X + _d.L(8f), cy - taille / 2, taille, taille, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
        }
        else
        {
            DungeonHud.Diamond(renderer, zone.X + _d.L(15f), cy, _d.L(9f), A(gain.Couleur));
        }

        var nom = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13.5f), gain.Long, zone.Width - _d.L(50f), 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13.5f), nom, zone.X + _d.L(42f), cy, A(TechniqueArt.Text));

        return y + 40f;
    }

    /// <summary>
    /// Le titre gagné, en plaque à la teinte du titre : la miniature du personnage, son pseudonyme, puis le titre tel
    /// qu'il se porte. Retourne le haut de la ligne suivante.
    /// </summary>
    private float PlaqueDeTitre(Base renderer, Gain gain, float y)
    {
        const float corps = 13.5f;
        var zone = _d.R(1258f, y, 288f, 62f);

        TechniqueArt.FillHorizontal(renderer, zone, A(gain.Couleur, 0.12f), A(gain.Couleur, 0.04f), A(gain.Couleur, 0f));
        TechniqueArt.Outline(renderer, zone, A(gain.Couleur, 0.45f));

        // La miniature du personnage, cadrée sur son visage.
        var miniature = new Rectangle(zone.X + _d.L(9f), zone.Y + _d.L(9f), _d.L(44f), _d.L(44f));
        TechniqueArt.Fill(renderer, miniature, A(new Color(255, 10, 18, 32)));
        TechniqueArt.Outline(renderer, miniature, A(TechniqueArt.Line));
        if (Globals.Me is { } joueur && DungeonEntryWindow.StandingFrame(joueur.Sprite) is (var trame, var frameX, var frameY, var faceW, var faceH))
        {
            var part = faceW * 0.56f;
            var sx = (frameX + faceW * 0.22f) / trame.Width;
            // Tall frames are cropped lower than wide ones so the face is centred; the crop takes
            // 56 % of the frame width, starting 22 % from the left.
            var sy = (frameY + (faceH > faceW ? faceH * 0.33f : faceH * 0.10f)) / trame.Height;
            GalvoriaHud.Draw(renderer, trame, miniature.X + 1, miniature.Y + 1, miniature.Width - 2, miniature.Height - 2, A(TechniqueArt.White), sx, sy, sx + part / trame.Width, sy + part / trame.Height);
        }

        var textes = miniature.Right + _d.L(10f);
        var largeurDuTexte = zone.Right - textes - _d.L(8f);
        var pseudo = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(corps + 3.5f), Globals.Me?.Name ?? string.Empty, largeurDuTexte, 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(corps + 3.5f), pseudo, textes, zone.Y + _d.L(17f), A(TechniqueArt.Text));
        var titreAffiche = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(corps - 1f), gain.Long, largeurDuTexte, 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(corps - 1f), titreAffiche, textes, zone.Y + _d.L(34f), A(gain.Couleur));
        var legende = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(corps - 2.5f), Strings.Succes.TitleCaption, largeurDuTexte, 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(corps - 2.5f), legende, textes, zone.Y + _d.L(49f), A(TechniqueArt.Dim));

        return y + 68f;
    }

    /// <summary>
    /// Une carte de la colonne centrale : un succès seul, ou les paliers d'une chaîne, du plus accessible au plus
    /// difficile.
    /// </summary>
    private sealed class Carte
    {
        public readonly List<AchievementProgress> Paliers = new();

        /// <summary>
        /// The current tier is the first one not yet done, or the last tier once the whole chain is
        /// complete. A card always has at least one tier, so [^1] cannot fail.
        /// </summary>
        public AchievementProgress Courant => Paliers.FirstOrDefault(palier => !palier.Completed) ?? Paliers[^1];

        public bool Complete => Paliers.All(palier => palier.Completed);

        /// <summary>
        /// A card takes the category of its first tier only.
        /// </summary>
        public string Categorie => Paliers[0].Category?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Un gain qu'apporte un succès, déjà porté à la forme du jeu : sorte, pictogramme, nom court, nom long, teinte du
    /// fil qui le borde, et, pour un titre, son identifiant.
    /// </summary>
    private readonly record struct Gain(
        string Sorte,
        IGameTexture? Icone,
        string Court,
        string Long,
        Color Couleur,
        Guid Titre);
}
