using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

using XnaColor = Microsoft.Xna.Framework.Color;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>Teinte (0 à 360 degrés, 0 pour un gris) d'un pixel RVB.</summary>
    private static float TeinteRvb(int r, int g, int b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        if (max == min)
        {
            return 0f;
        }

        float teinte = max == r ? (g - b) / (float)(max - min) : max == g ? 2f + (b - r) / (float)(max - min) : 4f + (r - g) / (float)(max - min);
        teinte *= 60f;
        return teinte < 0f ? teinte + 360f : teinte;
    }

    /// <summary>Un pan de mur : opaque, clair et peu saturé.</summary>
    private static bool FacadeRvb(int r, int g, int b, int a) =>
        a > 0 && (r * 3 + g * 6 + b) / 10 >= 110 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) < 90;

    /// <summary>
    /// Ce que FenetresDImage lit d'une image seule : ses couleurs, le hasard de l'image et le masque des
    /// vitres qu'elle remplit.
    /// </summary>
    private sealed class EtatImage
    {
        public XnaColor[] couleurs = [];

        public Random hasard = new();

        public byte[] rgba = [];

        public float Teinte(int i) => TeinteRvb(couleurs[i].R, couleurs[i].G, couleurs[i].B);

        public bool Facade(int i) => FacadeRvb(couleurs[i].R, couleurs[i].G, couleurs[i].B, couleurs[i].A);

        /// <summary>La vitre d'une tache : ses pixels passent blancs dans le masque, son cadre devient la vitre.</summary>
        public VitreEclairee Forme((List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH) tache)
        {
            foreach (var k in tache.ListIdx)
            {
                rgba[k * 4] = rgba[k * 4 + 1] = rgba[k * 4 + 2] = rgba[k * 4 + 3] = 255;
            }

            return FormeDeVitre(tache, hasard, false);
        }
    }

    /// <summary>Le cadre d'une vitre, le seuil des lampes où elle s'allume et l'heure où elle s'éteint (0 : jamais).</summary>
    private static VitreEclairee FormeDeVitre((List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH) tache, Random hasard, bool haut)
    {
        var seuil = 0.15f + (float)hasard.NextDouble() * 0.5f;
        var extinction = hasard.NextDouble() < 0.35 ? 0.5f + (float)hasard.NextDouble() * 4.5f : 0f;
        return new VitreEclairee(
            (short)tache.MinL,
            (short)tache.MinH,
            (short)(tache.MaxL - tache.MinL + 1),
            (short)(tache.MaxH - tache.MinH + 1),
            seuil,
            extinction,
            haut
        );
    }

    /// <summary>
    /// Ce que ConstruireVille lit d'une carte composée : le sol (px) et le dessus (haut), les données de la
    /// ville qu'elle remplit et ce qui sert à placer cheminées et fenêtres.
    /// </summary>
    internal sealed class EtatVille
    {
        public ReperesConnus? reperes;

        public int L, H;

        public byte[] px = [];

        public byte[] haut = [];

        public DonneesVille v = null!;

        public Random hasard = new();

        public MapAttribute?[,] attributs = new MapAttribute?[0, 0];

        public (short X, short Y)[] connues = [];

        public int R(int k) => px[k * 4];

        public int G(int k) => px[k * 4 + 1];

        public int B(int k) => px[k * 4 + 2];

        public int Sat(int k) => Math.Max(R(k), Math.Max(G(k), B(k))) - Math.Min(R(k), Math.Min(G(k), B(k)));

        public float Teinte(int k) => TeinteRvb(R(k), G(k), B(k));

        private int Luma(int k) => (R(k) * 3 + G(k) * 6 + B(k)) / 10;

        private bool Dedans(int k) => k >= 0 && k < L * H;

        /// <summary>Un pavé : opaque, gris, ni trop sombre ni trop clair.</summary>
        public bool Pavee(int k) => Dedans(k) && px[k * 4 + 3] > 0 && Sat(k) < 40 && Luma(k) is >= 70 and <= 200;

        /// <summary>Une chaussée : un pavé sombre.</summary>
        public bool Rouletee(int k) => Pavee(k) && Luma(k) < 120;

        public bool Facade(int k) => FacadeRvb(R(k), G(k), B(k), px[k * 4 + 3]);

        /// <summary>Du feuillage, sur le dessus : un vert plus fort que le rouge et le bleu.</summary>
        public bool Feuille(int k) =>
            haut[k * 4 + 3] > 0 && haut[k * 4 + 1] > haut[k * 4] + 10 && haut[k * 4 + 1] > haut[k * 4 + 2] + 10;

        /// <summary>La rangée d'un pixel : la plus petite est le haut de la tache.</summary>
        public int Tj(int k) => k / L;

        /// <summary>Une fenêtre de rez-de-chaussée : la case sous le milieu de sa tache est un mur (bloquée).</summary>
        public bool AuRez((List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH) tache)
        {
            var cx = (tache.MinL + tache.MaxL) / 2 / Options.Instance.Map.TileWidth;
            var cy = (tache.MinH + tache.MaxH) / 2 / Options.Instance.Map.TileHeight;
            return cx < attributs.GetLength(0) && cy < attributs.GetLength(1) && attributs[cx, cy] is { Type: MapAttributeType.Blocked };
        }

        /// <summary>La vitre d'une tache : ses pixels passent dans le masque des vitres, de leur couleur, opaques.</summary>
        public VitreEclairee Forme((List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH) tache)
        {
            var dessus = 0;
            foreach (var k in tache.ListIdx)
            {
                if (v.RgbaVitres is { } masque)
                {
                    masque[k * 4] = masque[k * 4 + 1] = masque[k * 4 + 2] = masque[k * 4 + 3] = 255;
                }

                if (haut[k * 4 + 3] > 0)
                {
                    dessus++;
                }
            }

            return FormeDeVitre(tache, hasard, dessus * 2 > tache.ListIdx.Count);
        }

        /// <summary>Un point à une case au moins des bords de la carte.</summary>
        public bool DansLeCarre((short X, short Y) point) =>
            point.X >= Options.Instance.Map.TileWidth && point.Y >= Options.Instance.Map.TileHeight &&
            point.X < L - Options.Instance.Map.TileWidth && point.Y < H - Options.Instance.Map.TileHeight;

        /// <summary>Un point trouvé qui ne double pas une cheminée connue (à moins de 24 pixels).</summary>
        public bool PasLaLa((short X, short Y) point) =>
            !connues.Any(c => Math.Abs(c.X - point.X) < 24 && Math.Abs(c.Y - point.Y) < 24);

        /// <summary>La vitre la plus proche d'un point, une vitre vide s'il n'y en a pas.</summary>
        public VitreEclairee PlusProcheTuile(short x, short y)
        {
            VitreEclairee proche = default;
            var meilleure = float.MaxValue;
            foreach (var vitre in v.Vitres)
            {
                var dx = vitre.X0 + vitre.L / 2f - x;
                var dy = vitre.Y0 + vitre.H / 2f - y;
                if (dx * dx + dy * dy < meilleure)
                {
                    meilleure = dx * dx + dy * dy;
                    proche = vitre;
                }
            }

            return proche;
        }
    }

    /// <summary>Les routes d'une carte de ville en cours de lecture, et le masque des taches.</summary>
    private sealed class EtatRoutes
    {
        public EtatVille m = null!;

        public List<(short, short, bool)> routes = [];

        public bool[] masque = [];

        /// <summary>Une tache bleue de ville est une vitre si elle reste petite et hors des routes.</summary>
        public bool fenetreUrbaine((List<int> ListIdx, int MinL, int MinH, int MaxL, int MaxH) tache)
        {
            if (tache.MaxL - tache.MinL >= 90 || tache.MaxH - tache.MinH >= 60)
            {
                return false;
            }

            var cx = (tache.MinL + tache.MaxL) / 2;
            var cy = (tache.MinH + tache.MaxH) / 2;
            return !routes.Any(r => r.Item3 ? cy >= r.Item1 && cy <= r.Item2 : cx >= r.Item1 && cx <= r.Item2);
        }
    }

    /// <summary>La luminance d'un pixel de l'image composée (0 à 255).</summary>
    private static float Luma(int p, ref byte[] px) => px[p * 4] * 0.3f + px[p * 4 + 1] * 0.55f + px[p * 4 + 2] * 0.15f;

    /// <summary>Un pixel de sable nu : opaque, chaud et clair ; tout le reste fait obstacle au désert.</summary>
    private static bool Rempli(int p, ref byte[] px) =>
        px[p * 4 + 3] > 0 && px[p * 4] >= px[p * 4 + 2] + 20 && px[p * 4] >= px[p * 4 + 1] - 8 && Luma(p, ref px) > 110f;

    /// <summary>Un voile de <paramref name="taille"/>² pixels de la couleur donnée, opaque là où le bruit passe de <paramref name="bas"/> à <paramref name="haut"/>.</summary>
    private static byte[] Teindre(float[] bruit, int taille, float bas, float haut, int r, int g, int b)
    {
        var rgba = new byte[taille * taille * 4];
        for (var i = 0; i < taille * taille; i++)
        {
            var a = Math.Clamp((bruit[i] - bas) / Math.Max(0.0001f, haut - bas), 0f, 1f);
            rgba[i * 4] = (byte)r;
            rgba[i * 4 + 1] = (byte)g;
            rgba[i * 4 + 2] = (byte)b;
            rgba[i * 4 + 3] = (byte)(a * a * (3f - 2f * a) * 255f);
        }

        return rgba;
    }

    /// <summary>Un trait de l'éclair d'un point à l'autre : le tronc large et blanc, les branches fines et bleutées.</summary>
    private static void TracerSegment((float X, float Y) de, (float X, float Y) a, bool tronc, ref float visibilite)
    {
        var pas = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(a.X - de.X), MathF.Abs(a.Y - de.Y))));
        for (var i = 0; i <= pas; i++)
        {
            var x = de.X + (a.X - de.X) * i / pas;
            var y = de.Y + (a.Y - de.Y) * i / pas;
            if (tronc)
            {
                Carre(MathF.Floor(x) - 1f, MathF.Floor(y), 3f, 1f, 190, 210, 255, 0.45f * visibilite, GameBlendModes.Add);
                Pt(x, y, 255, 255, 255, visibilite, GameBlendModes.Add);
            }
            else
            {
                Pt(x, y, 200, 220, 255, 0.7f * visibilite, GameBlendModes.Add);
            }
        }
    }
}
