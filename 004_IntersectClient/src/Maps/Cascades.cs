namespace Intersect.Client.Maps;

/// <summary>
/// Les chutes d'eau des cartes : où elles tombent (les tuiles de la lèvre, du rideau et du pied), et
/// ce qui s'y dessine pixel à pixel dans des tampons RGBA posés en addition : les filets du rideau, le
/// courant au-dessus, les ondes, l'écume, les embruns, la brume, l'arc-en-ciel et les lucioles.
/// </summary>
internal static class Cascades
{
    /// <summary>Largeur de référence d'une chute (trois tuiles) : les mesures s'y rapportent.</summary>
    private const double LargeurDeReference = 96;

    /// <summary>Une chute sur la carte, en pixels : ses colonnes, sa lèvre et son pied.</summary>
    internal sealed class Chute(int x0, int x1, int levre, int pied)
    {
        public int X0 { get; } = x0;

        public int X1 { get; } = x1;

        /// <summary>Le haut de la rangée de la lèvre, d'où l'eau bascule.</summary>
        public int Levre { get; } = levre;

        /// <summary>Le bas de la rangée du pied.</summary>
        public int Pied { get; } = pied;

        public int Largeur => X1 - X0;

        /// <summary>Le haut du rideau : l'eau bascule au milieu de la lèvre.</summary>
        public int Rideau => Levre + Options.Instance.Map.TileHeight / 2;

        /// <summary>Là où l'eau frappe le bassin, au milieu du pied.</summary>
        public int Ecume => Pied - Options.Instance.Map.TileHeight / 2;

        /// <summary>Le haut du courant qui amène l'eau à la lèvre, deux rangées au-dessus.</summary>
        public int Riviere => Math.Max(0, Levre - 2 * Options.Instance.Map.TileHeight);

        /// <summary>Une mesure de référence rapportée à la largeur de cette chute.</summary>
        public double Mesure(double reference) => reference * Largeur / LargeurDeReference;

        /// <summary>Un nombre de référence rapporté à la largeur de cette chute, un au moins.</summary>
        public int Nombre(int reference) => Math.Max(1, (int)Math.Round(reference * Largeur / LargeurDeReference));
    }

    /// <summary>Un tampon de pixels RGBA posé sur la carte en (X, Y).</summary>
    internal sealed class Tampon(int x, int y, int l, int h)
    {
        public int X { get; } = x;

        public int Y { get; } = y;

        public int L { get; } = Math.Max(1, l);

        public int H { get; } = Math.Max(1, h);

        public byte[] Rgba { get; } = new byte[Math.Max(1, l) * Math.Max(1, h) * 4];

        public void Vider() => Array.Clear(Rgba);

        /// <summary>Ajoute de la lumière au pixel (x, y) de la carte, s'il est dans le tampon.</summary>
        public void Ajouter(int x, int y, int r, int g, int b, double force)
        {
            x -= X;
            y -= Y;
            if (x < 0 || y < 0 || x >= L || y >= H || force <= 0)
            {
                return;
            }

            var i = (y * L + x) * 4;
            var f = Math.Min(1d, force);
            Rgba[i] = (byte)Math.Min(255, Rgba[i] + r * f);
            Rgba[i + 1] = (byte)Math.Min(255, Rgba[i + 1] + g * f);
            Rgba[i + 2] = (byte)Math.Min(255, Rgba[i + 2] + b * f);
            Rgba[i + 3] = 255;
        }
    }

    /// <summary>Un tirage pseudo-aléatoire entre 0 et 1, toujours le même pour les mêmes nombres.</summary>
    internal static double Tirage(int n, int graine)
    {
        var h = unchecked((uint)(n * 73856093) ^ (uint)(graine * 19349663) ^ 0x9E3779B9u);
        h ^= h >> 16;
        h *= 0x85EBCA6Bu;
        h ^= h >> 13;
        h *= 0xC2B2AE35u;
        h ^= h >> 16;
        return h / 4294967296d;
    }

    /// <summary>
    /// Les lignes d'une tuile de chute qui sont du rideau, selon sa rangée depuis la lèvre : le bas de la
    /// lèvre, tout le rideau, le haut du pied. Nul pour une autre rangée.
    /// </summary>
    internal static (int, int)? LignesDeChute(int rangee, int hauteur) => rangee switch
    {
        0 => (hauteur / 2, hauteur - 1),
        1 => (0, hauteur - 1),
        2 => (0, hauteur / 2 - 1),
        _ => null,
    };

    /// <summary>Les lignes qui défilent : celles du rideau, sans l'arête claire de la lèvre.</summary>
    internal static (int, int) LignesQuiDefilent(int rangee, int hauteur) => rangee switch
    {
        0 => (hauteur / 2 + 2, hauteur - 1),
        2 => (0, hauteur / 2 - 1),
        _ => (0, hauteur - 1),
    };

    /// <summary>
    /// Les chutes d'une grille de tuiles : chaque colonne où une lèvre (rangée 0) est suivie de tuiles de
    /// rideau puis d'un pied ; les colonnes voisines qui tombent ensemble forment une chute. Rend, en
    /// tuiles, la première et la dernière colonne, la rangée de la lèvre et celle qui suit le pied.
    /// </summary>
    internal static IEnumerable<(int X0, int X1, int Levre, int Pied)> Trouver(Func<int, int, int> rangee, int largeur, int hauteur)
    {
        var colonnes = new (int Levre, int Pied)?[largeur];
        for (var x = 0; x < largeur; x++)
        {
            for (var y = 0; y < hauteur; y++)
            {
                var levre = rangee(x, y);
                if (levre < 0)
                {
                    continue;
                }

                // Sous la lèvre, les tuiles du rideau (la rangée suivante de la planche), puis le pied.
                var fin = y + 1;
                while (fin < hauteur && rangee(x, fin) == levre + 1)
                {
                    fin++;
                }

                if (fin < hauteur && rangee(x, fin) == levre + 2)
                {
                    colonnes[x] = (y, fin + 1);
                    break;
                }
            }
        }

        for (var x = 0; x < largeur; x++)
        {
            if (colonnes[x] is not { } debut)
            {
                continue;
            }

            var x1 = x;
            while (x1 + 1 < largeur && colonnes[x1 + 1] == debut)
            {
                x1++;
            }

            yield return (x, x1, debut.Levre, debut.Pied);
            x = x1;
        }
    }

    /// <summary>
    /// Les pixels de la carte où l'eau tombe : les lignes de rideau des tuiles de chute données (le coin de la
    /// tuile en pixels et sa rangée depuis la lèvre), là où une pose dessinée sur cette tuile est opaque.
    /// </summary>
    internal static bool[] Masque(
        List<(byte[] Pixels, int L, int H, int Ox, int Oy, int W, int T, (int Ox, int Oy) Pose)> poses,
        List<(int, int, int)> chutes,
        int largeur,
        int hauteur
    )
    {
        var masque = new bool[largeur * hauteur];
        var tuile = Options.Instance.Map.TileHeight;
        var parCase = poses.ToLookup(p => p.Pose);
        foreach (var (x0, y0, rangee) in chutes)
        {
            if (LignesDeChute(rangee, tuile) is not var (premiere, derniere))
            {
                continue;
            }

            foreach (var pose in parCase[(x0, y0)])
            {
                for (var ligne = premiere; ligne <= derniere && ligne < pose.T; ligne++)
                {
                    for (var colonne = 0; colonne < pose.W; colonne++)
                    {
                        var (x, y, sx, sy) = (x0 + colonne, y0 + ligne, pose.Ox + colonne, pose.Oy + ligne);
                        if (x < 0 || y < 0 || x >= largeur || y >= hauteur || sx >= pose.L || sy >= pose.H)
                        {
                            continue;
                        }

                        if (pose.Pixels[(sy * pose.L + sx) * 4 + 3] >= 128)
                        {
                            masque[y * largeur + x] = true;
                        }
                    }
                }
            }
        }

        return masque;
    }

    /// <summary>Les filets clairs qui descendent le rideau, chacun à sa vitesse.</summary>
    internal static void Filets(Tampon tampon, Chute chute, double maintenant, double force, Func<int, int, bool>? aPart = null)
    {
        if (force <= 0.01)
        {
            return;
        }

        var haut = Math.Max(chute.Rideau, tampon.Y);
        var bas = Math.Min(chute.Ecume, tampon.Y + tampon.H);
        var hauteur = Math.Max(1, bas - haut);
        for (var x = chute.X0; x < chute.X1; x++)
        {
            var vitesse = 0.09 + 0.06 * Tirage(x, 11);
            var longueur = 6 + (int)(10 * Tirage(x, 23));
            for (var filet = 0; filet < 2; filet++)
            {
                var tete = (int)((maintenant * vitesse + Tirage(x, 37 + filet) * hauteur) % hauteur);
                for (var k = 0; k < longueur; k++)
                {
                    var y = haut + (tete - k + hauteur) % hauteur;
                    if (aPart != null && !aPart(x, y))
                    {
                        continue;
                    }

                    tampon.Ajouter(x, y, 190, 225, 255, force * (1d - k / (double)longueur));
                }
            }
        }
    }

    /// <summary>Le courant qui file vers la lèvre : des reflets qui glissent sur l'eau, vers le bas.</summary>
    internal static void Courant(Tampon tampon, Chute chute, double maintenant, Func<int, int, bool> eau)
    {
        var hauteur = Math.Max(1, chute.Rideau - chute.Riviere);
        for (var x = chute.X0; x < chute.X1; x += 2)
        {
            var y = chute.Riviere + (int)((maintenant * (0.03 + 0.02 * Tirage(x, 5)) + Tirage(x, 7) * hauteur) % hauteur);
            for (var k = 0; k < 4; k++)
            {
                if (eau(x, y - k))
                {
                    tampon.Ajouter(x, y - k, 150, 200, 235, 0.35 * (1 - k / 4d) * (y - chute.Riviere) / hauteur);
                }
            }
        }
    }

    /// <summary>Les ondes qui partent du pied sur le bassin.</summary>
    internal static void Ondes(Tampon tampon, Chute chute, double maintenant, Func<int, int, bool> eau)
    {
        var cx = (chute.X0 + chute.X1) / 2d;
        var cy = (double)chute.Ecume;
        for (var onde = 0; onde < 3; onde++)
        {
            var age = (maintenant / 1400d + onde / 3d) % 1d;
            var rx = chute.Largeur / 2d + age * chute.Mesure(120);
            var ry = 4 + age * chute.Mesure(40);
            var force = 0.4 * (1 - age);
            var pas = Math.Max(12, (int)(Math.Tau * rx * 1.2));
            for (var j = 0; j < pas; j++)
            {
                var a = j * Math.Tau / pas;
                var x = (int)Math.Floor(cx + Math.Cos(a) * rx);
                var y = (int)Math.Floor(cy + Math.Abs(Math.Sin(a)) * ry);
                if (eau(x, y))
                {
                    tampon.Ajouter(x, y, 220, 240, 255, force);
                }
            }
        }
    }

    /// <summary>L'écume qui bouillonne au pied, blanche et mouvante.</summary>
    internal static void Panache(Tampon tampon, Chute chute, double maintenant)
    {
        var nombre = chute.Nombre(140);
        for (var n = 0; n < nombre; n++)
        {
            var vie = 500 + 500 * Tirage(n, 3);
            var age = ((maintenant + Tirage(n, 4) * vie) % vie) / vie;
            var x = chute.X0 + Tirage(n, 5) * chute.Largeur + (Tirage(n, 6) - 0.5) * 8 * age;
            var y = chute.Ecume - age * (4 + 10 * Tirage(n, 8));
            tampon.Ajouter((int)x, (int)y, 255, 255, 255, 0.7 * (1 - age));
        }
    }

    /// <summary>Les gouttes projetées autour du pied, qui retombent sur l'eau.</summary>
    internal static void Embruns(Tampon tampon, Chute chute, double maintenant, Func<int, int, bool> eau)
    {
        var nombre = chute.Nombre(60);
        for (var n = 0; n < nombre; n++)
        {
            var vie = 700 + 600 * Tirage(n, 13);
            var age = ((maintenant + Tirage(n, 14) * vie) % vie) / vie;
            var vx = (Tirage(n, 15) - 0.5) * chute.Mesure(90);
            var hauteur = 8 + 22 * Tirage(n, 16);
            var x = (int)((chute.X0 + chute.X1) / 2d + vx * age);
            var y = (int)(chute.Ecume - 4 * hauteur * age * (1 - age));
            var sol = (int)(chute.Ecume + 6 * Tirage(n, 17));
            tampon.Ajouter(x, y, 210, 235, 255, 0.8 * (1 - age));
            if (age > 0.9 && eau(x, sol))
            {
                tampon.Ajouter(x, sol, 200, 230, 255, 0.4);
            }
        }
    }

    /// <summary>La brume qui monte du pied, plus visible de nuit sous les lampes.</summary>
    internal static void Brume(Tampon tampon, Chute chute, double maintenant, double lampes)
    {
        var force = 0.10 + 0.10 * lampes;
        var nombre = chute.Nombre(90);
        for (var n = 0; n < nombre; n++)
        {
            var vie = 2600 + 1800 * Tirage(n, 21);
            var age = ((maintenant + Tirage(n, 22) * vie) % vie) / vie;
            var x = (int)(chute.X0 - 6 + Tirage(n, 23) * (chute.Largeur + 12) + Math.Sin(maintenant / 900d + n) * 3);
            var y = (int)(chute.Ecume + 6 - age * chute.Mesure(70));
            for (var k = 0; k < 3; k++)
            {
                tampon.Ajouter(x + k - 1, y, 200, 215, 235, force * Math.Sin(Math.PI * age));
            }
        }
    }

    /// <summary>Un arc-en-ciel dans la brume, au soleil.</summary>
    internal static void ArcEnCiel(Tampon tampon, Chute chute, double maintenant, double force)
    {
        if (force <= 0.02)
        {
            return;
        }

        (int R, int G, int B)[] bandes = [(255, 60, 60), (255, 160, 40), (255, 240, 60), (80, 230, 90), (70, 140, 255), (150, 80, 230)];
        var cx = (chute.X0 + chute.X1) / 2d;
        var cy = chute.Ecume + 10d;
        var rayon = chute.Mesure(60) + 14;
        var battement = 0.75 + 0.25 * Math.Sin(maintenant / 2300d);
        for (var b = 0; b < bandes.Length; b++)
        {
            var r = rayon - b;
            var pas = Math.Max(12, (int)(Math.PI * r * 1.3));
            for (var j = 0; j <= pas; j++)
            {
                var a = Math.PI + j * Math.PI / pas;
                var (cr, cg, cb) = bandes[b];
                tampon.Ajouter((int)(cx + Math.Cos(a) * r), (int)(cy + Math.Sin(a) * r * 0.6), cr, cg, cb, 0.18 * force * battement * Math.Sin(j * Math.PI / pas));
            }
        }
    }

    /// <summary>Une luciole autour de son point : où elle est et son éclat (0 à 1) à cet instant.</summary>
    internal static (double X, double Y, double Eclat) Luciole(int n, double x, double y, double maintenant)
    {
        var phase = Tirage(n, 31) * Math.Tau;
        var vitesse = 0.6 + 0.8 * Tirage(n, 32);
        var px = x + Math.Sin(maintenant * 0.0004 * vitesse + phase) * 14;
        var py = y + Math.Sin(maintenant * 0.00057 * vitesse + phase * 1.7) * 9;
        var eclat = Math.Pow(Math.Max(0, Math.Sin(maintenant * 0.001 * (0.7 + Tirage(n, 33)) + phase)), 3);
        return (px, py, eclat);
    }
}
