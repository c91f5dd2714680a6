/*
 * Builds the hover bubbles for the inventory window and handles the stat points the player sets
 * aside before sending them. DessinerBulleDuSac hit-tests the mouse against bag cells, equipment
 * hexagons, set rows and registered zones, in that order. It rebuilds a bubble only when its cache
 * key changes, then draws it. Pending points live in _attente: Ajouter fills it, SuivreLesPoints
 * repeats Ajouter while the plus button is held, and Valider sends every non-zero entry and clears
 * it. DessinerCaracteristiques draws the banner, step selector, stat rows and actions, and empties
 * _boutonsPlus first so CommencerPlus only hits current rectangles.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Inventaire;

internal sealed partial class FenetreInventaire
{
    /// <summary>
    /// Vital 0 is health and any other value is treated as Ki. Base and per-level increase come
    /// from the class. An index past the end of either array gives 0, and a missing class leaves
    /// base 0 and increase "0". The increase reads "N %" when the class grows by percentage.
    /// </summary>
    private static Techniques.FenetreCharte.Bulle BulleVital(Player me, int vital)
    {
        var max = VitalMax(me, vital);
        long baseVital = 0;
        string increase = "0";
        if (DatabaseObject<ClassDescriptor>.TryGet(me.Class, out var playerclass))
        {
            baseVital = vital < playerclass.BaseVital.Length ? playerclass.BaseVital[vital] : 0;
            var increasing = vital < playerclass.VitalIncrease.Length ? playerclass.VitalIncrease[vital] : 0;
            increase = playerclass.IncreasePercentage ? $"{increasing} %" : GalvoriaHud.Amount(increasing);
        }

        // The 5 or 2 passed into the explanation matches the 5 health / 2 Ki per point used by
        // VitauxEnAttente. The linked stat is Vitality for health and Intelligence otherwise.
        var health = vital == 0;
        var stat = health ? (int)Stat.Vitality : (int)Stat.Intelligence;
        var bulle = new Techniques.FenetreCharte.Bulle
        {
            Nom = health ? Strings.Inventaire.MaxHealth : Strings.Inventaire.MaxKi,
            Couleur = health ? new Color(255, 255, 90, 95) : new Color(255, 90, 168, 255),
            CouleurNom = Techniques.TechniqueArt.Text,
            Sorte = (health ? Strings.Inventaire.HealthPoints : Strings.Inventaire.KiPoints).ToString(GalvoriaHud.Amount(max)),
            Texte = Strings.Inventaire.VitalExplained.ToString(
                GalvoriaHud.Amount(baseVital), increase, health ? 5 : 2,
                PersonnageScreen.Texte(Strings.ItemDescription.Stats, stat).TrimEnd(' ', ':', ' ')
            ),
        };
        return bulle;
    }

    /// <summary>
    /// Reads the points granted per level and the per-level gains from VitalIncrease[0] (health)
    /// and VitalIncrease[1] (Ki). Short arrays or a missing class give 0.
    /// </summary>
    private static Techniques.FenetreCharte.Bulle BulleNiveau(Player me)
    {
        var attribution = 0;
        long parNiveauPV = 0;
        long parNiveauPA = 0;
        if (DatabaseObject<ClassDescriptor>.TryGet(me.Class, out var playerclass))
        {
            attribution = playerclass.PointIncrease;
            parNiveauPV = playerclass.VitalIncrease.Length > 0 ? playerclass.VitalIncrease[0] : 0;
            parNiveauPA = playerclass.VitalIncrease.Length > 1 ? playerclass.VitalIncrease[1] : 0;
        }

        // A value of zero or less is shown as the maximum-experience text instead of "current of
        // next".
        var suite = me.ExperienceToNextLevel;
        var bulle = new Techniques.FenetreCharte.Bulle
        {
            Nom = Strings.Inventaire.LevelTitle.ToString(me.Level),
            Couleur = Techniques.TechniqueArt.Ki,
            CouleurNom = Techniques.TechniqueArt.Text,
            Sorte = suite <= 0
                ? Strings.Character.ExperienceMax.ToString()
                : Strings.Inventaire.ExperienceOf.ToString(GalvoriaHud.Amount(me.Experience), GalvoriaHud.Amount(suite)),
            Texte = Strings.Inventaire.LevelExplained.ToString(
                attribution, GalvoriaHud.Amount(parNiveauPV), GalvoriaHud.Amount(parNiveauPA)
            ),
        };
        return bulle;
    }

    /// <summary>
    /// Instance method because the stat split depends on this window's gear contributions
    /// (_apports) and pending points (_attente).
    /// </summary>
    private Techniques.FenetreCharte.Bulle BulleStat(Player me, Stat stat)
    {
        var index = (int)stat;
        var couleur = PersonnageScreen.CouleurStat(stat);
        var bulle = new Techniques.FenetreCharte.Bulle
        {
            Nom = PersonnageScreen.Texte(Strings.ItemDescription.Stats, index).TrimEnd(' ', ':', ' '),
            Couleur = couleur,
            CouleurNom = Techniques.TechniqueArt.Mix(couleur, Techniques.TechniqueArt.White, 0.55f),
            Sorte = PersonnageScreen.Texte(Strings.Character.StatRoles, index),
            Texte = PersonnageScreen.Texte(Strings.Character.StatDescriptions, index),
        };

        // Each '|' piece becomes one line, and the first '=' splits it into label and value. For
        // example "Damage = +2 | Crit" gives ("Damage", "+2") and ("Crit", "").
        foreach (var line in PersonnageScreen.Texte(Strings.Character.StatDetails, index).Split(
                     '|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
                 ))
        {
            var separator = line.IndexOf('=');
            bulle.Lignes.Add(
                separator < 0
                    ? new Techniques.FenetreCharte.LigneBulle(line, string.Empty, 0L, null)
                    : new Techniques.FenetreCharte.LigneBulle(line[..separator].Trim(), line[(separator + 1)..].Trim(), 0L, null)
            );
        }

        // The total is split into gear, base and placed points. Gear is clamped to [0, total] and
        // base to [0, total - gear], so the three parts always add up to total and none is
        // negative. With total 50, gear 8 and base 30, earned is 12. A computed base of 60 would
        // clamp to 42, leaving earned 0.
        var total = me.Stat[index];
        var gear = Math.Clamp(index < _apports.Stats.Length ? _apports.Stats[index] : 0, 0, total);
        var baseValue = Math.Clamp(BaseDe(me, stat), 0, total - gear);
        var earned = Math.Max(0, total - gear - baseValue);
        var verdict = new List<string>
        {
            Strings.Inventaire.StatBase.ToString(baseValue),
            (earned > 1 ? Strings.Inventaire.StatPlacedMany : Strings.Inventaire.StatPlacedOne).ToString(earned),
            Strings.Inventaire.StatFromGear.ToString(gear),
        };
        // Points set aside for this stat are mentioned only when there are any.
        if (_attente[index] > 0)
        {
            verdict.Add(Strings.Inventaire.StatPending.ToString(_attente[index]));
        }

        // All parts are joined into a single verdict line in the soft colour.
        bulle.Verdict.Add((string.Join(", ", verdict), Techniques.TechniqueArt.Soft));

        return bulle;
    }

    /// <summary>
    /// One signed line per bonus from BonusPortes. The explanatory text appears only when the list
    /// is empty.
    /// </summary>
    private Techniques.FenetreCharte.Bulle BulleBonus()
    {
        var bulle = new Techniques.FenetreCharte.Bulle
        {
            Nom = Strings.Inventaire.BonusTitle,
            Couleur = Techniques.TechniqueArt.Cyan,
            CouleurNom = Techniques.TechniqueArt.Text,
            Sorte = Strings.Inventaire.BonusKind,
        };

        var bonus = BonusPortes();
        foreach (var (libelle, valeur) in bonus)
        {
            bulle.Lignes.Add(new Techniques.FenetreCharte.LigneBulle(libelle, PersonnageScreen.Signe(valeur, true), 0L, null));
        }

        if (bonus.Count == 0)
        {
            bulle.Texte = Strings.Inventaire.NoBonusExplained;
        }

        return bulle;
    }

    /// <summary>
    /// Status is unlocked, else "at level N" when Niveau is above 0, else locked. In title mode the
    /// bubble takes the parure colour, and the name uses it only once unlocked.
    /// </summary>
    private static Techniques.FenetreCharte.Bulle BulleParure(Parure parure, bool titre)
    {
        var statut = parure.Debloque
            ? Strings.Inventaire.Unlocked
            : parure.Niveau > 0 ? Strings.Inventaire.AtLevel.ToString(parure.Niveau) : Strings.Inventaire.Locked;

        var bulle = new Techniques.FenetreCharte.Bulle
        {
            Nom = parure.Nom,
            Couleur = titre ? parure.Couleur : Techniques.TechniqueArt.Gold,
            CouleurNom = titre && parure.Debloque ? parure.Couleur : Techniques.TechniqueArt.Text,
            Sorte = parure.Dossier.Length > 0 ? $"{statut} · {parure.Dossier}" : statut,
            Texte = parure.Description,
        };
        // Porte is checked before Debloque, so a worn item always reads as worn.
        bulle.Aides.Add(
            parure.Porte
                ? Strings.Inventaire.WornAlready
                : parure.Debloque ? Strings.Inventaire.ClickToWear : Strings.Inventaire.NotUnlocked
        );
        return bulle;
    }

    /// <summary>
    /// Nothing is drawn while the window is not hovered.
    /// </summary>
    private void DessinerBulleDuSac(Base renderer, Player me)
    {
        if (!Survolee)
        {
            return;
        }

        var local = LocalMouse();
        // Shift is passed to the item bubbles and is part of the cache key, so pressing or
        // releasing it rebuilds the bubble.
        var capture = General.Globals.InputManager.IsKeyDown(Framework.GenericClasses.Keys.Shift);
        var cible = default(Rectangle);
        var kind = Pointe.Rien;
        var slot = -1;
        PanoplieDescriptor? panoplie = null;
        string? autreCle = null;
        Func<Techniques.FenetreCharte.Bulle>? autre = null;

        // A bag cell counts only when _parCase holds its slot, so the mouse over an empty cell
        // falls through to the later checks.
        foreach (var (rect, slotLigne) in _cases)
        {
            if (rect.Contains(local.X, local.Y) && _parCase.ContainsKey(slotLigne))
            {
                slot = slotLigne;
                kind = Pointe.Sac;
                cible = rect;
                break;
            }
        }

        if (kind == Pointe.Rien)
        {
            // An occupied hexagon shows the worn item, and an empty one shows the slot's
            // description.
            foreach (var (rect, index) in _hexagones)
            {
                if (rect.Contains(local.X, local.Y))
                {
                    var dort = PersonnageScreen.ObjetPorte(me, index, out _) != null;

                    slot = index;
                    kind = dort ? Pointe.Porte : Pointe.Vide;
                    cible = rect;
                    break;
                }
            }
        }

        if (kind == Pointe.Rien)
        {
            foreach (var (rect, set) in _lignesPanoplies)
            {
                if (rect.Contains(local.X, local.Y))
                {
                    panoplie = set;
                    kind = Pointe.Panoplie;
                    cible = rect;
                    break;
                }
            }
        }

        if (kind == Pointe.Rien)
        {
            // Scanned from last to first, so the most recently added zone wins where zones
            // overlap.
            for (var i = _zonesBulles.Count - 1; i >= 0; i--)
            {
                var zone = _zonesBulles[i];
                if (zone.Item1.Contains(local.X, local.Y))
                {
                    autre = zone.Item3;
                    kind = Pointe.Autre;
                    cible = zone.Item1;
                    // The key mixes the zone id with the signature and the player's points,
                    // experience, title and ornament, so the bubble rebuilds when any of them
                    // changes.
                    autreCle = $"{zone.Item2}#{_signature}#{PointsEnAttente}#{me.StatPoints}#{me.Experience}#{me.TitleId}#{me.OrnamentId}";
                    break;
                }
            }
        }

        if (kind == Pointe.Rien)
        {
            return;
        }

        // Tuples compare by value, so a bubble built on an earlier frame is reused until something
        // in the key differs.
        var cle = (kind, slot, panoplie?.Id ?? Guid.Empty, capture, autreCle);
        if (_bulle == null || _bulleCle != cle)
        {
            _bulleCle = cle;
            switch (kind)
            {
                case Pointe.Autre:
                    _bulle = autre!();
                    break;
                case Pointe.Sac:
                    _bulle = BulleObjet(me, slot, true, capture);
                    break;
                case Pointe.Porte:
                    // ObjetPorte is called again only to get the worn item through its out
                    // parameter.
                    PersonnageScreen.ObjetPorte(me, slot, out var porte);
                    _bulle = BulleObjet(me, porte, false, capture);
                    break;
                case Pointe.Vide:
                    // The hexagon index doubles as the index into the configured equipment slots.
                    _bulle = BulleEmplacement(Options.Instance.Equipment.Slots[slot]);
                    break;
                // Only Panoplie reaches this branch, since Rien returned earlier, and panoplie is
                // set on that path.
                default:
                    _bulle = BullePanoplie(me, panoplie!);
                    break;
            }
        }

        DessinerBulle(renderer, _bulle, cible);
    }

    /// <summary>
    /// Sums the placed points over the shown stats, using the same gear and base clamps as
    /// BulleStat.
    /// </summary>
    private int PointsPlaces(Player me)
    {
        var places = 0;
        foreach (var stat in PersonnageScreen.StatsMontrees)
        {
            var index = (int)stat;
            var total = me.Stat[index];
            var atelier = Math.Clamp(index < _apports.Stats.Length ? _apports.Stats[index] : 0, 0, total);
            places += Math.Max(
                0, total - atelier - Math.Clamp(BaseDe(me, stat), 0, total - atelier)
            );
        }
        return places;
    }

    /// <summary>
    /// A negative per-level price counts as 0 and the level counts as at least 1. The cast makes
    /// the multiplication 64-bit, so 500 per level at level 12 gives 6000.
    /// </summary>
    private static long PrixPourReinitialiser(Player me)
    {
        return (long)Math.Max(0, Options.Instance.Player.ZenisParNiveauPourReprendreLesPoints) *
            Math.Max(1, me.Level);
    }

    /// <summary>Total des points mis de cote, carnet entier.</summary>
    private int PointsEnAttente => _attente.Sum();

    /// <summary>Gain en PV et en Ki des points mis de cote (5 PV / 2 Ki).</summary>
    private long VitauxEnAttente(int vital) => vital == 0 ? _attente[(int)Stat.Vitality] * 5L :
        vital == 1 ? _attente[(int)Stat.Intelligence] * 2L : 0;

    /// <summary>Fait redescendre les points mis de cote sans tout fermer.</summary>
    private void AnnulerPoints()
    {
        // Clearing the held stat also stops the repeat loop in SuivreLesPoints.
        Array.Clear(_attente);
        _plusTenu = null;
    }

    /// <summary>Combien restent mettables sur une stat: disponibles et sans depasser le maximum.</summary>
    private int PointsAAjouter(Player me, Stat stat)
    {
        // libres is the points not yet set aside, and espace is the room left under MaxStat after
        // pending points. With step 10, 7 points and 2 pending, libres is 5. With stat 95, max 100
        // and nothing pending, espace is 5, so the result is 5.
        var libres = me.StatPoints - PointsEnAttente;
        var espace = Options.Instance.Player.MaxStat - me.Stat[(int)stat] - _attente[(int)stat];
        return Math.Max(0, Math.Min(Math.Min(_pas, libres), espace));
    }

    /// <summary>Met des points de cote. Jamais envoye, jamais applique avant "Valider".</summary>
    private bool Ajouter(Player me, Stat stat)
    {
        var n = PointsAAjouter(me, stat);
        if (n <= 0)
        {
            return false;
        }

        // Only the local count changes; nothing reaches the server until Valider.
        _attente[(int)stat] += n;
        this.SonDuPoint();
        return true;
    }

    /// <summary>Une presse: ajoute, puis accelere si elle reste appuyee.</summary>
    private void CommencerPlus(Point local)
    {
        if (_onglet != Onglet.Caracteristiques || Globals.Me is not { } me)
        {
            return;
        }

        foreach (var (rect, stat) in _boutonsPlus)
        {
            if (rect.Contains(local.X, local.Y))
            {
                // Holding starts only if the first add succeeded, and the first repeat waits 380
                // ms.
                if (Ajouter(me, stat))
                {
                    var maintenant = Timing.Global.MillisecondsUtc;
                    _plusTenu = stat;
                    _plusDepuis = maintenant;
                    _plusProchain = maintenant + 380L;
                }
                return;
            }
        }
    }

    /// <summary>Le bouton est relache.</summary>
    private void LacherPlus() => _plusTenu = null;

    /// <summary>Boucle d'acceleration, appelee a chaque image.</summary>
    private void SuivreLesPoints()
    {
        if (Globals.Me is not { } me)
        {
            return;
        }

        // Le serveur peut retirer des points, ou reprendre les repartis:
        // tout ce qui depasse retombe sans bruit.
        if (PointsEnAttente > me.StatPoints)
        {
            // Runs before the held-button check, so a server-side drop in points clears pending
            // points even when nothing is held.
            AnnulerPoints();
        }

        if (_plusTenu is not { } stat)
        {
            return;
        }

        // L'onglet a change ou le bouton est relache: le geste s'arrete.
        if (_onglet != Onglet.Caracteristiques || !General.Globals.InputManager.IsMouseButtonDown(MouseButton.Left))
        {
            _plusTenu = null;
            return;
        }

        var maintenant = Timing.Global.MillisecondsUtc;
        // No repeat until the scheduled time is reached.
        if (maintenant < _plusProchain)
        {
            return;
        }

        // Holding ends once nothing more can be added, either because no points are free or the
        // stat has reached the maximum.
        if (!Ajouter(me, stat))
        {
            _plusTenu = null;
            return;
        }

        // Plus rapide si la pression dure.
        _plusProchain = maintenant + (maintenant - _plusDepuis > 1500L ? 45L : 110L);
    }

    /// <summary>Envoie les points mis de cote au serveur.</summary>
    private void Valider(Player me)
    {
        // Sends one packet per shown stat with pending points, with the stat cast to a byte.
        // Pending points are cleared even if nothing was sent, while the timestamp and sound
        // happen only after a send.
        var envoyees = false;
        foreach (var stat in PersonnageScreen.StatsMontrees)
        {
            var points = _attente[(int)stat];
            if (points > 0)
            {
                PacketSender.SendUpgradeStat((byte)stat, points);
                envoyees = true;
            }
        }

        AnnulerPoints();

        if (envoyees)
        {
            _valideA = Timing.Global.MillisecondsUtc;
            Son("valider", 0f);
        }
    }

    /// <summary>Valeur de base d'une stat selon la classe et le niveau.</summary>
    private static int BaseDe(Player me, Stat stat)
    {
        // A missing class gives 0. The flat mode adds the increase for each level past 1, so base
        // 10, increase 2 at level 5 gives 18. The percentage mode compounds it, so base 10, 10 %
        // at level 3 gives 12.1, truncated to 12. Level 1 or lower returns the starting value.
        if (!DatabaseObject<ClassDescriptor>.TryGet(me.Class, out var classe))
        {
            return 0;
        }

        var index = (int)stat;
        var depart = index < classe.BaseStat.Length ? classe.BaseStat[index] : 0;
        var apNiveau = index < classe.StatIncrease.Length ? classe.StatIncrease[index] : 0;

        return classe.IncreasePercentage
            ? (int)(depart * Math.Pow(1 + apNiveau / 100.0, Math.Max(0, me.Level - 1)))
            : depart + apNiveau * Math.Max(0, me.Level - 1);
    }

    /// <summary>Pourcentage a une decimale, avec une virgule.</summary>
    private static string Pourcent(double valeur)
    {
        // Formats with the invariant culture, then swaps the point for a comma, so 12.34 gives
        // "12,3 %".
        return Math.Round(valeur, 1)
            .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            .Replace('.', ',') + " %";
    }

    private void DessinerCaracteristiques(Base renderer, Player me, long now)
    {
        // Emptied before redrawing so rectangles from an earlier layout or tab cannot be hit.
        _boutonsPlus.Clear();
        var libres = me.StatPoints;
        var enAttente = PointsEnAttente;
        DessinerBanniere(renderer, me, libres, enAttente, now);

        // The bar scale is at least 120, or else the largest stat plus pending times 1.12, leaving
        // 12 % headroom. A stat of 200 gives 224.
        var echelle = 120f;
        foreach (var stat in PersonnageScreen.StatsMontrees)
        {
            echelle = Math.Max(echelle, (me.Stat[(int)stat] + _attente[(int)stat]) * 1.12f);
        }

        // Plus buttons are enabled only while some free points are not yet set aside.
        var peutAjouter = libres - enAttente > 0;
        for (var i = 0; i < PersonnageScreen.StatsMontrees.Length; i++)
        {
            // Rows start at 154 and are spaced 50 units apart.
            DessinerStat(
                renderer, me, PersonnageScreen.StatsMontrees[i], i,
                _d.R(PanneauX, 154f + i * 50, PanneauLargeur, PasCase), echelle, peutAjouter
            );
        }

        DessinerDerives(renderer, me);
        DessinerBonusPortes(renderer);
        DessinerActions(renderer, me, libres, enAttente);
    }

    private void DessinerBanniere(Base renderer, Player me, int libres, int enAttente, long now)
    {
        var banniere = _d.R(PanneauX, 98f, PanneauLargeur, 50f);
        var milieu = banniere.Y + banniere.Height / 2;
        var trait = Math.Max(2, _d.L(2f));

        // With no points, a muted banner shows the points gained per level and returns before the
        // step selector is drawn.
        if (libres <= 0)
        {
            Techniques.TechniqueArt.Fill(renderer, banniere, A(new Color(153, 7, 10, 18)));
            Techniques.TechniqueArt.Fill(
                renderer, new Rectangle(banniere.X, banniere.Y, trait, banniere.Height), A(Techniques.TechniqueArt.Line2)
            );
            var parNiveau = DatabaseObject<ClassDescriptor>.TryGet(me.Class, out var classe) ? classe.PointIncrease : 0;
            Techniques.TechniqueArt.Spaced(
                renderer, Techniques.TechniqueArt.Label, Pt(11f),
                Strings.Inventaire.NoPointsTitle.ToString().ToUpperInvariant(),
                banniere.X + _d.L(12f), milieu - _d.L(8f), _d.Em(0.16f, 11f), A(Techniques.TechniqueArt.Text)
            );
            Techniques.TechniqueArt.TextMiddle(
                renderer, Techniques.TechniqueArt.Body, Pt(11f), Strings.Inventaire.NoPointsHint.ToString(parNiveau),
                banniere.X + _d.L(12f), milieu + _d.L(8f), A(Techniques.TechniqueArt.Soft)
            );
            return;
        }

        Techniques.TechniqueArt.FillHorizontal(
            renderer, banniere, A(Techniques.TechniqueArt.Gold, 0.16f),
            A(new Color(92, 10, 14, 24)), A(new Color(77, 10, 14, 24))
        );
        Techniques.TechniqueArt.Fill(
            renderer, new Rectangle(banniere.X, banniere.Y, trait, banniere.Height), A(Techniques.TechniqueArt.Gold)
        );

        // The large figure is the points left after pending ones, floored at 0.
        var chiffre = GalvoriaHud.Amount(Math.Max(0, libres - enAttente));
        var taille = Techniques.TechniqueArt.Measure(renderer, Techniques.TechniqueArt.Display, Pt(32f), chiffre);
        var x = banniere.X + _d.L(12f);
        // Pulses only while nothing is pending, as a cosine cycle of 2400 ms rising from 0 to 1
        // and back.
        var pulsation = enAttente == 0 ? 0.5f - 0.5f * MathF.Cos(now % 2400L / 2400f * MathF.Tau) : 0f;
        Techniques.TechniqueArt.Glow(
            renderer, x + taille.X / 2f, milieu, _d.L(30f),
            A(Techniques.TechniqueArt.Gold, 0.14f + 0.22f * pulsation), true
        );
        Techniques.TechniqueArt.Italic(
            renderer, Techniques.TechniqueArt.Display, Pt(32f), chiffre, x, milieu - taille.Y / 2,
            A(Techniques.TechniqueArt.Gold)
        );

        x += taille.X + _d.L(12f);
        // The singular label is used only when exactly one point remains.
        var titre = (libres - enAttente == 1 ? Strings.Inventaire.PointToPlace : Strings.Inventaire.PointsToPlace)
            .ToString()
            .ToUpperInvariant();
        Techniques.TechniqueArt.Spaced(
            renderer, Techniques.TechniqueArt.Label, Pt(11f), titre, x, milieu - _d.L(7f), _d.Em(0.16f, 11f),
            A(Techniques.TechniqueArt.Text)
        );
        Techniques.TechniqueArt.TextMiddle(
            renderer, Techniques.TechniqueArt.Body, Pt(11f), Strings.Inventaire.PointsFinal, x, milieu + _d.L(8f),
            A(Techniques.TechniqueArt.Soft)
        );

        DessinerPas(renderer, banniere);
    }

    /// <summary>
    /// libelles has three entries and is indexed by the Pas loop, so Pas must not be longer than
    /// three.
    /// </summary>
    private void DessinerPas(Base renderer, Rectangle banniere)
    {
        var libelles = new string[]
        {
            Strings.Character.StatStepOne, Strings.Inventaire.StatStepTen, Strings.Character.StatStepMax,
        };
        var largeurs = new int[Pas.Length];
        var total = 0;
        for (var i = 0; i < Pas.Length; i++)
        {
            // Each button is at least 38 units wide, or its text width plus GuerrierX padding.
            largeurs[i] = Math.Max(
                _d.L(38f),
                Techniques.TechniqueArt.Measure(renderer, Techniques.TechniqueArt.Heavy, Pt(14f), libelles[i]).X +
                _d.L(GuerrierX)
            );
            total += largeurs[i];
        }

        var hauteur = _d.L(28f);
        // The group is right-aligned 10 units inside the banner and centred vertically.
        var x = banniere.Right - _d.L(10f) - total;
        var y = banniere.Y + (banniere.Height - hauteur) / 2;
        Techniques.TechniqueArt.Outline(
            renderer, new Rectangle(x - 1, y - 1, total + 2, hauteur + 2), A(Techniques.TechniqueArt.Line2), 1
        );

        for (var i = 0; i < Pas.Length; i++)
        {
            var bouton = new Rectangle(x, y, largeurs[i], hauteur);
            var montant = Pas[i];
            var choisi = _pas == montant;
            var cle = $"pas:{i}";
            var chaud = IsHot(cle);
            // The chosen step gets a gradient fill and dark text. Other buttons turn white on
            // hover, otherwise soft.
            if (choisi)
            {
                Techniques.TechniqueArt.FillVertical(
                    renderer, bouton, A(new Color(255, 255, 224, 138)), A(new Color(255, 255, 176, 46))
                );
            }
            else
            {
                Techniques.TechniqueArt.Fill(renderer, bouton, A(new Color(255, 10, 14, 24)));
            }

            // A one-pixel divider goes before every button except the first.
            if (i > 0)
            {
                Techniques.TechniqueArt.Fill(
                    renderer, new Rectangle(bouton.X, bouton.Y, 1, bouton.Height), A(Techniques.TechniqueArt.Line2)
                );
            }

            Techniques.TechniqueArt.TextCenter(
                renderer, Techniques.TechniqueArt.Heavy, Pt(14f), libelles[i],
                bouton.X + bouton.Width / 2, bouton.Y + bouton.Height / 2,
                A(choisi ? new Color(255, 26, 18, 6) : chaud ? Techniques.TechniqueArt.White : Techniques.TechniqueArt.Soft)
            );
            // montant is a fresh local on each pass, so each button's handler sets its own step.
            AddHit(bouton, cle, () => _pas = montant);
            x += largeurs[i];
        }
    }
}
