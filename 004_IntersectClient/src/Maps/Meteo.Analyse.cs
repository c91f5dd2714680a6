using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>L'image que Construire compose des poses : ses pixels RGBA et sa taille.</summary>
    private struct fl
    {
        public byte[] px;

        public int L, H;
    }

    /// <summary>L'horloge des chutes, en millisecondes.</summary>
    private static double HeureDesChutes() => Timing.Global.Milliseconds;

    /// <summary>
    /// Lance l'analyse d'une carte : ses tuiles sont relevées ici, sur le fil du jeu, puis lues et analysées
    /// (l'eau, le sable, l'herbe, la ville, le désert, la grotte, les ombres) sur une tâche ; le résultat
    /// attend dans <see cref="AnalysesPretes"/> que le fil du jeu en fasse des textures.
    /// </summary>
    private static void Lancer(MapInstance carte)
    {
        if (!carte.IsLoaded || carte.IsDisposed || carte.Layers == null || carte.Autotiles?.Layers == null)
        {
            return;
        }

        var tw = Options.Instance.Map.TileWidth;
        var th = Options.Instance.Map.TileHeight;
        var largeur = Options.Instance.Map.MapWidth;
        var hauteur = Options.Instance.Map.MapHeight;
        var couches = Options.Instance.Map.Layers;
        var basses = couches.LowerLayers;
        var hautes = couches.MiddleLayers.Concat(couches.UpperLayers).ToList();
        var solTenant = TuilesDeSol(carte, largeur, hauteur);
        var (jusqueLa, dessins) = Casse.DessinsDesTombes(carte);
        var signature = Casse.SignatureDesTombes(carte);

        // Les tuiles, couche par couche : planche, case source, case sur la carte, et ce qu'elles sont.
        var tuiles = new List<(IGameTexture Planche, int Sx, int Sy, int Dx, int Dy, string Couche, bool Basse, bool Terrain, int Chute)>();
        foreach (var nom in basses.Concat(hautes))
        {
            if (!carte.Layers.TryGetValue(nom, out var grille) || !carte.Autotiles.Layers.TryGetValue(nom, out var autotuiles))
            {
                continue;
            }

            for (var x = 0; x < Math.Min(largeur, grille.GetLength(0)); x++)
            {
                for (var y = 0; y < Math.Min(hauteur, grille.GetLength(1)); y++)
                {
                    var tuile = grille[x, y];
                    if (tuile.TilesetTexture is not IGameTexture planche || tuile.X < 0 || tuile.Y < 0 ||
                        autotuiles[x, y].RenderState != MapAutotiles.RENDER_STATE_NORMAL || jusqueLa.Contains((nom, x, y)))
                    {
                        continue;
                    }

                    var chute = LignesDeChute(planche, tuile.X, tuile.Y) != null ? tuile.Y - RangeeDeLaLevre : -1;
                    tuiles.Add((planche, tuile.X * tw, tuile.Y * th, x * tw, y * th, nom, basses.Contains(nom), TuileDeTerrain(planche, tuile.X, tuile.Y), chute));
                }
            }
        }

        var cases = new byte[largeur * hauteur];
        for (var x = 0; x < largeur; x++)
        {
            for (var y = 0; y < hauteur; y++)
            {
                cases[x + y * largeur] = (byte)(carte.AttributeAt(x, y)?.Type == MapAttributeType.Blocked ? 1 : 0);
            }
        }

        var chaleur = ZoneDe(carte) == GenreZone.Desert;
        var grotte = EstGrotte(carte);
        var derniereBasse = basses.Count > 1 ? basses[^1] : null;
        var maintenant = Timing.Global.Milliseconds;

        AnalysesEnCours.Add(carte.Id);
        _ = Task.Run(() =>
        {
            var a = new Analyse { Carte = carte, L = largeur * tw, H = hauteur * th, SignatureCasse = signature, OmbresRefaitesA = maintenant };
            try
            {
                var posesBas = new List<(byte[], int, int, int, int, int, int, (int, int))>();
                var posesHaut = new List<(byte[], int, int, int, int, int, int, (int, int))>();
                var fonds = new List<(byte[], int, int, int, int, int, int, (int, int))>();
                var objets = new List<(byte[], int, int, int, int, int, int, (int, int))>();
                var chutes = new List<(int, int, int)>();
                var reperes = new ReperesConnus();
                var aLire = new List<(IGameTexture, int, int, int, int, bool, bool)>();
                foreach (var (planche, sx, sy, dx, dy, couche, basse, terrain, chute) in tuiles)
                {
                    if (PixelsDuFichier(planche, maintenant) is not var (pixels, l, h))
                    {
                        continue;
                    }

                    var pose = (pixels, l, h, sx, sy, tw, th, (dx, dy));
                    (basse ? posesBas : posesHaut).Add(pose);
                    if (basse && couche == basses[0])
                    {
                        fonds.Add(pose);
                    }

                    if (!basse && !terrain)
                    {
                        objets.Add(pose);
                    }

                    if (chute >= 0)
                    {
                        chutes.Add((dx, dy, chute));
                    }

                    NoterLesReperes(planche, sx, sy, tw, th, dx, dy, reperes);
                    if (!basse || couche == derniereBasse)
                    {
                        aLire.Add((planche, sx, sy, dx, dy, !terrain, couche == derniereBasse && solTenant != null && solTenant[dx / tw + dy / th * largeur]));
                    }
                }

                Construire(a, posesBas, chaleur, posesHaut, fonds, chutes, objets);
                a.Ville = ConstruireVille(a, posesBas, posesHaut, reperes);
                if (chaleur)
                {
                    a.Desert = ConstruireDesert(a, posesBas, posesHaut);
                }

                if (grotte)
                {
                    a.Grotte = ConstruireGrotte(a, posesBas, posesHaut, cases, tw, th);
                }

                CalculerOmbres(a, aLire, dessins);
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Analyse de la carte {Carte} incomplete", carte.Name);
            }

            // Même incomplète, l'analyse passe au fil du jeu, qui la finalise et la retire des analyses en cours.
            AnalysesPretes.Enqueue(a);
        });
    }

    /// <summary>
    /// Les ombres d'une carte (le sol libre et les ombres portées), calculées sur <paramref name="calcul"/> :
    /// les tuiles debout portent une ombre et cachent le sol, celles du sol tenant arrêtent les ombres, et
    /// les objets tombés de la casse en portent aussi.
    /// </summary>
    private static (int OmbresL, int OmbresH, byte[] RgbaSol, byte[]? RgbaOmbres) CalculerOmbres(
        Analyse calcul,
        List<(IGameTexture Planche, int Sx, int Sy, int Dx, int Dy, bool Debout, bool AuSol)> aLire,
        List<Casse.DessinTombe> dessins
    )
    {
        var tw = Options.Instance.Map.TileWidth;
        var th = Options.Instance.Map.TileHeight;
        var maintenant = Timing.Global.Milliseconds;
        var debout = new List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)>();
        var masque = new List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)>();
        var sol = new List<(byte[] Rgba, int Largeur, int Hauteur, int Sx, int Sy, int L, int H, int Dx, int Dy)>();
        foreach (var (planche, sx, sy, dx, dy, estDebout, auSol) in aLire)
        {
            if (PixelsDuFichier(planche, maintenant) is not var (pixels, l, h))
            {
                continue;
            }

            var pose = (pixels, l, h, sx, sy, tw, th, dx, dy);
            if (auSol)
            {
                sol.Add(pose);
            }
            else if (estDebout)
            {
                debout.Add(pose);
                masque.Add(pose);
            }
        }

        foreach (var dessin in dessins)
        {
            var rgba = dessin.Rgba;
            var (l, h) = (dessin.L, dessin.H);
            if (rgba == null && dessin.Image != null && PixelsDuFichier(dessin.Image, maintenant) is var (pixels, pl, ph))
            {
                (rgba, l, h) = (pixels, pl, ph);
            }

            if (rgba != null)
            {
                var pose = (rgba, l, h, dessin.Sx, dessin.Sy, dessin.W, dessin.Hh, dessin.Dx, dessin.Dy);
                debout.Add(pose);
                masque.Add(pose);
            }
        }

        ConstruireOmbres(calcul, debout, masque, sol);
        return (calcul.OmbresL, calcul.OmbresH, calcul.RgbaSolLibre, calcul.RgbaOmbres);
    }

    /// <summary>
    /// Les fausses eaux : une étendue d'eau de moins de 48 pixels, ou dont moins d'un dixième a la couleur de
    /// l'eau, redevient du sol.
    /// </summary>
    private static void RetirerFaussesEaux(byte[] px, byte[] ciel, int L, int H)
    {
        var image = new fl { px = px, L = L, H = H };
        var vus = new bool[L * H];
        var pile = new int[L * H];
        for (var depart = 0; depart < L * H; depart++)
        {
            if (ciel[depart] == 0 || vus[depart])
            {
                continue;
            }

            var n = 0;
            var s = 0;
            var bleues = 0;
            pile[n++] = depart;
            vus[depart] = true;
            while (s < n)
            {
                var i = pile[s++];
                if (Eau(i, ref image))
                {
                    bleues++;
                }

                var x = i % L;
                if (x > 0 && ciel[i - 1] != 0 && !vus[i - 1]) { vus[i - 1] = true; pile[n++] = i - 1; }
                if (x < L - 1 && ciel[i + 1] != 0 && !vus[i + 1]) { vus[i + 1] = true; pile[n++] = i + 1; }
                if (i >= L && ciel[i - L] != 0 && !vus[i - L]) { vus[i - L] = true; pile[n++] = i - L; }
                if (i < L * H - L && ciel[i + L] != 0 && !vus[i + L]) { vus[i + L] = true; pile[n++] = i + L; }
            }

            if (n >= 48 && bleues * 10 >= n)
            {
                continue;
            }

            for (var k = 0; k < n; k++)
            {
                ciel[pile[k]] = 0;
            }
        }
    }

    /// <summary>
    /// Ce que l'eau d'une carte garde pour le dessin : les plages, ces points de berge où le sol qui suit est
    /// du sol clair (du sable), avec le nombre de pixels que la vague y remonte ; rangées par la rangée de la
    /// berge.
    /// </summary>
    private static void ConstruireEau(Analyse a, byte[] px, byte[] ciel, byte[] dist, byte[] pied, Random bleu)
    {
        var L = a.L;
        var H = a.H;
        var plages = new List<(int Index, byte W)>();
        for (var k = 0; k < a.Rive.Length; k++)
        {
            var (x, y, ex, ey, _) = a.Rive[k];
            if (ex == 0 && ey == 0)
            {
                continue;
            }

            // La vague remonte vers le sol, à l'opposé du sens de la berge.
            var longueur = 0;
            for (var i = 1; i <= 11; i++)
            {
                var sx = x - ex * i;
                var sy = y - ey * i;
                if (sx < 0 || sy < 0 || sx >= L || sy >= H)
                {
                    break;
                }

                var j = sy * L + sx;
                if (ciel[j] != 0 || pied[j] == 0 && (a.Sable.Length != L * H || a.Sable[j] == 0))
                {
                    break;
                }

                longueur = i;
            }

            // Une plage sur trois points de berge, pour que les vagues ne forment pas un mur.
            if (longueur >= 3 && bleu.Next(3) == 0)
            {
                plages.Add((k, (byte)longueur));
            }
        }

        a.Plages = plages.OrderBy(p => a.Rive[p.Index].Y).ToArray();
        var profonds = new List<int>();
        for (var i = 0; i < L * H && profonds.Count < 600; i += 7)
        {
            if (ciel[i] != 0 && dist[i] >= 12)
            {
                profonds.Add(i);
            }
        }

        a.PointsProfonds = profonds.ToArray();
    }

    /// <summary>Le premier indice des plages dont la berge est à la rangée <paramref name="rangee"/> ou plus bas.</summary>
    private static int PremierePlage(Analyse a, int rangee)
    {
        var (bas, haut) = (0, a.Plages.Length);
        while (bas < haut)
        {
            var milieu = (bas + haut) / 2;
            if (a.Rive[a.Plages[milieu].Index].Y < rangee)
            {
                bas = milieu + 1;
            }
            else
            {
                haut = milieu;
            }
        }

        return bas;
    }

    /// <summary>
    /// Où en est une carte de l'au-delà : déclarée dans au_dela.json, ou peinte sur la planche des morts ; une
    /// mer de nuages quand cette planche en couvre assez de cases.
    /// </summary>
    private static CarteAuDela? EtatAuDela(MapInstance? carte)
    {
        if (carte == null || _auDelaEnPanne)
        {
            return null;
        }

        try
        {
            RelireAuDela();
            if (CartesAuDela.TryGetValue(carte.Id, out var connue) && ReferenceEquals(connue.Carte, carte))
            {
                return connue;
            }

            var morts = 0;
            foreach (var grille in carte.Layers.Values)
            {
                foreach (var tuile in grille)
                {
                    if (tuile.TilesetTexture is IGameTexture planche &&
                        string.Equals(Path.GetFileName(planche.Name ?? ""), PlancheDesMorts, StringComparison.OrdinalIgnoreCase))
                    {
                        morts++;
                    }
                }
            }

            var etat = new CarteAuDela
            {
                Carte = carte,
                AuDela = morts > 0 || CartesDeLAuDela.Contains(carte.Id),
                Mer = morts >= NuagesPourUneMer,
            };

            // Une carte encore vide se relira quand ses tuiles seront là.
            if (carte.IsLoaded)
            {
                CartesAuDela[carte.Id] = etat;
            }

            return etat;
        }
        catch (Exception exception)
        {
            _auDelaEnPanne = true;
            ApplicationContext.Context.Value?.Logger.LogError(exception, "Au-dela coupe apres un incident");
            return null;
        }
    }

    /// <summary>Les cartes que au_dela.json déclare de l'au-delà.</summary>
    private static readonly HashSet<Guid> CartesDeLAuDela = [];

    /// <summary>Relit au_dela.json quand il change (au plus toutes les cinq secondes) : les cartes de l'au-delà.</summary>
    private static void RelireAuDela()
    {
        var maintenant = Timing.Global.Milliseconds;
        if (maintenant < _verificationAuDela)
        {
            return;
        }

        _verificationAuDela = maintenant + 5000;
        var chemin = Path.Combine(ClientConfiguration.ResourcesDirectory, FichierAuDela);
        var date = Coffre.Existe(chemin) ? Coffre.DateUtc(chemin) : default;
        if (date == _dateAuDela)
        {
            return;
        }

        _dateAuDela = date;
        CartesDeLAuDela.Clear();
        CartesAuDela.Clear();
        if (date == default)
        {
            return;
        }

        try
        {
            if (JObject.Parse(Coffre.LireTexte(chemin))["cartes"] is JArray cartes)
            {
                foreach (var id in cartes)
                {
                    if (Guid.TryParse(id.Value<string>(), out var carte))
                    {
                        CartesDeLAuDela.Add(carte);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Lecture de {Fichier} impossible", chemin);
        }
    }
}
