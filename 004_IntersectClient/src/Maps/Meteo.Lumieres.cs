/*
 * Computes the colour grade of the world for the time of day, the weather and the zone, and adds
 * the lights and ground effects that go with it. Calculer blends the keyframes in Cles for the
 * current hour. It then greys, darkens and tints the result for cloud, rain, storm, mist, sand,
 * cold, snow and zone, and it moves a shared tint state forward in time. CouleurDuMonde stores the
 * result in _etal, which AjouterLumieres and the drawing of shadows and light patches read later.
 * The other helpers sort map ground into free and covered clusters, draw pose silhouettes into
 * shadow buffers on an Analyse, and answer ground queries at a world point through those analyses.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Mapping.Tilesets;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>
    /// A step curve of lamp strength against age. It holds at 1.35 for the first 60 units, falls to
    /// 0.15, rises again to 0.9, drops to 0.1, then 0.45, and stays at 0 from 340 on. Example: age
    /// 150 gives 0.9.
    /// </summary>
    private static float Extinction(long age) =>
        age < 60L ? 1.35f
        : age < 120L ? 0.15f
        : age < 190L ? 0.9f
        : age < 280L ? 0.1f
        : age < 340L ? 0.45f
        : 0f;

    /// <summary>Courbe de hausse de la lampe dans les secondes qui suivent le réarmement.</summary>
    private static float Rallumage(long age) =>
        age < 150L ? 0f
        : age < 200L ? 0.6f
        : age < 330L ? 0f
        : age < 390L ? 0.85f
        : age < 520L ? 0.2f
        : age < ChargeRelachementMs ? 0.6f + 0.4f * (age - 520L) / 380f
        : 1f;

    /// <summary>
    /// Finds the id of the tileset named PlancheLampadaire. The name match ignores case, and the
    /// answer is cached in _plancheLampadaire.
    /// </summary>
    private static Guid? PlancheDesLampadaires()
    {
        // Once the search is marked as done, the cached answer is returned, even when that answer
        // is null.
        if (_plancheLampadaireCherchee)
        {
            return _plancheLampadaire;
        }

        // Goes through every loaded descriptor and stops at the first one whose name matches.
        foreach (var objet in TilesetDescriptor.Lookup.Values)
        {
            if (objet is TilesetDescriptor planche
                && string.Equals(planche.Name, PlancheLampadaire, StringComparison.OrdinalIgnoreCase))
            {
                _plancheLampadaire = planche.Id;
                break;
            }
        }

        // The search is marked done only if a tileset was found or the lookup had entries. An
        // empty lookup therefore leads to a new search on the next call.
        _plancheLampadaireCherchee = _plancheLampadaire.HasValue || TilesetDescriptor.Lookup.Count > 0;
        return _plancheLampadaire;
    }

    /// <summary>
    /// Returns the tile coordinates of each lamp-post anchor tile on the map. The list is cached
    /// per map id.
    /// </summary>
    private static List<(int x, int y)> LampadairesDe(MapInstance carte, Guid planche)
    {
        // The cached list is reused only while it belongs to the same MapInstance object. A new
        // instance with the same id causes a fresh scan.
        if (LampadairesParCarte.TryGetValue(carte.Id, out var connus) && connus.Item1 == carte)
        {
            return connus.Item2;
        }

        var globes = new List<(int x, int y)>();
        // Scans every layer. A cell that matches on several layers is added once for each of them.
        foreach (var (_, tuiles) in carte.Layers)
        {
            if (tuiles == null)
            {
                continue;
            }

            var largeur = tuiles.GetLength(0);
            var hauteur = tuiles.GetLength(1);
            for (var y = 0; y < hauteur; y++)
            {
                for (var x = 0; x < largeur; x++)
                {
                    var tuile = tuiles[x, y];
                    // Only the tile that points at the top-left cell (0,0) of the lamp-post
                    // tileset counts, so each post is found once by its anchor.
                    if (tuile.TilesetId == planche && tuile.X == 0 && tuile.Y == 0)
                    {
                        globes.Add((x, y));
                    }
                }
            }
        }

        LampadairesParCarte[carte.Id] = (carte, globes);
        return globes;
    }

    /// <summary>
    /// A smoothstep curve that clamps k to [0,1] first. Example: k = 0.25 gives 0.0625 × 2.5 =
    /// 0.15625, and k = 0.5 stays 0.5.
    /// </summary>
    private static float Lisse(float k)
    {
        k = Math.Clamp(k, 0f, 1f);
        return k * k * (3f - 2f * k);
    }

    private static float Lerp(float a, float b, float k) => a + (b - a) * k;

    /// <summary>
    /// Builds the full Etalonnage for the current hour, weather and zone. flash pulls the colours
    /// toward a cool white. Each call also moves _tTeinte forward.
    /// </summary>
    internal static Etalonnage Calculer(float flash)
    {
        // Local helper that returns 1 at force 0 and cible at force 1. Example: M(0.62, 0.75) = 1
        // − 0.38 × 0.75 = 0.715.
        float M(float cible, float force) => Lerp(1f, cible, force);

        // Brings any hour into [0,24), negative values included. Example: −1 % 24 = −1, then +24
        // gives 23, and 23 % 24 = 23.
        var heure = (Heure % 24f + 24f) % 24f;
        var i = 0;
        // Moves forward to the last key whose time is at or before the hour. It stops at
        // Cles.Length − 2 so that Cles[i + 1] always exists.
        while (i < Cles.Length - 2 && Cles[i + 1].Item1 <= heure)
        {
            i++;
        }

        var avant = Cles[i];
        var apres = Cles[i + 1];
        // The smoothstep clamp keeps k inside [0,1] even when the hour lies before the first key
        // or after the last one.
        var k = Lisse((heure - avant.Item1) / (apres.Item1 - avant.Item1));
        var resultat = new Etalonnage
        {
            R = Lerp(avant.Item2, apres.Item2, k),
            G = Lerp(avant.Item3, apres.Item3, k),
            B = Lerp(avant.Item4, apres.Item4, k),
            VoileR = Lerp(avant.Item5, apres.Item5, k),
            VoileG = Lerp(avant.Item6, apres.Item6, k),
            VoileB = Lerp(avant.Item7, apres.Item7, k),
            VoileA = Lerp(avant.Item8.Chaud, apres.Item8.Chaud, k),
            Desaturation = Lerp(avant.Item8.Froid, apres.Item8.Froid, k),
            Lampes = Lerp(avant.Item8.Bois, apres.Item8.Bois, k),
        };

        var p = _p;
        // Cloud below 0.35 has no effect. The rest is spread over [0,1]: for example, Nuages 0.675
        // gives 0.5.
        var nuages = Math.Clamp((p.Nuages - 0.35f) / 0.65f, 0f, 1f);
        var couvert = nuages * 0.75f;
        var pluie = p.Pluie * 0.75f;
        var orage = p.Orage * 0.75f;
        var brume = p.Brume * 0.75f;
        var sable = p.Sable * 0.75f;

        // Weighted luminance with weights 0.3, 0.55 and 0.15. The same weights are used again
        // below for clarte and Eclairage.
        var luminance = resultat.R * 0.3f + resultat.G * 0.55f + resultat.B * 0.15f;
        // How far overcast, rain and mist pull each channel toward a near-grey version of the
        // luminance. The pull is capped at 0.85, so some of the hue always stays.
        var voile = Math.Min(0.85f, couvert * 0.75f + pluie * 0.35f + brume * 0.45f);
        resultat.R = Lerp(resultat.R, luminance * 0.93f, voile);
        resultat.G = Lerp(resultat.G, luminance * 0.98f, voile);
        resultat.B = Lerp(resultat.B, Math.Min(255f, luminance * 1.1f), voile);

        // Equals 1 at full day (Lampes 0) and 0.35 at full night. Rain and storm therefore darken
        // much less once the lamps are on.
        var jourPlein = 0.35f + 0.65f * (1f - resultat.Lampes);
        resultat.R *= M(0.86f, couvert) * M(0.8f, pluie * jourPlein) * M(0.62f, orage * jourPlein)
            * M(0.96f, brume) * M(0.94f, p.Froid);
        resultat.G *= M(0.88f, couvert) * M(0.84f, pluie * jourPlein) * M(0.66f, orage * jourPlein)
            * M(0.97f, brume) * M(0.9f, sable) * M(0.98f, p.Chaleur) * M(0.98f, p.Froid);
        resultat.B *= M(0.93f, couvert) * M(0.9f, pluie * jourPlein) * M(0.78f, orage * jourPlein)
            * M(0.98f, brume) * M(0.72f, sable) * M(0.9f, p.Chaleur);
        // Cold boosts blue by up to 5%, and the result is capped at 255.
        resultat.B = Math.Min(255f, resultat.B * M(1.05f, p.Froid));

        // Snow brightens the picture only in mountain zones, and more strongly when the lamps are
        // on.
        var neige = _enneigement * (0.35f + 0.65f * resultat.Lampes) * (_zone == GenreZone.Montagne ? 1f : 0f);
        resultat.R = Math.Min(255f, resultat.R + 26f * neige);
        resultat.G = Math.Min(255f, resultat.G + 30f * neige);
        resultat.B = Math.Min(255f, resultat.B + 40f * neige);
        // Desaturation from the keys plus the weather terms, capped at 0.8.
        resultat.Desaturation = Math.Min(
            0.8f,
            resultat.Desaturation + 0.26f * couvert + 0.12f * pluie + 0.16f * orage + 0.22f * brume
            + 0.28f * sable + 0.1f * p.Froid
        );

        var (r, g, b) = TeinteDuLieu(_zone);
        // An exponential follow of the zone tint with a time constant of 600 in _t units. A gap of
        // 600 moves 63% of the way, and a gap of 0 leaves the tint where it was.
        var suivi = 1f - MathF.Exp(-(float)(_t - _tTeinte) / 600f);
        // Stores the time of this call, so the next call blends only over the time that has passed
        // since.
        _tTeinte = _t;
        _teinteR += (r - _teinteR) * suivi;
        _teinteG += (g - _teinteG) * suivi;
        _teinteB += (b - _teinteB) * suivi;
        resultat.R *= _teinteR;
        resultat.G *= _teinteG;
        resultat.B *= _teinteB;

        // Douceur blends from plain white (255, no veil, no desaturation) at 0 to the full grade
        // at 1.
        resultat.R = Lerp(255f, resultat.R, Douceur);
        resultat.G = Lerp(255f, resultat.G, Douceur);
        resultat.B = Lerp(255f, resultat.B, Douceur);
        resultat.VoileA *= Douceur;
        resultat.Desaturation *= Douceur;

        var clarte = (resultat.R * 0.3f + resultat.G * 0.55f + resultat.B * 0.15f) / 255f;
        // Forces the lamps on as the picture darkens. Example: clarte 0.22 gives (0.52 − 0.22) × 3
        // = 0.9, times 0.9 = 0.81.
        resultat.Lampes = Math.Max(resultat.Lampes, Math.Clamp((0.52f - clarte) * 3f, 0f, 1f) * 0.9f);
        // Jour comes from the raw key value, before any weather or darkness raised Lampes.
        resultat.Jour = 1f - Lerp(avant.Item8.Bois, apres.Item8.Bois, k);

        // A flash pulls each channel 75% of the way toward (232,240,255) and cancels the
        // desaturation in proportion.
        resultat.R = Lerp(resultat.R, 232f, flash * 0.75f);
        resultat.G = Lerp(resultat.G, 240f, flash * 0.75f);
        resultat.B = Lerp(resultat.B, 255f, flash * 0.75f);
        resultat.Desaturation *= 1f - flash;

        // A product of clear-sky factors. Any full rain or snow brings Soleil, NuitClaire and
        // Coucher to 0.
        var degage = (1f - nuages) * (1f - p.Pluie) * (1f - p.Brume * 0.8f) * (1f - p.Sable * 0.8f) * (1f - p.Neige);
        resultat.Soleil = resultat.Jour * degage;
        resultat.NuitClaire = (1f - resultat.Jour) * degage;
        resultat.Coucher = Math.Max(Cloche(heure, 19f, 1.3f), Cloche(heure, 6f, 1f)) * degage;
        // The lighting level comes from the final luminance. Example: full white with no flash
        // gives 0.6 + 0.45 = 1.05, and the result is capped at 1.15.
        resultat.Eclairage = Math.Min(
            1.15f,
            (resultat.R * 0.3f + resultat.G * 0.55f + resultat.B * 0.15f) / 255f * 0.6f + 0.45f + flash * 0.5f
        );
        return resultat;
    }

    /// <summary>
    /// Per-channel tint multipliers for each zone. Any other zone gets neutral (1,1,1).
    /// </summary>
    private static (float r, float g, float b) TeinteDuLieu(GenreZone zone) => zone switch
    {
        GenreZone.Foret => (0.92f, 0.99f, 0.86f),
        GenreZone.Tempere => (0.99f, 1f, 0.95f),
        GenreZone.Desert => (1f, 0.975f, 0.9f),
        GenreZone.Ile => (0.965f, 0.99f, 1f),
        GenreZone.Montagne => (0.95f, 0.975f, 1f),
        _ => (1f, 1f, 1f),
    };

    public static float HeureAffichee => Heure;

    /// <summary>
    /// Night covers the hours before 5 and from 21 on, after the hour has been brought into [0,24).
    /// </summary>
    public static bool Nuit
    {
        get
        {
            var heure = (Heure % 24f + 24f) % 24f;
            return heure < 5f || heure >= 21f;
        }
    }

    /// <summary>
    /// Nom du temps présent ; vide hors service ou à l'intérieur.
    /// </summary>
    public static string NomTempsAffiche =>
        !_enPanne && _actif && _initialise && _zone != GenreZone.Interieur
            ? _nomTemps : "";

    /// <summary>
    /// Empty whenever the current name is hidden, so the next weather is never shown on its own.
    /// </summary>
    public static string NomSuivantAffiche =>
        NomTempsAffiche.Length == 0 ? "" : _nomSuivant;

    public static float SecondesAvantSuivant => _secondesAvantSuivant;

    /// <summary>
    /// Nom de l'icône du temps présent.
    /// </summary>
    public static string IconeTemps
    {
        // Maps the weather key to an icon name. Clear-sky keys, and any unknown key, switch to
        // "lune" at night.
        get
        {
            var cle = _cleTemps;
            string icone;
            switch (cle)
            {
                case "soleil":
                case "froid":
                    icone = Nuit ? "lune" : "soleil";
                    break;
                case "canicule":
                    icone = Nuit ? "lune" : "canicule";
                    break;
                case "eclaircie":
                    icone = Nuit ? "lune" : "eclaircie";
                    break;
                case "nuageux":
                case "couvert":
                case "nuageuxfroid":
                    icone = "nuage";
                    break;
                case "ventfroid":
                case "venteux":
                    icone = "vent";
                    break;
                case "averse":
                case "pluie":
                case "pluiefine":
                    icone = "pluie";
                    break;
                case "orage":
                    icone = "orage";
                    break;
                case "givre":
                case "brumemer":
                case "brouillard":
                    icone = "brouillard";
                    break;
                case "neige":
                case "blizzard":
                    icone = "neige";
                    break;
                case "ventsable":
                case "tempete":
                    icone = "sable";
                    break;
                default:
                    icone = Nuit ? "lune" : "soleil";
                    break;
            }

            return icone;
        }
    }

    /// <summary>
    /// Couleur du monde pour la carte. <c>null</c> pour les zones sans teinte
    /// (Intérieur).
    /// </summary>
    public static Color CouleurDuMonde(MapInstance carte)
    {
        // Returns null when the system is off, failed or not ready, or when the map lies in an
        // interior zone.
        if (_enPanne || !_actif || !_initialise || ZoneDe(carte) == GenreZone.Interieur)
        {
            return null;
        }

        // Recomputes and stores _etal on every call. The light and shadow methods read that stored
        // value.
        _etal = Calculer(Flash());

        return new Color(
            255,
            (int)Math.Clamp(_etal.R, 0f, 255f),
            (int)Math.Clamp(_etal.G, 0f, 255f),
            (int)Math.Clamp(_etal.B, 0f, 255f)
        );
    }

    /// <summary>
    /// Ajoute la lampe du joueur et les lueurs des fenêtres des cartes visibles.
    /// </summary>
    public static void AjouterLumieres(MapInstance carte)
    {
        // Reads _etal as it was last stored. Nothing is added when the lamps are below 0.01.
        if (_enPanne || !_actif || !_initialise
            || ZoneDe(carte) == GenreZone.Interieur || _etal.Lampes < 0.01f)
        {
            return;
        }

        // Any exception thrown while adding lights goes to Panne instead of leaving this method.
        try
        {
            var intensite = _etal.Lampes;
            var moi = Globals.Me;
            if (moi != null)
            {
                // The player's light is centred 4 pixels above the player's centre, and its
                // strength scales with Lampes.
                Core.Graphics.AddLight(
                    (int)moi.Center.X, (int)moi.Center.Y - 4, 110,
                    (byte)(125f * intensite), 40f, Color.FromArgb(255, 255, 244, 222)
                );
            }

            foreach (var instance in CartesVisibles())
            {
                // Index of the window inside the map. It sets each window's flicker phase.
                var fenetre = 0;
                foreach (var vitre in VitresDe(instance))
                {
                    if (Casse.TombeIci(instance, vitre.X, vitre.Y, vitre.Largeur, vitre.Hauteur))
                    {
                        // A window hit by Casse gets no light but still moves the index, so the
                        // windows after it keep their phase.
                        fenetre++;
                        continue;
                    }

                    // Two multiplied sines keep the flicker within 0.93 ± 0.07, that is, between
                    // 0.86 and 1.0.
                    var scintillement = 0.93f
                        + 0.07f * MathF.Sin((float)(_t * 0.011 + fenetre * 2.1)) * MathF.Sin((float)(_t * 0.0037 + fenetre));
                    var image = Math.Clamp(intensite * vitre.Force * scintillement, 0f, 1f);

                    // The world position of the window's centre: the map origin plus the window
                    // offset plus half its size.
                    var vx = instance.X + vitre.X + vitre.Largeur / 2f;
                    var vy = instance.Y + vitre.Y + vitre.Hauteur / 2f;

                    // Le faisceau de la fenêtre.
                    Core.Graphics.AddLight(
                        (int)vx, (int)vy, (int)(40f + vitre.Largeur), (byte)(255f * image),
                        35f, Color.FromArgb(255, 255, 186, 100)
                    );
                    // La tache de lumière au sol.
                    Core.Graphics.AddLight(
                        (int)vx, (int)(vy + vitre.Hauteur + 12f), (int)(28f + vitre.Largeur * 0.8f), (byte)(150f * image), 20f,
                        Color.FromArgb(255, 255, 178, 92)
                    );
                    fenetre++;
                }
            }
        }
        catch (Exception e)
        {
            Panne(e);
        }
    }

    /// <summary>
    /// Matches only the file-name part of the texture name. A null name is treated as empty.
    /// </summary>
    internal static bool PlancheDeTerrain(Intersect.Client.Framework.Graphics.IGameTexture planche)
        => PlanchesDeTerrain.Contains(System.IO.Path.GetFileName(planche.Name ?? ""));

    /// <summary>
    /// Une tuile de planche reconnue comme terrain.
    /// </summary>
    internal static bool TuileDeTerrain(Intersect.Client.Framework.Graphics.IGameTexture planche, int colonne, int rangee)
    {
        // Every tile of a full terrain tileset counts.
        if (PlancheDeTerrain(planche))
        {
            return true;
        }

        var nom = System.IO.Path.GetFileName(planche.Name ?? "");
        if (string.Equals(nom, PlancheDesChutes, StringComparison.OrdinalIgnoreCase))
        {
            // On PlancheDesChutes only two blocks count: rows 19–30 in columns 0–11, and rows
            // 31–33 in columns 0–5. && binds tighter than ||.
            return rangee >= 19 && rangee <= 30 && colonne >= 0 && colonne <= 11
                || rangee >= 31 && rangee <= 33 && colonne >= 0 && colonne <= 5;
        }

        return false;
    }

    /// <summary>
    /// Builds the per-cell inputs of AmasDeSol for the map and returns its result. It returns null
    /// when fewer than two lower layers exist or when the map has no autotile layers.
    /// </summary>
    internal static bool[] TuilesDeSol(MapInstance carte, int largeur, int hauteur)
    {
        var couches = Options.Instance.Map.Layers.LowerLayers;
        if (couches.Count < 2 || carte.Autotiles?.Layers is not { } grillesAutotile)
        {
            return null;
        }

        var largeurTuile = Options.Instance.Map.TileWidth;
        var hauteurTuile = Options.Instance.Map.TileHeight;

        // Flat row-major grids indexed as col + lig × largeur.
        var posees = new bool[largeur * hauteur];
        var dessus = new bool[largeur * hauteur];
        var fermees = new bool[largeur * hauteur];

        // Le sol posé, dans le calque du dessous.
        if (carte.Layers.TryGetValue(couches[^1], out var tuiles)
            && grillesAutotile.TryGetValue(couches[^1], out var autotuiles))
        {
            for (var col = 0; col < largeur; col++)
            {
                for (var lig = 0; lig < hauteur; lig++)
                {
                    var t = tuiles[col, lig];
                    // A ground cell is placed when its tile has a texture, its source coordinates
                    // fall inside that texture, and its autotile render state is 1.
                    posees[col + lig * largeur] = t.TilesetTexture is Intersect.Client.Framework.Graphics.IGameTexture planche
                        && t.X >= 0 && t.Y >= 0 && t.X * largeurTuile < planche.Width
                        && t.Y * hauteurTuile < planche.Height
                        && autotuiles[col, lig].RenderState == 1;
                }
            }
        }

        // Les tuiles posées en hauteur.
        foreach (var couche in Options.Instance.Map.Layers.MiddleLayers.Concat(Options.Instance.Map.Layers.UpperLayers))
        {
            // A middle or upper layer that is missing from the map or from the autotiles is
            // skipped.
            if (!carte.Layers.TryGetValue(couche, out var grille) || !grillesAutotile.TryGetValue(couche, out var autos))
            {
                continue;
            }

            for (var col = 0; col < largeur; col++)
            {
                for (var lig = 0; lig < hauteur; lig++)
                {
                    // Any textured tile above the ground whose render state is not 0 marks the
                    // cell as covered.
                    if (grille[col, lig].TilesetTexture is Intersect.Client.Framework.Graphics.IGameTexture
                        && autos[col, lig].RenderState != 0)
                    {
                        dessus[col + lig * largeur] = true;
                    }
                }
            }
        }

        // Les attributs bloquant le sol (murs, warps).
        if (carte.Attributes is { } attributs && attributs.GetLength(0) >= largeur
            && attributs.GetLength(1) >= hauteur)
        {
            for (var col = 0; col < largeur; col++)
            {
                for (var lig = 0; lig < hauteur; lig++)
                {
                    // Blocked and warp attributes close the ground. The grid is read only when it
                    // is at least as large as the requested area.
                    fermees[col + lig * largeur] = attributs[col, lig] is Intersect.Framework.Core.GameObjects.Maps.Attributes.MapBlockedAttribute
                        or Intersect.Framework.Core.GameObjects.Maps.Attributes.MapWarpAttribute;
                }
            }
        }

        return AmasDeSol(posees, dessus, fermees, largeur, hauteur);
    }

    /// <summary>
    /// Les amas de sol, par remplissage : un amas qui ne touche ni une tuile posée
    /// en hauteur ni un sol fermé est retenu en entier.
    /// </summary>
    internal static bool[] AmasDeSol(bool[] posees, bool[] dessus, bool[] fermees, int largeur, int hauteur)
    {
        // Flood fill with an explicit stack and 4-neighbour links over cells that are placed or
        // covered. A component is kept only if none of its cells is covered and none of its placed
        // cells is closed. Example: a strip of placed cells containing one placed closed cell is
        // dropped as a whole.
        var amas = new bool[largeur * hauteur];
        var vues = new bool[largeur * hauteur];
        var composantes = new List<int>();
        var pile = new Stack<int>();

        void Voisine(int j)
        {
            // Each cell is pushed at most once because it is marked as seen before the push.
            if (!vues[j] && (posees[j] || dessus[j]))
            {
                vues[j] = true;
                pile.Push(j);
            }
        }

        for (var i = 0; i < amas.Length; i++)
        {
            if (vues[i] || !posees[i] && !dessus[i])
            {
                continue;
            }

            var close = false;
            composantes.Clear();
            vues[i] = true;
            pile.Push(i);
            while (pile.Count > 0)
            {
                var j = pile.Pop();
                composantes.Add(j);
                // One covered cell, or one placed cell that is closed, is enough to disqualify the
                // whole component.
                close |= dessus[j] || posees[j] && fermees[j];

                // Turns the flat index back into column and row so the neighbours stay inside the
                // grid edges.
                var col = j % largeur;
                var lig = j / largeur;
                if (col > 0)
                {
                    Voisine(j - 1);
                }

                if (col < largeur - 1)
                {
                    Voisine(j + 1);
                }

                if (lig > 0)
                {
                    Voisine(j - largeur);
                }

                // amas.Length / largeur equals hauteur, so this checks that a row below exists.
                if (lig < amas.Length / largeur - 1)
                {
                    Voisine(j + largeur);
                }
            }

            if (!close)
            {
                foreach (var k in composantes)
                {
                    amas[k] = true;
                }
            }
        }

        return amas;
    }

    /// <summary>
    /// Marque dans la grille des ombres les pixels opaques des poses ; rend le
    /// nombre de cases marquées.
    /// </summary>
    private static int Silhouette(
        float[] grille, int L2, int H2,
        List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)> poses
    )
    {
        // TAIL = 1, so each grid cell is one pixel, shifted by MargeOmbres on both axes.
        const int TAIL = 1;
        var marquees = 0;
        // Each pose copies its L×H source rectangle at (Sx,Sy) from an RGBA image of
        // Largeur×Hauteur to (Dx,Dy) in the grid. Source or grid pixels that fall outside are
        // skipped.
        foreach (var (rgba, largeur, hauteur, sx, sy, l, h, dx, dy) in poses)
        {
            for (var v = 0; v < h; v++)
            {
                var ylib = sy + v;
                var yco = (dy + v + MargeOmbres) / TAIL;
                if (ylib < 0 || ylib >= hauteur || yco < 0 || yco >= H2)
                {
                    continue;
                }

                for (var u = 0; u < l; u++)
                {
                    var xlib = sx + u;
                    var xco = (dx + u + MargeOmbres) / TAIL;
                    if (xlib < 0 || xlib >= largeur || xco < 0 || xco >= L2
                        || rgba[(ylib * largeur + xlib) * 4 + 3] <= 40)
                    {
                        continue;
                    }

                    grille[yco * L2 + xco] = 1f;
                    marquees++;
                }
            }
        }

        return marquees;
    }

    private static void ConstruireOmbres(
        Analyse a,
        List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)> debout,
        List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)> masque,
        List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)> sol
    )
    {
        const int TAIL = 1;
        // The shadow grid is the analysed area plus a MargeOmbres border on each side, so shadows
        // can run past the map edge.
        var g1 = a.L + 2 * MargeOmbres;
        var l2 = g1 / TAIL;
        var h2 = (a.H + 2 * MargeOmbres) / TAIL;
        a.OmbresL = l2;
        a.OmbresH = h2;

        var silh = new float[l2 * h2];
        // The masking poses go in first, so that the free-ground buffer excludes them.
        Silhouette(silh, l2, h2, masque);

        // Le sol libre : ni silhouette ni eau.
        var rgba = new byte[l2 * h2 * 4];
        // Water data is used only when its size matches the analysed area.
        var eau = a.Eau.Length == a.L * a.H ? a.Eau : null;
        for (var v = 0; v < h2; v++)
        {
            for (var u = 0; u < l2; u++)
            {
                var x1 = u * TAIL - MargeOmbres;
                var y1 = v * TAIL - MargeOmbres;
                // Cells in the border lie outside the map and stay transparent in the free-ground
                // buffer.
                if (x1 < 0 || y1 < 0 || x1 >= a.L || y1 >= a.H)
                {
                    continue;
                }

                var i = v * l2 + u;
                if (silh[i] > 0f || eau != null && eau[y1 * a.L + x1] != 0)
                {
                    continue;
                }

                // Free ground is written as opaque white. Masked and water cells stay transparent.
                rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = 255;
                rgba[i * 4 + 3] = 255;
            }
        }

        a.RgbaSolLibre = rgba;

        // Ground poses are added to the silhouette only after RgbaSolLibre is built. They block
        // shadows but do not reduce the free ground.
        Silhouette(silh, l2, h2, sol);

        // Seules les poses debout à la fois opaques et transparentes portent une ombre.
        var bloc = new float[l2 * h2];
        var corps = new List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)>(debout.Count);
        foreach (var corp in debout)
        {
            var (rgba_, largeur, hauteur, sx, sy, l, h, _, _) = corp;
            var vis = 0;
            var cache = 0;
            for (var v = 0; v < h; v++)
            {
                var y = sy + v;
                if (y < 0 || y >= hauteur)
                {
                    continue;
                }

                for (var u = 0; u < l; u++)
                {
                    var x = sx + u;
                    if (x < 0 || x >= largeur)
                    {
                        continue;
                    }

                    // Counts clearly transparent (alpha ≤ 40) and clearly solid (alpha ≥ 200)
                    // pixels. Alphas in between count as neither.
                    var couvert = rgba_[(y * largeur + x) * 4 + 3];
                    if (couvert <= 40)
                    {
                        vis++;
                    }
                    else if (couvert >= 200)
                    {
                        cache++;
                    }
                }
            }

            // A pose that is fully solid or fully clear inside its rectangle casts no shadow.
            if (vis > 0 && cache > 0)
            {
                corps.Add(corp);
            }
        }

        // With no shadow-casting pixels the method returns early and RgbaOmbres is not assigned.
        if (Silhouette(bloc, l2, h2, corps) == 0)
        {
            return;
        }

        // Ombre portée décalée vers le bas à droite, couleur #28243a.
        const int SY = 6;
        const int SX = 8;
        var gris = new byte[l2 * h2 * 4];
        // Starting at SY and SX keeps the source cell, 6 rows up and 8 columns left, inside the
        // grid.
        for (var v = SY; v < h2; v++)
        {
            for (var u = SX; u < l2; u++)
            {
                var i = v * l2 + u;
                // A cell is shaded when the offset cell belongs to a body and the cell itself is
                // neither a body nor a silhouette.
                if (bloc[(v - SY) * l2 + u - SX] <= 0f || bloc[i] > 0f || silh[i] > 0f)
                {
                    continue;
                }

                gris[i * 4] = 40;
                gris[i * 4 + 1] = 36;
                gris[i * 4 + 2] = 58;
                gris[i * 4 + 3] = 0xff;
            }
        }

        a.RgbaOmbres = gris;
    }

    /// <summary>Dessine les ombres portées des cartes visibles.</summary>
    private static void DessinerOmbresPortees()
    {
        // Shadow opacity runs from 0.26 × 0.28 ≈ 0.073 without sun to 0.26 at full sun.
        var brume = 0.26f * (0.28f + 0.72f * _etal.Soleil);
        foreach (var visible in _visibles)
        {
            // Skips maps with no analysis, with an analysis from another instance of the map, with
            // no shadow texture, or with an interior climate.
            if (!Analyses.TryGetValue(visible.Id, out var a) || a.Carte != visible
                || a.TexOmbres is not { } silhouette
                || ClimatDe(GenreDuCiel(visible)) == Climat.Interieur)
            {
                continue;
            }

            // Drawn at the map origin minus the margin and at the full grid size, so the border
            // pixels line up.
            Texture(
                silhouette, visible.X - MargeOmbres, visible.Y - MargeOmbres,
                a.L + 2 * MargeOmbres, a.H + 2 * MargeOmbres, 255, 255, 255, brume,
                Intersect.Client.Framework.Graphics.GameBlendModes.None
            );
        }
    }

    /// <summary>Les taches de lumière sur l'herbe des forêts.</summary>
    private static void DessinerFlaquesDeLumiere()
    {
        var brume = _etal.Soleil;
        // Nothing is drawn when there is almost no sun or when the halo texture is missing.
        if (brume < 0.02f || _texHalo is not { } halo)
        {
            return;
        }

        var vue = Core.Graphics.WorldViewport;
        var temps = (float)_t;
        foreach (var visible in _visibles)
        {
            if (ZoneDe(visible) != GenreZone.Foret
                || !Analyses.TryGetValue(visible.Id, out var a) || a.Carte != visible
                || a.PointsHerbe.Length == 0)
            {
                continue;
            }

            // Uses every 25th grass point. Each point is a pixel index in the map: x = point % L
            // and y = point / L.
            for (var k = 0; k < a.PointsHerbe.Length; k += 25)
            {
                var point = a.PointsHerbe[k];
                float x = visible.X + point % a.L;
                float y = visible.Y + point / a.L;
                var longueur = RangeeDuRideau + k * 7 % 5 * 9;
                if (!Dedans(x, y, vue, longueur))
                {
                    continue;
                }

                var scintillement = 0.8f + 0.2f * MathF.Sin(temps * (0.0005f + 0.0002f * _p.Vent) + k * 1.7f);
                // Because k steps by 25, k × 3 % 4 cycles through 0, 3, 2, 1, which gives base
                // alphas 0.09, 0.15, 0.13 and 0.11.
                var alpha = (0.09f + k * 3 % 4 * 0.02f) * brume * scintillement;
                Texture(
                    halo, x - longueur, y - longueur, longueur * 2, longueur * 2, 255, 232, 150,
                    alpha, Intersect.Client.Framework.Graphics.GameBlendModes.None
                );
            }
        }
    }

    /// <summary>
    /// A random float in [0,1) from the shared Hasard.
    /// </summary>
    private static float H01() => (float)Hasard.NextDouble();

    private static void ViderParticules()
    {
        // Resets every particle count to zero, clears the whirlwind and the lightning, and empties
        // the water.
        _nbGouttes = _nbAnneaux = _nbEclabs = _nbFlocons = _nbPoses = _nbTraces
            = _nbFeuilles = _nbGrains = _nbMoutons = _nbLucioles = 0;
        _tourbillon = null;
        _eclair = null;
        ViderEau();
    }

    private static float Echelle()
    {
        var vue = Core.Graphics.WorldViewport;
        // Scales with the area of the view. Example: 800×640 = 512000 gives 2.0, clamped to
        // [0.3,3.2].
        return Math.Clamp(vue.Width * vue.Height / 256000f, 0.3f, 3.2f);
    }

    /// <summary>
    /// Pente de l'ondulation du vent.
    /// </summary>
    private static float Pente() => -(0.26f + 0.62f * _p.Vent);

    /// <summary>
    /// Nature du sol en un point du monde, sur l'ensemble des cartes affichées.
    /// Endroit qu'aucune carte ne couvre → <c>Hors</c>.
    /// </summary>
    private static Sol SolEn(float x, float y)
    {
        // The size of one map in pixels. The first visible map that contains the point decides the
        // answer.
        var largeur = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
        var hauteur = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;
        foreach (var instance in _visibles)
        {
            if (x >= instance.X && y >= instance.Y && x < instance.X + largeur && y < instance.Y + hauteur)
            {
                if (!Analyses.TryGetValue(instance.Id, out var a) || a.Carte != instance || a.Eau.Length == 0)
                {
                    // A missing or stale analysis, or one with no water data, falls back to Terre.
                    return Sol.Terre;
                }

                // Pixel index inside the map, row-major over width a.L.
                var i = ((int)(y - instance.Y)) * a.L + (int)(x - instance.X);
                if (a.Eau[i] == 1)
                {
                    return Sol.Eau;
                }

                var flaque = a.FlaqueMap[i];
                // A puddle shows only in rainy zones, and only while its value / 100 is below the
                // current growth minus 0.22. Example: at full growth (1.12) values under 90
                // qualify.
                return flaque > 0 && Pluvieuse(ZoneDe(instance)) && flaque / 100f < CroissanceFlaques() - 0.22f
                    ? Sol.Flaque : Sol.Terre;
            }
        }

        return Sol.Hors;
    }

    /// <summary>
    /// Taux d'envahissement des flaques du moment.
    /// </summary>
    private static float CroissanceFlaques()
        => Math.Clamp((_mouille - 0.12f) / 0.6f, 0f, 1f) * 1.12f;

    /// <summary>
    /// Le point du monde est-il libre de mur sur une carte affichée ?
    /// </summary>
    private static bool DegageEn(float x, float y)
    {
        // Same map-containment test as SolEn. The first matching visible map decides.
        var largeur = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
        var hauteur = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;
        foreach (var instance in _visibles)
        {
            if (x < instance.X || y < instance.Y || x >= instance.X + largeur || y >= instance.Y + hauteur)
            {
                continue;
            }

            // Converts the pixel offset into tile coordinates, which are used to read the
            // attribute grid.
            var tx = (int)((x - instance.X) / Options.Instance.Map.TileWidth);
            var ty = (int)((y - instance.Y) / Options.Instance.Map.TileHeight);
            // Free unless there is no attribute grid, the tile is out of range, or the attribute
            // is Blocked. An empty cell counts as free.
            return instance.Attributes is { } att
                && tx >= 0 && ty >= 0 && tx < att.GetLength(0) && ty < att.GetLength(1)
                && att[tx, ty] is not { Type: Intersect.Framework.Core.GameObjects.Maps.MapAttributeType.Blocked };
        }

        // A point that no visible map covers is treated as not free.
        return false;
    }
}
