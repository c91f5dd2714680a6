/*
 * Works out what the worn equipment adds to the character (stats, vitals, bonus effects and active
 * set bonuses) and draws the power and progression panels of the character sheet.
 * PreparerCaracteristiques must run before drawing: it fills _avant from the current equipment
 * and, when the selected bag slot `_selectionSac` holds equipment, fills _essai and _apres with
 * that item swapped into its slot. Portes builds the list of worn items, ApportsDe adds up their
 * contributions, and Puissance turns stats and maximum vitals, plus any trial differences, into
 * one power number. The drawing methods compare _apres with _avant to show the change a trial item
 * would bring.
 */
using System.Globalization;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Strings = Intersect.Client.Localization.Strings;
using KarmaDisplay = Intersect.Client.Entities.KarmaDisplay;
using LocalizedString = Intersect.Localization.LocalizedString;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>Le personnage — fiche de champion et apports de l'équipement.</summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>Les apports de l'équipement porté : les caractéristiques, les vitaux et les effets de bonus.</summary>
    internal readonly struct Apports(int[] stats, long[] vitaux, Dictionary<ItemEffect, int> effets)
    {
        /// <summary>
        /// Indexed by a Stat value cast to int, with one entry per Stat value, as EcartStat reads
        /// it.
        /// </summary>
        internal int[] Stats { get; } = stats;

        /// <summary>
        /// Indexed by a Vital value cast to int, with one entry per Vital value.
        /// </summary>
        internal long[] Vitaux { get; } = vitaux;

        internal Dictionary<ItemEffect, int> Effets { get; } = effets;
    }

    /// <summary>
    /// The contributions of the equipment worn now; PreparerCaracteristiques recomputes this on
    /// every call.
    /// </summary>
    private Apports _avant;

    /// <summary>
    /// Null unless the selected bag slot holds equipment. It is set together with _essai, so when
    /// it has a value _essai is not null.
    /// </summary>
    private Apports? _apres;

    private ItemDescriptor? _essai;

    private readonly Framework.Gwen.Control.Canvas _gameCanvas;

    private const float FicheX = 1148;

    private const float FicheLargeur = 400;

    private const float ActionsY = 802;

    private Guid? _essaiTitre;

    private Guid? _essaiOrnement;

    private float _defilTitres;

    private float _defilOrnements;

    private Framework.GenericClasses.Rectangle _zoneTitres;

    private Framework.GenericClasses.Rectangle _zoneOrnements;

    /// <summary>
    /// A grid of 8 columns by 7 rows gives 56 visible cells.
    /// </summary>
    private const int Colonnes = 8;

    private const int Rangees = 7;

    private const float TailleCase = 62;

    /// <summary>
    /// The step between cells is 6 units larger than a cell, which leaves a 6-unit gap.
    /// </summary>
    private const float PasCase = 68;

    private const float GrilleX = 556;

    private const float GrilleY = 230;

    private Categorie _categorie;

    private Tri _tri;

    private Framework.Gwen.Control.TextBox _recherche = null!;

    private Framework.GenericClasses.Rectangle _zoneSac;

    private Point _appuiPosition;

    private bool _glisse;

    /// <summary>
    /// Layout values are in design units, which the `_d` helper scales. This one is the centre
    /// column used by the power panel.
    /// </summary>
    private const float SceneCentreX = 276;

    private const float SceneSol = 496;

    private int _tour;

    /// <summary>La somme des apports, stats et effets cumulés sur les objets portés, optionnellement remplacement compris.</summary>
    internal static Apports ApportsDe(List<(ItemDescriptor Objet, ItemProperties Proprietes)> portes)
    {
        // The arrays are sized from the enum value counts, so two results of this method always
        // have matching lengths and EcartsStats can subtract them index by index.
        var stats = new int[Enum.GetValues<Stat>().Length];
        var vitaux = new long[Enum.GetValues<Vital>().Length];
        var effets = new Dictionary<ItemEffect, int>();
        foreach (var (objet, proprietes) in portes)
        {
            for (var stat = 0; stat < stats.Length; stat++)
            {
                stats[stat] += StatDe(objet, proprietes, stat);
            }

            for (var vital = 0; vital < vitaux.Length; vital++)
            {
                // An item with no VitalsGiven, or with a shorter array, adds 0 for the missing
                // vitals.
                vitaux[vital] += objet.VitalsGiven is { } attribues && vital < attribues.Length ? attribues[vital] : 0;
            }

            foreach (var (effet, valeur) in EffetsDe(objet))
            {
                // The same effect from several items is added up. For example, two items that each
                // give 5 of an effect produce 10.
                effets[effet] = effets.GetValueOrDefault(effet) + valeur;
            }
        }

        // Les bonus de panoplie actifs des pièces portées.
        foreach (var bonus in PanoplieDescriptor.BonusActifs(portes.Select(entree => entree.Objet.Id)))
        {
            // Math.Min protects against set-bonus arrays that are shorter or longer than the enum
            // count.
            for (var stat = 0; stat < Math.Min(stats.Length, bonus.Stats.Length); stat++)
            {
                stats[stat] += bonus.Stats[stat];
            }

            for (var vital = 0; vital < Math.Min(vitaux.Length, bonus.Vitals.Length); vital++)
            {
                vitaux[vital] += bonus.Vitals[vital];
            }

            // A set-bonus effect is counted only when it names a real effect and has a non-zero
            // percentage.
            if (bonus.Effect != ItemEffect.None && bonus.EffectPercentage != 0)
            {
                effets[bonus.Effect] = effets.GetValueOrDefault(bonus.Effect) + bonus.EffectPercentage;
            }
        }

        return new Apports(stats, vitaux, effets);
    }

    /// <summary>Les objets portés, le remplaçant compris : l'objet porté à l'emplacement du remplaçant est écarté au profit de celui-ci.</summary>
    internal static List<(ItemDescriptor Objet, ItemProperties Proprietes)> Portes(
        Player me,
        ItemDescriptor? remplacant = null,
        int caseRemplacant = -1
    )
    {
        var portes = new List<(ItemDescriptor, ItemProperties)>();
        // Walks every equipment slot. When a replacement is given, the item worn in the
        // replacement's slot is skipped so it does not count alongside the replacement.
        for (var slot = 0; slot < me.MyEquipment.Length; slot++)
        {
            if (remplacant != null && slot == remplacant.EquipmentSlot)
            {
                continue;
            }

            // ObjetPorte also returns the bag slot of the worn item, and the item's properties are
            // read from that slot.
            var objet = ObjetPorte(me, slot, out var caseDuSac);
            if (objet != null)
            {
                portes.Add((objet, ProprietesDe(me, caseDuSac)));
            }
        }

        if (remplacant != null)
        {
            // The replacement is added last, with the properties of its own bag slot
            // `caseRemplacant`. That slot is not used when there is no replacement.
            portes.Add((remplacant, ProprietesDe(me, caseRemplacant)));
        }

        return portes;
    }

    /// <summary>L'état des calculs sur la case d'inventaire sélectionnée : les apports actuels, l'objet essayé et les apports après essai.</summary>
    private void PreparerCaracteristiques(Player me)
    {
        // _avant is recomputed and the trial state cleared before the selection is checked, so a
        // trial from an earlier call does not linger when the selection is cleared or out of
        // range.
        _avant = ApportsDe(Portes(me));
        _essai = null;
        _apres = null;
        if (_selectionSac < 0 || _selectionSac >= me.Inventory.Length)
        {
            return;
        }

        // An empty bag slot looks up Guid.Empty. The candidate must be equipment whose slot index
        // fits MyEquipment, because Portes compares it against those slot indices.
        if (Intersect.Models.DatabaseObject<ItemDescriptor>.TryGet(me.Inventory[_selectionSac]?.ItemId ?? Guid.Empty, out var candidat) &&
            candidat.ItemType == ItemType.Equipment &&
            candidat.EquipmentSlot >= 0 &&
            candidat.EquipmentSlot < me.MyEquipment.Length)
        {
            _essai = candidat;
            _apres = ApportsDe(Portes(me, candidat, _selectionSac));
        }
    }

    /// <summary>
    /// The trial's gain for one stat, or 0 with no trial. For example, 12 after the swap and 10
    /// before gives +2.
    /// </summary>
    private int EcartStat(Stat stat) => _apres is { } apres ? apres.Stats[(int)stat] - _avant.Stats[(int)stat] : 0;

    /// <summary>
    /// La puissance du personnage : le niveau, les caractéristiques et les vitaux maximaux, écarts d'essai compris.
    /// </summary>
    private static long Puissance(Player me, int[]? ecartsStats = null, long[]? ecartsVitaux = null)
    {
        // The maximum of one vital plus its trial difference. An index outside either array counts
        // as 0.
        long VitalMax(int vital) =>
            (vital < me.MaxVital.Length ? me.MaxVital[vital] : 0) +
            (ecartsVitaux != null && vital < ecartsVitaux.Length ? ecartsVitaux[vital] : 0);

        var stats = new int[me.Stat.Length];
        for (var stat = 0; stat < stats.Length; stat++)
        {
            // Current stats plus the trial differences, where a difference exists for that index.
            stats[stat] = me.Stat[stat] + (ecartsStats != null && stat < ecartsStats.Length ? ecartsStats[stat] : 0);
        }

        // Power depends on level, the adjusted stats, and maximum health and mana only.
        return Intersect.Framework.Core.Entities.PowerLevel.Of(me.Level, stats, VitalMax((int)Vital.Health), VitalMax((int)Vital.Mana));
    }

    /// <summary>La couleur d'une statistique : force chaude, finesse froide, lignée vive, vigueur or, sagesse nacrée.</summary>
    internal static Color CouleurStat(Stat stat) => stat switch
    {
        Stat.Strength => new Color(255, 255, 154, 122),
        Stat.Endurance => new Color(255, 111, 211, 255),
        Stat.Vitality => new Color(255, 111, 227, 161),
        Stat.Willpower => new Color(255, 255, 208, 106),
        _ => new Color(255, 200, 155, 255),
    };

    /// <summary>Le glyphe de l'atlas d'une statistique.</summary>
    internal static int GlypheStat(Stat stat) => stat switch
    {
        Stat.Strength => 2,
        Stat.Endurance => 0,
        Stat.Vitality => 6,
        Stat.Willpower => 7,
        _ => 8,
    };

    /// <summary>Le texte d'un dictionnaire d'entrées Strings, vide à défaut.</summary>
    internal static string Texte(Dictionary<int, LocalizedString> table, int index) =>
        table.TryGetValue(index, out var texte) ? texte.ToString() : string.Empty;

    /// <summary>Le panneau de puissance : le nombre et son écart à l'essai d'un objet.</summary>
    private void DessinerPuissance(Base renderer, Player me)
    {
        var centre = (int)_d.X(SceneCentreX);
        var titre = Strings.Personnage.PowerHeading.ToString().ToUpperInvariant();
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), titre, centre, _d.Y(GrilleX), _d.Em(0.24f, 12), A(new Color(255, 150, 225, 255)));
        var puissance = Puissance(me);
        var montant = GalvoriaHud.Amount(puissance);
        var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(56), montant);
        TechniqueArt.Glow(renderer, centre, _d.Y(596), _d.L(90), A(TechniqueArt.Cyan, 0.16f), additive: true);
        // A black shadow is drawn first, offset by 3 scaled units at 60% of the fade. The gradient
        // text is then drawn over it.
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(56), montant, centre - largeur.X / 2 + _d.L(3), _d.Y(598) - largeur.Y / 2 + _d.L(3), TechniqueArt.Stops.Solid(TechniqueArt.Black), 0.6f * _fade);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            Pt(56),
            montant,
            centre - largeur.X / 2,
            _d.Y(598) - largeur.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.3f, new Color(255, 191, 234, 255), 0.65f, TechniqueArt.Cyan),
            _fade
        );
        if (_apres is { } apres && _essai != null)
        {
            // The power with the trial differences minus the current power. For example, 1500
            // against 1420 gives "+80" in green.
            var ecart = Puissance(me, EcartsStats(apres), EcartsVitaux(apres)) - puissance;
            if (ecart != 0)
            {
                var ligne = Strings.Personnage.PowerChange.ToString((ecart > 0 ? "+" : "-") + GalvoriaHud.Amount(Math.Abs(ecart)), _essai.Name);
                TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(16), ligne, centre, _d.Y(642), A(ecart > 0 ? TechniqueArt.Green : TechniqueArt.Red));
                // Returning here skips the default note. A trial that leaves power unchanged falls
                // through and shows the note instead.
                return;
            }
        }

        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12), Strings.Personnage.PowerNote, centre, _d.Y(642), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// Element-wise after-minus-before. Both arrays come from ApportsDe, so their lengths match.
    /// </summary>
    private int[] EcartsStats(Apports apres) => [.. apres.Stats.Select((valeur, index) => valeur - _avant.Stats[index])];

    private long[] EcartsVitaux(Apports apres) => [.. apres.Vitaux.Select((valeur, index) => valeur - _avant.Vitaux[index])];

    /// <summary>L'expérience du niveau en cours et le karma, sous le comparatif.</summary>
    private void DessinerProgression(Base renderer, Player me, long now)
    {
        Panel(renderer, _d.R(32, 680, 488, 190));
        Heading(renderer, 50, 692, 452, Strings.Personnage.ProgressionHeading, Strings.Personnage.LevelDetail.ToString(me.Level));
        // Using at least 1 avoids dividing by zero. When ExperienceToNextLevel is zero or less,
        // the bar is shown full and the maximum text replaces the numbers.
        var besoin = Math.Max(1, me.ExperienceToNextLevel);
        var part = me.ExperienceToNextLevel <= 0 ? 1 : Math.Clamp(me.Experience / (float)besoin, 0, 1);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), Strings.Personnage.ExperienceLabel.ToString().ToUpperInvariant(), _d.X(50), _d.Y(726), _d.Em(0.2f, 12), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(
            renderer,
            TechniqueArt.Heavy,
            Pt(18),
            me.ExperienceToNextLevel <= 0 ? Strings.Character.ExperienceMax.ToString() : $"{GalvoriaHud.Amount(me.Experience)} / {GalvoriaHud.Amount(besoin)}",
            _d.X(502),
            _d.Y(726),
            A(TechniqueArt.Gold)
        );
        var barre = _d.R(50, 740, 452, 10);
        TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
        // The fill sits 1 pixel inside the bar on each side. At part 0.5, its width is half of the
        // bar width minus 2.
        var remplissage = new Framework.GenericClasses.Rectangle(barre.X + 1, barre.Y + 1, (int)((barre.Width - 2) * part), barre.Height - 2);
        if (remplissage.Width > 0)
        {
            TechniqueArt.FillVertical(renderer, remplissage, A(new Color(255, 255, 231, 168)), A(new Color(255, 217, 160, 43)));
            // `reflet` goes from 0 to 1 once every 2600 units of `now`. The 60-unit highlight
            // slides from -60 to 460 design units and is clipped to the filled part.
            var reflet = now % 2600 / 2600f;
            var coupe = TechniqueArt.BeginClip(renderer, remplissage);
            TechniqueArt.Image(renderer, "tech_reflet.png", new Framework.GenericClasses.Rectangle((int)(remplissage.X + _d.L(-60 + 520 * reflet)), remplissage.Y, _d.L(60), remplissage.Height), A(TechniqueArt.White, 0.5f));
            TechniqueArt.EndClip(renderer, coupe);
        }

        TechniqueArt.Outline(renderer, barre, A(TechniqueArt.Line2));
        var karma = Options.Instance.Karma;
        var palier = karma.TierOf(me.Karma);
        var couleurKarma = KarmaDisplay.NameColors(palier).Name;
        var nom = KarmaDisplay.TierName(palier).ToUpperInvariant();
        var largeurNom = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(26), nom);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(26), nom, _d.X(50), _d.Y(776) - largeurNom.Y / 2, A(couleurKarma));
        // Positive karma gets an explicit plus sign. Zero and negative values are shown as they
        // are.
        var valeur = me.Karma > 0 ? $"+{me.Karma.ToString(CultureInfo.InvariantCulture)}" : me.Karma.ToString(CultureInfo.InvariantCulture);
        var largeurKarma = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(22), valeur);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(22), valeur, _d.X(502) - largeurKarma.X, _d.Y(776) - largeurKarma.Y / 2, A(TechniqueArt.Text));
        var bande = _d.R(50, 798, 452, 8);
        // Forcing the range to at least 1 avoids dividing by zero when Maximum equals Minimum.
        var largeurPlage = Math.Max(1, karma.Maximum - karma.Minimum);
        // Five thresholds bound four segments, and segment `seg` runs from `seuils[seg]` to
        // `seuils[seg + 1]`. For example, with Minimum -100, Maximum 100 and a band 400 pixels
        // wide, a threshold of 0 lands 200 pixels in.
        int[] seuils = [karma.Minimum, karma.CriminalThreshold, karma.SuspectThreshold, karma.HeroThreshold, karma.Maximum];
        Config.KarmaTier[] paliers = [Config.KarmaTier.Criminal, Config.KarmaTier.Suspect, Config.KarmaTier.Neutral, Config.KarmaTier.Heroic];
        for (var seg = 0; seg < paliers.Length; seg++)
        {
            var departX = (int)bande.X + (int)Math.Round((seuils[seg] - karma.Minimum) / (float)largeurPlage * bande.Width);
            var arriveeX = (int)bande.X + (int)Math.Round((seuils[seg + 1] - karma.Minimum) / (float)largeurPlage * bande.Width);
            var couleur = KarmaDisplay.NameColors(paliers[seg]).Name;
            // Each segment ends 2 pixels early so a gap shows between segments, and it keeps a
            // width of at least 1. The player's current tier is drawn at 0.95 opacity and the
            // others at 0.35.
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(departX, bande.Y, Math.Max(1, arriveeX - departX - 2), bande.Height), A(couleur, paliers[seg] == palier ? 0.95f : 0.35f));
        }

        // Karma beyond the configured range is clamped, so the marker stays on the band.
        var marqueurX = (int)bande.X + (int)(Math.Clamp((me.Karma - karma.Minimum) / (float)largeurPlage, 0, 1) * bande.Width);
        TechniqueArt.Glow(renderer, marqueurX, bande.Y + bande.Height / 2f, _d.L(12), A(TechniqueArt.White, 0.4f), additive: true);
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(marqueurX - 1, (int)bande.Y - _d.L(5), Math.Max(2, _d.L(3)), bande.Height + _d.L(10)), A(TechniqueArt.White));
        // The lowest and highest tier names label the two ends of the band.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), KarmaDisplay.TierName(Config.KarmaTier.Criminal), bande.X, _d.Y(824), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), KarmaDisplay.TierName(Config.KarmaTier.Heroic), bande.Right, _d.Y(824), A(TechniqueArt.Dim));
    }
}
