/*
 * Draws the journal's detail sheet for one contract entry (a police bounty, a criminal or a
 * ribbon) on the charter window, section by section from top to bottom: the showcase with its
 * portrait, the title and subtitle, a framed objective, the rule rows, the reward chips, and
 * finally either a closing note or an abandon button. A running y value in design units passes
 * from section to section, and helpers such as Etiquette return the y where the next block starts,
 * so each block stacks under the one before it. Rewards are first gathered into a QuestReward.
 * Pastilles turns them into chips, and DessinerPastilles lays the chips out in wrapping rows,
 * using the same wrap rule as LignesDePastilles.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game.Quetes;

/// <summary>
/// Le journal, sur la charte (<see cref="FenetreCharte"/>) : ici, la fiche d'un contrat — prime, criminel
/// ou ruban — avec son objectif, ses règles et ses récompenses en pastilles.
/// </summary>
internal sealed partial class FenetreJournal : FenetreCharte
{
    /// <summary>
    /// Fills the sheet for an entry holding either a ribbon or a contract. The ribbon is always
    /// checked first, so when Ruban is null the later steps treat Contrat as present (the crime!
    /// accesses).
    /// </summary>
    private void DessinerFicheContrat(Base renderer, Entree entree)
    {
        var teinte = CouleurDe(entree);
        var crime = entree.Contrat;
        var ruban = entree.Ruban;
        // Only a completed police bounty counts as finished. A completed criminal contract still
        // takes the open-contract paths below.
        var terminee = crime is { Completed: true, Kind: WantedContractKind.PoliceBounty };
        // Chooses the label in this order: ribbon, criminal, bounty waiting to be cashed in, then
        // open police bounty.
        var etiquette = ruban != null
            ? Strings.Journal.GroupeRuban.ToString()
            : crime?.Kind == WantedContractKind.Criminal
                ? Strings.WantedBoard.Criminal.ToString()
                : terminee
                    ? Strings.WantedBoard.ToCashIn.ToString()
                    : Strings.WantedBoard.PoliceBounty.ToString();

        // A level exists only for Hunted ribbons and police bounties. Zero makes the showcase
        // value an empty string, so nothing is drawn.
        var niveau = ruban != null ? (ruban.Kind == RibbonContractKind.Hunted ? ruban.Level : 0)
            : crime?.Kind == WantedContractKind.PoliceBounty ? crime.Level
            : 0;
        // The rectangle returned by Vitrine anchors the portrait, which is placed relative to its
        // right edge.
        var vitrine = Vitrine(
            renderer, teinte, etiquette, string.Empty, Strings.Journal.VitrineNiveau, niveau > 0 ? $"{niveau}" : string.Empty
        );

        // ------------------------------------------------------------------------- portrait ---
        // Prime : la planche de la cible. Ruban : le visage ; à défaut, la cible dessinée.
        if (crime is { Kind: WantedContractKind.PoliceBounty } && NPCDescriptor.TryGet(crime.TargetId, out var cible))
        {
            // The target's sprite plate starts 130 units in from the showcase's right edge and is
            // inset 8 from the top and 14 in total height.
            var zone = new Framework.GenericClasses.Rectangle(
                vitrine.Right - _d.L(130), vitrine.Y + _d.L(8), _d.L(VitrineHauteur), vitrine.Height - _d.L(14)
            );
            Planche(renderer, cible.Sprite, zone, false);
        }
        else if (ruban is { Face.Length: > 0 } && Globals.ContentManager?.GetTexture(TextureType.Face, ruban.Face) is { } visage)
        {
            // The face is a square whose side is the showcase height minus 24, drawn 18 units in
            // from the right edge and 12 from the top.
            var cote = vitrine.Height - _d.L(24);
            Lisser(
                visage, new Framework.GenericClasses.Rectangle(vitrine.Right - _d.L(18) - cote, vitrine.Y + _d.L(12), cote, cote), A(TechniqueArt.White)
            );
        }
        else
        {
            // This is the fallback for criminals, ribbons without a face texture and bounties
            // whose target NPC is not found. The 56-unit glyph is centred vertically: for a
            // showcase 100 high, the top offset is (100 - 56) / 2 = 22.
            var d = _d.L(56);
            GlypheCible(renderer, new Framework.GenericClasses.Rectangle(vitrine.Right - _d.L(40) - d, vitrine.Y + (vitrine.Height - d) / 2, d, d), A(teinte, 0.85f));
        }

        // -------------------------------------------------------------------------------- titre ---
        var y = 216f;
        // Despite its name, this value is used as the left x of the text column, not as a width.
        var largeurTitre = _d.X(918);
        var largeurBloc = _d.L(290);
        // The title is wrapped to the 290-unit block with a limit of 2 lines. It turns gold when
        // the bounty is finished.
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(27), TitreDe(entree), largeurBloc, 2))
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Heavy, Pt(27), ligne, largeurTitre, _d.Y(y), A(terminee ? TechniqueArt.Gold : TechniqueArt.Text)
            );
            // Each title line moves y down by 28 design units.
            y += 28;
        }

        // Pulls the subtitle 6 units up, closer to the last title line.
        y -= 6;
        var sous = ruban != null ? Strings.Journal.FicheRubanSous
            : crime?.Kind == WantedContractKind.Criminal ? Strings.Journal.FicheCriminelSous
            : Strings.Journal.FichePrimeSous;
        // The subtitle is wrapped with a limit of 1 and only the first line is kept, so longer
        // text is cut rather than pushing the layout down.
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Body, Pt(13), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13), sous, largeurBloc, 1).FirstOrDefault(),
            largeurTitre, _d.Y(y), A(TechniqueArt.Dim)
        );
        y += GroupeHauteur;

        // ----------------------------------------------------------------------- objectif encadré ---
        string objectif;
        // Tracked and Transformed ribbons state where to go. Every other ribbon kind asks for the
        // named target to be killed.
        if (ruban != null)
        {
            objectif = ruban.Kind switch
            {
                RibbonContractKind.Tracked or RibbonContractKind.Transformed => OuDe(entree),
                _ => Strings.Journal.ObjAbattre.ToString(ruban.Name)
            };
        }
        else if (crime?.Kind == WantedContractKind.Criminal)
        {
            objectif = Strings.Journal.ObjNeutraliser.ToString(crime.Name);
        }
        else
        {
            // A finished bounty tells the player to go back. An open one names the target, and a
            // missing contract falls back to an empty name.
            objectif = terminee ? Strings.WantedBoard.TrackerGoBack.ToString() : Strings.Journal.ObjVaincre.ToString(crime?.Name ?? string.Empty);
        }

        // Etiquette draws the section header and returns y plus 18, which is where the frame
        // starts.
        y = Etiquette(renderer, Strings.QuestLog.Objective, y);
        // The objective text is 24 units narrower than the block, leaving room for the left stripe
        // and the padding.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(14), objectif, largeurBloc - _d.L(24), 2);
        // The progress row appears only for open police bounties.
        var decompte = crime is { Kind: WantedContractKind.PoliceBounty } && !terminee;
        // The frame height is 10 (top) plus 19 per line plus 18 for the progress row plus 6
        // (bottom). For example, two lines with the progress row give 10 + 38 + 18 + 6 = 72.
        var hauteur = 10 + lignes.Count * 19 + (decompte ? 18 : 0) + 6;
        var encadre = _d.R(918, y, 290, hauteur);
        // Green marks a finished bounty; Ki marks an open objective.
        var coul = terminee ? TechniqueArt.Green : TechniqueArt.Ki;
        // The frame is a 7% tint of the colour with a 45% outline, followed by a solid 3-unit
        // stripe on the left.
        TechniqueArt.Fill(renderer, encadre, A(coul, 0.07f));
        TechniqueArt.Outline(renderer, encadre, A(coul, 0.45f));
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(encadre.X, encadre.Y, _d.L(3), encadre.Height), A(coul));

        // The first line sits 19 units below the frame top: the 10-unit padding plus about half of
        // the 19-unit line height.
        var yl = y + 10 + 9;
        foreach (var l in lignes)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(14), l, encadre.X + _d.L(14), _d.Y(yl), A(TechniqueArt.Text));
            yl += 19;
        }

        if (decompte)
        {
            // The fraction is drawn right-aligned 12 units inside the frame. Its returned width is
            // subtracted from the bar so the two never overlap.
            var largeurFrac = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17), "0 / 1", encadre.Right - _d.L(12), _d.Y(yl + 2), A(TechniqueArt.Text));
            // The bar is at least 2 pixels tall and centred on the row. Its width is the frame
            // width minus 14 on the left, 12 on the right, the fraction's width and a 10-unit gap.
            var barre = new Framework.GenericClasses.Rectangle(
                encadre.X + _d.L(14), _d.Y(yl + 2) - Math.Max(2, _d.L(5)) / 2,
                encadre.Width - _d.L(14) - _d.L(12) - largeurFrac - _d.L(10), Math.Max(2, _d.L(5))
            );
            TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
        }

        // Leaves a 12-unit gap under the frame before the rules section.
        y += hauteur + 12;

        // ---------------------------------------------------------------------------- contrat, règles ---
        y = Etiquette(renderer, Strings.Journal.LeContrat, y);
        // Each rule is a pair of a label (V) and a value text (T), drawn later as two columns.
        var reglesCol = new List<(string V, string T)>();
        if (ruban != null)
        {
            var zone = WantedPlaces.ZoneOf(ruban.MapId);
            // The place is the zone name for the ribbon's map when one exists. Otherwise it is the
            // trimmed free-text place, and only a null place falls back to the unknown-place
            // string.
            reglesCol.Add((Strings.Journal.RegleOu, zone.Length > 0 ? zone : ruban.Place?.Trim() ?? Strings.WantedBoard.UnknownPlace.ToString()));
            // Zeni and reputation are clamped at zero before formatting, so negative stored values
            // show as 0.
            reglesCol.Add((Strings.Journal.ReglePaye, Strings.RubanRouge.TrackerPay.ToString(Montant(Math.Max(0, ruban.Zeni)), Math.Max(0, ruban.Reputation))));
            reglesCol.Add((Strings.Journal.RegleJusqua, Strings.Journal.RegleRubanMinuit));
        }
        else if (crime?.Kind == WantedContractKind.Criminal)
        {
            reglesCol.Add((Strings.Journal.RegleVu, OuDe(entree)));
            reglesCol.Add((Strings.WantedBoard.Online, Presence(crime)));
            reglesCol.Add((Strings.Journal.ReglePrime, Strings.Journal.RegleCriminelPrime.ToString(Montant(Math.Max(0, crime.Zeni)))));
        }
        else if (terminee)
        {
            reglesCol.Add((Strings.Journal.RegleRepere, LieuDePrime(crime!)));
            reglesCol.Add((Strings.Journal.RegleEncaisser, Strings.Journal.RegleEncaisserTexte));
        }
        else
        {
            // Counts every journal entry that holds a contract (criminal and finished ones
            // included) and shows this against the maximum, which is clamped to at least 1.
            var occupees = _entrees.Count(autre => autre.Contrat != null);
            reglesCol.Add((Strings.Journal.RegleRepere, LieuDePrime(crime!)));
            // The configured share percent is clamped at zero.
            reglesCol.Add((Strings.Journal.ReglePrime, Strings.Journal.ReglePrimeTexte.ToString(Math.Max(0, Options.Instance.Karma.PoliceBountyMinSharePercent))));
            reglesCol.Add((Strings.Journal.RegleJusqua, Strings.Journal.RegleMinuit.ToString(occupees, Math.Max(1, Options.Instance.Karma.WantedMaxContracts))));
        }

        // Labels start at the column x, and values start 84 units further right in the remaining
        // width.
        var largeurVal = _d.L(84);
        var largeurTexte = largeurBloc - largeurVal;
        foreach (var (regleEt, regleVal) in reglesCol)
        {
            // Each value is wrapped with a limit of 4 lines inside the value column.
            var lignesR = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13), regleVal, largeurTexte, 4);
            TechniqueArt.Spaced(
                renderer, TechniqueArt.Label, Pt(10), regleEt.ToUpperInvariant(), largeurTitre, _d.Y(y + 8), _d.Em(0.14f, 10), A(Muted)
            );
            var yv = y + 8;
            foreach (var ligne in lignesR)
            {
                TechniqueArt.TextMiddle(
                    renderer, TechniqueArt.Body, Pt(13), ligne, largeurTitre + largeurVal, _d.Y(yv), A(TechniqueArt.Soft)
                );
                yv += 17;
            }
            // A row is 17 units per value line, counting at least one line even when the wrap is
            // empty, plus 5 units of spacing. For example, a three-line value advances y by 56.
            y += Math.Max(1, lignesR.Count) * 17 + 5;
        }

        // -------------------------------------------------------------------------- récompenses ---
        var recompenses = new QuestReward();
        if (ruban != null)
        {
            // Ribbons pay only zeni here; their reputation gets its own chip below.
            recompenses.Zeni = Math.Max(0, ruban.Zeni);
        }
        else
        {
            recompenses.Zeni = Math.Max(0, crime!.Zeni);
            // Experience is granted only by police bounties. Criminal contracts keep 0 even if the
            // stored value is positive.
            recompenses.Experience = crime.Kind == WantedContractKind.PoliceBounty ? Math.Max(0, crime.Experience) : 0;
        }

        var pastilles = Pastilles(renderer, recompenses);
        // A reputation chip comes from the ribbon's own reputation, or otherwise from the
        // configured bounty reputation, but only once the bounty is finished. The two colours
        // separate the sources.
        if (ruban is { Reputation: > 0 })
        {
            pastilles.Add(new Pastille(null, Strings.Journal.RecompenseRep.ToString(ruban.Reputation), string.Empty, Brun, null, false));
        }
        else if (terminee && Options.Instance.Karma.ReputationPoliceBounty > 0)
        {
            pastilles.Add(new Pastille(
                null, Strings.Journal.RecompenseRep.ToString(Options.Instance.Karma.ReputationPoliceBounty), string.Empty, BleuPolice, null, false
            ));
        }

        // With no chips at all, the Rewards header is skipped as well, so no empty section
        // appears.
        if (pastilles.Count > 0)
        {
            y += 8;
            y = Etiquette(renderer, Strings.QuestLog.Rewards, y);
            DessinerPastilles(renderer, pastilles, y, largeurBloc);
        }

        // A finished bounty ends with the bottom note and returns before the abandon button is
        // drawn or given a hit area.
        if (terminee)
        {
            Note(renderer, Strings.Journal.NoteRemplie);

            return;
        }

        // The button sits at the fixed BoutonTop row, independent of how far y has grown.
        var bouton = _d.R(914, BoutonTop, 298, 40);
        // The key "abandon-contrat" must match in both calls: BoutonCreux uses it to test hover,
        // and AddHit binds the click to it.
        BoutonCreux(renderer, bouton, Strings.Journal.BoutonAbandonContrat, "abandon-contrat", Rouge, true, null);
        AddHit(bouton, "abandon-contrat", () => DemanderAbandon(entree));
    }

    /// <summary>Titre de bloc : le libellé en capitales espacées ; rend la position de la suite.</summary>
    private float Etiquette(Base renderer, string texte, float y)
    {
        // Draws the upper-cased label with 0.16 em letter spacing in the dim colour, 7 units below
        // y.
        TechniqueArt.Spaced(
            renderer, TechniqueArt.Label, Pt(10), texte.ToUpperInvariant(), _d.X(918), _d.Y(y + 7), _d.Em(0.16f, 10), A(TechniqueArt.Dim)
        );

        // Headers always take 18 units, whatever their text.
        return y + 18;
    }

    /// <summary>Une note de quelques lignes, calée en bas de la fiche.</summary>
    private void Note(Base renderer, string texte)
    {
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), texte, _d.L(290), 3);
        // The note is anchored to the bottom at 718 and grows upward. For example, 3 lines start
        // at 718 - 51 = 667, and the last line is drawn at 701 + 8.
        var y = 718 - lignes.Count * 17;
        foreach (var ligne in lignes)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), ligne, _d.X(918), _d.Y(y + 8), A(Muted));
            y += 17;
        }
    }

    /// <summary>Bouton creux, sur la charte : un fond léger, un contour, un picto éventuel et du texte.</summary>
    private void BoutonCreux(
        Base renderer, Framework.GenericClasses.Rectangle rect, string texte, string cle, Color? couleur = null, bool actif = true, string? picto = null
    )
    {
        // Hover only counts when the button is active, so an inactive button never brightens.
        var survol = actif && IsHot(cle);
        TechniqueArt.Fill(renderer, rect, A(HouseArt.ButtonBack));
        // A translucent wash over the base colour: 14% when hovered, 6% otherwise.
        TechniqueArt.Fill(renderer, rect, A(couleur ?? TechniqueArt.White, survol ? 0.14f : 0.06f));
        // An explicit colour always wins for the outline. Without one, the outline brightens on
        // hover. Inactive buttons halve its opacity.
        TechniqueArt.Outline(renderer, rect, A(couleur ?? (survol ? TechniqueArt.Soft : TechniqueArt.Line2), actif ? 1f : 0.5f));
        // Inactive buttons use Eteint even when a colour was passed.
        var coul = A(actif ? couleur ?? (survol ? TechniqueArt.Text : TechniqueArt.Soft) : Eteint);

        // Le libellé rétrécit plutôt que de déborder.
        var px = Pt(13);
        // When there is an icon, 13 units for the icon plus an 8-unit gap are reserved in front of
        // the text.
        var piecto = picto == null ? 0 : _d.L(13) + _d.L(8);
        // Shrinks the font one point at a time until text plus icon fit within the width minus 14.
        // The loop stops at 9 points, so very long labels can still exceed the button.
        while (px > 9 && TechniqueArt.Measure(renderer, TechniqueArt.Label, px, texte).X + piecto > rect.Width - _d.L(14))
        {
            px--;
        }

        var largeurTexte = TechniqueArt.Measure(renderer, TechniqueArt.Label, px, texte).X;
        // Centres the icon-and-text group horizontally; the icon starts at debut and the text
        // follows after the reserved space.
        var debut = rect.X + (rect.Width - largeurTexte - piecto) / 2;
        var milieu = rect.Y + rect.Height / 2;
        // The name "losange" draws a 12-unit diamond. Any other non-null picto is passed to Lisser
        // as a 13-unit square.
        if (picto == "losange")
        {
            DungeonHud.Diamond(renderer, debut, milieu, _d.L(12), coul);
        }
        else if (picto != null)
        {
            var coteP = _d.L(13);
            Lisser(
                picto, new Framework.GenericClasses.Rectangle(debut, milieu - coteP / 2, coteP, coteP), coul
            );
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, px, texte, debut + piecto, milieu, coul);
    }

    /// <summary>
    /// Les récompenses en <b>pastilles</b> : le zéni, l'expérience, chaque objet (hors monnaie) et chaque sort.
    /// </summary>
    private static List<Pastille> Pastilles(Base renderer, QuestReward recompenses)
    {
        var pastilles = new List<Pastille>();

        // Without a local player, the currency id is Guid.Empty.
        var currencyId = Globals.Me?.CurrencyItemId ?? Guid.Empty;

        var montant = QuestRewardText.ZeniOf(recompenses, currencyId);
        if (montant > 0)
        {
            // The zeni chip is the one chip drawn with a coin instead of an icon (last flag true).
            pastilles.Add(new Pastille(null, $"+{Montant(montant)}", string.Empty, TechniqueArt.Gold, null, true));
        }

        if (recompenses.Experience > 0)
        {
            // The experience amount gets the unit "exp", which is drawn upper-cased after the
            // value.
            pastilles.Add(new Pastille(null, $"+{Montant(recompenses.Experience)}", "exp", TechniqueArt.Cyan, null, false));
        }

        // Le porte-monnaie se dit en zéni, jamais en objet : l'objet-monnaie ressemble à une marchandise qui se vendrait.
        foreach (var item in recompenses.Items)
        {
            if (QuestRewardText.IsCurrency(item.ItemId, currencyId))
            {
                continue;
            }

            // Items whose descriptor cannot be found are dropped without a chip.
            var objet = ItemDescriptor.Get(item.ItemId);
            if (objet == null)
            {
                continue;
            }

            // The item descriptor is kept on the chip so DessinerPastilles can attach its tooltip.
            // The quantity becomes the unit text.
            pastilles.Add(new Pastille(
                Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon), objet.Name, $"×{Montant(item.Quantity)}", TechniqueArt.Text, objet, false
            ));
        }

        foreach (var sortId in recompenses.Spells)
        {
            // Spells that cannot be resolved are skipped, and spell chips carry no tooltip object.
            if (SpellDescriptor.TryGet(sortId, out var sort))
            {
                pastilles.Add(new Pastille(Globals.ContentManager?.GetTexture(TextureType.Spell, sort.Icon), sort.Name, string.Empty, TechniqueArt.Text, null, false));
            }
        }

        return pastilles;
    }

    /// <summary>La largeur qu'occupe une pastille — icône, valeur dessinée, unité.</summary>
    private int LargeurPastille(Base renderer, Pastille pastille)
    {
        // The width mirrors DessinerPastilles: 8 units of left padding, the value at 16 points,
        // and 10 units on the right.
        var largeur = _d.L(8) + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(16), pastille.Valeur).X + _d.L(10);
        if (pastille.Icone != null || pastille.Piece)
        {
            // A coin or icon adds its 20-unit square plus a 7-unit gap.
            largeur += _d.L(20) + _d.L(7);
        }

        if (pastille.Unite.Length > 0)
        {
            // A unit adds a 6-unit gap plus its spaced, upper-cased width at 10 points.
            largeur += _d.L(6) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), pastille.Unite.ToUpperInvariant(), _d.Em(0.14f, 10));
        }

        return largeur;
    }

    /// <summary>Combien de lignes les pastilles occupent dans une bande de <paramref name="largeur"/> — une par défaut.</summary>
    private int LignesDePastilles(Base renderer, List<Pastille> pastilles, int largeur)
    {
        // Starts at one line, so an empty list still reports 1.
        var lignes = 1;
        var x = 0;
        foreach (var pastille in pastilles)
        {
            // Each chip is clamped to the band width, so an oversized chip fills one whole line.
            var l = Math.Min(largeur, LargeurPastille(renderer, pastille));
            // A chip only wraps when it is not first on its line. With a band of 290 and three
            // chips of 120, the first two end at x = 252, the third overflows (372 > 290), and the
            // result is 2.
            if (x > 0 && x + l > largeur)
            {
                lignes++;
                x = 0;
            }

            // Consecutive chips are separated by 6 units.
            x += l + _d.L(6);
        }

        return lignes;
    }

    /// <summary>
    /// Uses the same clamping and wrap rule as LignesDePastilles, so the drawn rows match the
    /// counted lines. Rows are 34 units tall with 6 units between them.
    /// </summary>
    private void DessinerPastilles(Base renderer, List<Pastille> pastilles, float y, int largeur)
    {
        var gauche = _d.X(918);
        var x = 0;
        var rangee = _d.Y(y);
        var hauteur = _d.L(34);
        foreach (var pastille in pastilles)
        {
            var l = Math.Min(largeur, LargeurPastille(renderer, pastille));
            if (x > 0 && x + l > largeur)
            {
                x = 0;
                rangee += hauteur + _d.L(6);
            }

            var rect = new Framework.GenericClasses.Rectangle(gauche + x, rangee, l, hauteur);
            TechniqueArt.Fill(renderer, rect, A(Case));
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line2));

            var p = rect.X + _d.L(8);
            var au = rect.Y + rect.Height / 2;
            // The coin takes precedence over an icon, and both advance the text start by the same
            // 27 units.
            if (pastille.Piece)
            {
                var cote = _d.L(20);
                HouseArt.Zeni(renderer, new Framework.GenericClasses.Rectangle(p, au - cote / 2, cote, cote), 0, _fade);
                p += cote + _d.L(7);
            }
            else if (pastille.Icone is { } icone)
            {
                var cote = _d.L(20);
                Lisser(
                    icone, new Framework.GenericClasses.Rectangle(p, au - cote / 2, cote, cote), A(TechniqueArt.White)
                );
                p += cote + _d.L(7);
            }

            var largeurUnite = pastille.Unite.Length > 0 ? TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), pastille.Unite.ToUpperInvariant(), _d.Em(0.14f, 10)) + _d.L(6) : 0;
            // The value gets whatever space is left before the unit, but never less than 20 units.
            var largeurValeur = Math.Max(_d.L(20), rect.Right - _d.L(8) - p - largeurUnite);

            // The value is cut to its first wrapped line. The width returned by TextMiddle moves p
            // to the end of the value so the unit follows it.
            p += TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16), pastille.Valeur, Math.Max(_d.L(20), largeurValeur), 1).FirstOrDefault(), p, au, A(pastille.Couleur));
            if (pastille.Unite.Length > 0)
            {
                TechniqueArt.Spaced(
                    renderer, TechniqueArt.Label, Pt(10), pastille.Unite.ToUpperInvariant(), p + _d.L(6), au + _d.L(1), _d.Em(0.14f, 10), A(Muted)
                );
            }

            if (pastille.Objet is { } objet)
            {
                // The tooltip key includes the item id, giving each item chip its own tooltip
                // entry.
                BulleSur(rect, $"objet:{objet.Id}", () => BulleObjet(objet));
            }

            x += l + _d.L(6);
        }
    }

    /// <summary>
    /// Builds an item tooltip. The rarity is computed without a roll (null), and the tooltip's name
    /// colour is the rarity tint mixed 55% toward white.
    /// </summary>
    private static Bulle BulleObjet(ItemDescriptor objet)
    {
        // A rarity above zero appends the rarity name to the item kind after a separator.
        var rarete = JetDObjet.Rarete(objet, null);
        var teinte = PersonnageScreen.CouleurRarete(rarete);

        // A blank description becomes null instead of an empty string; other descriptions are
        // trimmed.
        return new Bulle
        {
            Icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon),
            Teinte = objet.Color,
            Nom = objet.Name,
            Couleur = teinte,
            CouleurNom = TechniqueArt.Mix(teinte, TechniqueArt.White, 0.55f),
            Sorte = rarete > 0 ? FenetreInventaire.SorteDe(objet) + " · " + PersonnageScreen.NomRarete(rarete) : FenetreInventaire.SorteDe(objet),
            Description = string.IsNullOrWhiteSpace(objet.Description) ? null : objet.Description.Trim()
        };
    }

    /// <summary>Rend la première de <paramref name="tailles"/> qui tient dans la largeur, sinon la dernière.</summary>
    private int Ajuster(Base renderer, IFont police, string texte, int largeur, params float[] tailles)
    {
        // Sizes are tried in the given order. For example, with sizes 18, 16 and 14, where 18 is
        // too wide and 16 fits, the result is Pt(16).
        foreach (var taille in tailles)
        {
            if (TechniqueArt.Measure(renderer, police, Pt(taille), texte).X <= largeur)
            {
                return Pt(taille);
            }
        }

        // When nothing fits, the last size is used. An empty size list would make tailles[^1]
        // throw.
        return Pt(tailles[^1]);
    }

    /// <summary>
    /// Losange inscrit dans la case : plein, ou évidé par un losange plus petit de la couleur du fond.
    /// </summary>
    private void GlypheLosange(Base renderer, Framework.GenericClasses.Rectangle carre, Color couleur, bool plein)
    {
        // The diamond is inset by 1 unit on each side of the square and centred vertically.
        var taille = carre.Width - 2;
        var x = carre.X + 1;
        var milieu = carre.Y + carre.Height / 2;

        DungeonHud.Diamond(renderer, x, milieu, taille, couleur);
        if (!plein)
        {
            // The hole is inset by at least 2 units on each side. For example, a 22-unit square
            // gives a size of 20 and, with an inset of 3, an inner diamond of 14 starting at x +
            // 3.
            var trou = Math.Max(2, _d.L(3));
            DungeonHud.Diamond(renderer, x + trou, milieu, taille - trou * 2, A(new Color(255, 14, 20, 33)));
        }
    }
}
