using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Ce que les coups laissent dans le sol : sillons, foulées des talons, arcs raclés et fissures. Chaque
    /// marque est peinte une fois dans sa toile, pousse le long de son sens, puis s'efface à la fin de sa vie.
    /// </summary>
    internal static partial class Sol
    {
        internal const int MarquesMax = 32;

        /// <summary>La marge autour du trait, dans la toile.</summary>
        internal const int MargePx = 3;

        /// <summary>L'écart des deux talons de part et d'autre du sens.</summary>
        internal const float EcartDesTalonsPx = 3f;

        /// <summary>La moitié de l'ouverture d'un arc raclé, en radians.</summary>
        internal const float DemiArc = 0.8f;

        internal const int FissuresVieMs = 4000;

        internal const int FissuresNombre = 6;

        internal const int FissuresRayonPx = 12;

        /// <summary>La part finale de la vie pendant laquelle la marque s'efface.</summary>
        internal const float PartDuFondu = 0.3f;

        /// <summary>
        /// Fabrique la texture d'une toile (nom, largeur, hauteur, octets RGBA) à la place du moteur de rendu
        /// quand elle est posée.
        /// </summary>
        internal static Func<string, int, int, byte[], IGameTexture?>? Fabrique;

        private static readonly Marque[] LesMarques = new Marque[MarquesMax];

        private static int _nombre;

        private static long _fabriquees;

        internal static int Nombre => _nombre;

        internal partial struct Alea
        {
            private uint _etat;

            public Alea(uint graine)
            {
                _etat = graine;
            }
        }

        /// <summary>Un sillon d'élan : de (x, y) le long de (dx, dy) ; <paramref name="fin"/> le trace fin.</summary>
        internal static void Sillon(float x, float y, float dx, float dy, int pousseMs, int vieMs, bool fin, long maintenant) =>
            Poser(fin ? Genre.SillonFin : Genre.Sillon, x, y, dx, dy, pousseMs, vieMs, maintenant);

        /// <summary>Les deux traces des talons, de (x, y) le long de (dx, dy).</summary>
        internal static void Talons(float x, float y, float dx, float dy, int pousseMs, int vieMs, long maintenant) =>
            Poser(Genre.Talons, x, y, dx, dy, pousseMs, vieMs, maintenant);

        /// <summary>L'arc raclé par un tranchant : centré sur (x, y), de <paramref name="rayon"/>, tourné vers <paramref name="angle"/>.</summary>
        internal static void Arc(float x, float y, float rayon, float angle, int vieMs, long maintenant) =>
            Poser(Genre.Arc, x, y, MathF.Cos(angle) * rayon, MathF.Sin(angle) * rayon, 0, vieMs, maintenant);

        /// <summary>Des fissures qui partent du point d'impact.</summary>
        internal static void Fissures(float x, float y, long maintenant) =>
            Poser(Genre.Fissures, x, y, 0f, 0f, 0, FissuresVieMs, maintenant);

        /// <summary>
        /// Pose une marque ; une position non finie ou une vie nulle ne pose rien. Pleine, la table cède sa
        /// marque la plus ancienne.
        /// </summary>
        private static void Poser(Genre genre, float x, float y, float dx, float dy, int pousseMs, int vieMs, long maintenant)
        {
            if (vieMs <= 0 || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(dx) || !float.IsFinite(dy))
            {
                return;
            }

            if (_nombre == LesMarques.Length)
            {
                Liberer(ref LesMarques[0]);
                Array.Copy(LesMarques, 1, LesMarques, 0, _nombre - 1);
                LesMarques[--_nombre] = default;
            }

            LesMarques[_nombre++] = new Marque
            {
                Genre = genre,
                X = x,
                Y = y,
                Dx = dx,
                Dy = dy,
                Tons = Particules.TonsDuSol(x, y),
                Nee = maintenant,
                PousseMs = Math.Max(0, pousseMs),
                VieMs = vieMs,
            };
        }

        internal static void Oublier()
        {
            for (var i = 0; i < _nombre; i++)
            {
                Liberer(ref LesMarques[i]);
            }

            Array.Clear(LesMarques, 0, _nombre);
            _nombre = 0;
        }

        private static void Liberer(ref Marque marque)
        {
            marque.Texture?.Dispose();
            marque.Texture = null;
        }

        /// <summary>
        /// Dessine les marques vivantes et retire les finies ; une seule toile est peinte par image, et une
        /// marque dont la toile ne se fait pas est retirée.
        /// </summary>
        internal static void Dessiner(long maintenant)
        {
            var restantes = 0;
            var fabriquee = false;
            for (var i = 0; i < _nombre; i++)
            {
                ref var marque = ref LesMarques[i];
                var age = Math.Max(0, maintenant - marque.Nee);
                if (age >= marque.VieMs)
                {
                    Liberer(ref marque);
                    continue;
                }

                if (!marque.ALaMarque && !fabriquee)
                {
                    fabriquee = true;
                    marque.ALaMarque = true;
                    if (!Fabriquer(ref marque))
                    {
                        continue;
                    }
                }

                if (marque.Texture is { } texture)
                {
                    var (source, destination) = Pousse(in marque, texture, age);
                    Graphics.DrawGameTexture(texture, source, destination, new Color(Opacite(age, marque.VieMs), 255, 255, 255));
                }

                if (restantes != i)
                {
                    LesMarques[restantes] = marque;
                }

                restantes++;
            }

            Array.Clear(LesMarques, restantes, _nombre - restantes);
            _nombre = restantes;
        }

        /// <summary>Pleine jusqu'aux derniers 30 % de sa vie, puis s'efface jusqu'à zéro.</summary>
        internal static int Opacite(long age, int vieMs)
        {
            var reste = 1f - age / (float)Math.Max(1, vieMs);
            return reste >= PartDuFondu ? 255 : (int)Math.Clamp(255f * reste / PartDuFondu, 0f, 255f);
        }

        /// <summary>
        /// La part de la toile montrée tant que la marque pousse : elle grandit depuis son départ le long de son
        /// axe principal, en <see cref="Marque.PousseMs"/>.
        /// </summary>
        private static (FloatRect Source, FloatRect Destination) Pousse(in Marque marque, IGameTexture texture, long age)
        {
            var part = marque.PousseMs <= 0 ? 1f : Math.Clamp(age / (float)marque.PousseMs, 0f, 1f);
            float largeur = texture.Width;
            float hauteur = texture.Height;
            var source = new FloatRect(0, 0, largeur, hauteur);
            if (part < 1f && marque.Genre is Genre.Sillon or Genre.SillonFin or Genre.Talons)
            {
                if (MathF.Abs(marque.Dx) >= MathF.Abs(marque.Dy))
                {
                    var montre = MathF.Max(1f, MathF.Round(largeur * part));
                    source = new FloatRect(marque.Dx >= 0 ? 0 : largeur - montre, 0, montre, hauteur);
                }
                else
                {
                    var montre = MathF.Max(1f, MathF.Round(hauteur * part));
                    source = new FloatRect(0, marque.Dy >= 0 ? 0 : hauteur - montre, largeur, montre);
                }
            }

            return (source, new FloatRect(marque.Gauche + source.X, marque.Haut + source.Y, source.Width, source.Height));
        }

        private static bool Fabriquer(ref Marque marque)
        {
            var toile = Peindre(marque.Genre, marque.Dx, marque.Dy, marque.Tons, Lezardes.GraineDe(marque.X, marque.Y));
            var nom = $"heritage/sol/{++_fabriquees}";
            marque.Texture = Fabrique is not null
                ? Fabrique(nom, toile.Largeur, toile.Hauteur, toile.Rgba)
                : Graphics.Renderer?.CreateTextureFromPixels(nom, toile.Largeur, toile.Hauteur, toile.Rgba, null);

            if (marque.Texture is null)
            {
                return false;
            }

            marque.Gauche = (int)MathF.Round(marque.X - (float)toile.OrigineX);
            marque.Haut = (int)MathF.Round(marque.Y - (float)toile.OrigineY);
            return true;
        }

        /// <summary>
        /// Peint une marque dans sa toile : le creux sombre au milieu, ses lèvres claires autour. L'origine de la
        /// toile est le point de départ de la marque.
        /// </summary>
        internal static Toile Peindre(Genre genre, float dx, float dy, Color[] tons, uint graine)
        {
            var alea = new Alea(graine);
            var traits = new List<(double X, double Y)[]>();
            var epais = 2;
            switch (genre)
            {
                case Genre.Sillon:
                case Genre.SillonFin:
                    epais = genre == Genre.Sillon ? 3 : 1;
                    traits.Add(Ligne(0, 0, dx, dy, ref alea, 0.6));
                    break;

                case Genre.Talons:
                    var (nx, ny) = Normale(dx, dy);
                    foreach (var talon in new[] { -1f, 1f })
                    {
                        var ox = nx * EcartDesTalonsPx * talon;
                        var oy = ny * EcartDesTalonsPx * talon;
                        traits.Add(Ligne(ox, oy, ox + dx, oy + dy, ref alea, 0.4));
                    }

                    break;

                case Genre.Arc:
                    var rayon = Math.Sqrt(dx * dx + dy * dy);
                    var cap = Math.Atan2(dy, dx);
                    var points = new (double X, double Y)[9];
                    for (var i = 0; i < points.Length; i++)
                    {
                        var angle = cap - DemiArc + 2 * DemiArc * i / (points.Length - 1);
                        points[i] = (Math.Cos(angle) * rayon, Math.Sin(angle) * rayon);
                    }

                    traits.Add(points);
                    break;

                case Genre.Fissures:
                    epais = 1;
                    for (var i = 0; i < FissuresNombre; i++)
                    {
                        var theta = (i + alea.Suivant() * 0.6) / FissuresNombre * Math.PI * 2;
                        var longueur = FissuresRayonPx * (0.5 + alea.Suivant() * 0.5);
                        var x = 0d;
                        var y = 0d;
                        var fissure = new (double X, double Y)[4];
                        for (var j = 0; j < fissure.Length; j++)
                        {
                            fissure[j] = (x, y * 0.6);
                            var angle = theta + (alea.Suivant() - 0.5) * 0.9;
                            x += Math.Cos(angle) * longueur / 3;
                            y += Math.Sin(angle) * longueur / 3;
                        }

                        traits.Add(fissure);
                    }

                    break;
            }

            var minX = 0d;
            var minY = 0d;
            var maxX = 0d;
            var maxY = 0d;
            foreach (var (x, y) in traits.SelectMany(trait => trait))
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }

            // The square canvas of the cracks' painter, the mark set in its middle.
            var marge = MargePx + epais;
            var cote = (int)Math.Ceiling(Math.Max(maxX - minX, maxY - minY)) + 2 * marge;
            var rgba = new byte[cote * cote * 4];
            var origineX = (cote - (maxX - minX)) / 2 - minX;
            var origineY = (cote - (maxY - minY)) / 2 - minY;
            var creux = tons is { Length: > 0 } ? tons[0] : Color.Black;
            var levre = tons is { Length: > 1 } ? tons[^1] : creux;
            var places = traits.Select(trait => trait.Select(point => (point.X + origineX, point.Y + origineY)).ToArray()).ToList();

            // Les lèvres d'abord, pour que le creux d'une trace ne soit jamais recouvert par la lèvre d'une
            // autre.
            foreach (var trait in places)
            {
                Lezardes.Tracer(rgba, cote, trait, levre, epais + 2, -1, -1);
            }

            foreach (var trait in places)
            {
                Lezardes.Tracer(rgba, cote, trait, creux, epais, 0, 0);
            }

            return new Toile(rgba, cote, cote, origineX, origineY);
        }

        private static (float X, float Y) Normale(float dx, float dy)
        {
            var longueur = MathF.Sqrt(dx * dx + dy * dy);
            return longueur <= 0f ? (0f, 1f) : (-dy / longueur, dx / longueur);
        }

        /// <summary>Une ligne brisée de quatre segments, déviée de <paramref name="tremble"/> pixel au plus.</summary>
        private static (double X, double Y)[] Ligne(float ax, float ay, float bx, float by, ref Alea alea, double tremble)
        {
            var points = new (double X, double Y)[5];
            for (var i = 0; i < points.Length; i++)
            {
                var t = i / (double)(points.Length - 1);
                var devie = i is 0 or 4 ? 0 : (alea.Suivant() - 0.5) * 2 * tremble;
                points[i] = (ax + (bx - ax) * t + devie, ay + (by - ay) * t + devie);
            }

            return points;
        }
    }
}
