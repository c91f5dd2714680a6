/*
 * Client-side geometry for breakable map objects: it finds the loaded map and the objects under a
 * world point, and answers blocking, pass-through and line-of-fire questions from each object's
 * break state. It also rebuilds tree and hedge "forests" from the tiles an object covers. That
 * build walks the object's cells to fix one tileset pattern, places tree copies from matching
 * pieces in a three-tile margin, then cuts the tree image out of the tileset. Static caches (last
 * map, forests, tree images, fallen-object signatures) are shared across calls, and a forest is
 * cached only once its tileset pixels could be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    /// <summary>
    /// Returns the top spot, the outermost high spots left and right of it, and a low spot from the
    /// burnt-tree image's clusters, read as (x, y, weight) tuples; the fixed coordinates are used
    /// when no clusters exist.
    /// </summary>
    private static ((int, int), (int, int)?, (int, int)?, (int, int)?) TachesDeLArbre()
    {
        var braises = BraisesDe(ImageArbreCalcine);
        if (braises?.Amas is not { Count: > 0 })
        {
            // Fallback points, with the right-hand one placed at the trunk-cut column.
            return ((46, 22), (28, 36), (CoupeDuTronc, 36), (46, 80));
        }

        // The cluster with the smallest y is the crown; ties keep the first one found.
        var cime = braises.Amas.MinBy(a => a.Item2);
        // High side candidates lie above y 50 and more than 16 pixels sideways from the crown, so
        // the crown itself and near neighbours never qualify.
        var hautes = braises.Amas
            .Where(a => a.Item2 < 50 && Math.Abs(a.Item1 - cime.Item1) > 16)
            .ToList();

        // Leftmost candidate on the crown's left; the nullable cast makes FirstOrDefault yield
        // null rather than (0, 0) when none exists.
        var gauche = hautes
            .Where(a => a.Item1 < cime.Item1)
            .OrderBy(a => a.Item1)
            .Select(a => ((int, int)?)(a.Item1, a.Item2))
            .FirstOrDefault();

        var droite = hautes
            .Where(a => a.Item1 > cime.Item1)
            .OrderByDescending(a => a.Item1)
            .Select(a => ((int, int)?)(a.Item1, a.Item2))
            .FirstOrDefault();

        // The foot is the heaviest cluster below y 70, or null if none.
        var pied = braises.Amas
            .Where(a => a.Item2 > 70)
            .OrderByDescending(a => a.Item3)
            .Select(a => ((int, int)?)(a.Item1, a.Item2))
            .FirstOrDefault();

        return ((cime.Item1, cime.Item2), gauche, droite, pied);
    }

    private static void OublierImagesDuFeu()
    {
        BraisesDes.Clear();
    }

    /// <summary>
    /// Chamfer distance transform on the alpha channel of an RGBA buffer of L by H pixels. Each
    /// opaque pixel (alpha 128 or more) gets its distance to the nearest transparent pixel or image
    /// edge, scaled to 0..1.
    /// </summary>
    private static float[] ProfondeurDe(byte[] arbre, int L, int H)
    {
        var distances = new int[L * H];
        for (var i = 0; i < distances.Length; i++)
        {
            // Opaque pixels start at int.MaxValue / 2 so adding 3 or 4 cannot overflow;
            // transparent pixels are 0.
            distances[i] = arbre[i * 4 + 3] >= 128 ? int.MaxValue / 2 : 0;
        }

        int Valeur(int x, int y)
        {
            // Outside the image counts as 0, so the border behaves like transparency and edge
            // pixels get small depths.
            return x < 0 || y < 0 || x >= L || y >= H ? 0 : distances[y * L + x];
        }

        // Forward pass takes the left, up and both upper diagonals; straight steps cost 3 and
        // diagonal steps cost 4. A pixel beside a hole gets 3, one diagonal from it gets 4, and
        // two straight steps in gets 6.
        for (var y = 0; y < H; y++)
        {
            for (var x = 0; x < L; x++)
            {
                if (distances[y * L + x] > 0)
                {
                    distances[y * L + x] = Math.Min(
                        distances[y * L + x],
                        Math.Min(
                            Math.Min(Valeur(x - 1, y) + 3, Valeur(x, y - 1) + 3),
                            Math.Min(Valeur(x - 1, y - 1) + 4, Valeur(x + 1, y - 1) + 4)
                        )
                    );
                }
            }
        }

        // Backward pass mirrors the first with the right, down and lower neighbours; both passes
        // are needed for distances from every direction.
        for (var y = H - 1; y >= 0; y--)
        {
            for (var x = L - 1; x >= 0; x--)
            {
                if (distances[y * L + x] > 0)
                {
                    distances[y * L + x] = Math.Min(
                        distances[y * L + x],
                        Math.Min(
                            Math.Min(Valeur(x + 1, y) + 3, Valeur(x, y + 1) + 3),
                            Math.Min(Valeur(x + 1, y + 1) + 4, Valeur(x - 1, y + 1) + 4)
                        )
                    );
                }
            }
        }

        // Divides by the largest distance, at least 1, so an image with no opaque pixel gives all
        // zeros. For example, a maximum of 9 maps a depth of 3 to about 0.33.
        var plus = Math.Max(1, distances.Max());
        return distances.Select(v => (float)v / plus).ToArray();
    }

    /// <summary>
    /// Cached forest per map and object index; a result is stored only when ForetDe reports it
    /// definitive, so an unreadable tileset is retried on a later call.
    /// </summary>
    internal static Foret ForetGardee(MapInstance carte, int objet, CasseObjet o)
    {
        if (Forets.TryGetValue((carte.Id, objet), out var gardee))
        {
            return gardee;
        }

        var foret = ForetDe(carte, o, out var definitive);
        if (definitive)
        {
            Forets[(carte.Id, objet)] = foret;
        }

        return foret;
    }

    /// <summary>
    /// Adapts a live map to the core builder. tuileDe reads a layer tile and remembers its texture
    /// by file name, and lirePlanche later finds that texture by name to read a tile's pixels.
    /// </summary>
    internal static Foret ForetDe(MapInstance carte, CasseObjet o, out bool definitive)
    {
        var planches = new Dictionary<string, IGameTexture>(StringComparer.OrdinalIgnoreCase);
        return ForetDe(
            o,
            (couche, x, y) =>
            {
                // A missing layer or out-of-range coordinates mean no tile, which the builder
                // skips.
                if (!carte.Layers.TryGetValue(couche, out var tuiles) ||
                    x < 0 || y < 0 || x >= tuiles.GetLength(0) || y >= tuiles.GetLength(1))
                {
                    return null;
                }

                var tuile = tuiles[x, y];
                if (tuile.TilesetTexture is not IGameTexture texture)
                {
                    return null;
                }

                var nom = Path.GetFileName(texture.Name);
                // This record is what lets lirePlanche find the texture. Pixel reads happen after
                // the tile scans, and a name never seen here reads as not available.
                planches[nom] = texture;
                return (nom, tuile.X, tuile.Y);
            },
            (nom, tx, ty) => planches.TryGetValue(nom, out var texture) && TuileDe(texture, tx, ty, out var pixels)
                ? (true, pixels)
                : (false, null),
            out definitive
        );
    }

    /// <summary>
    /// Builds the forest for a tree or hedge object; any other kind gives null and stays
    /// definitive. definitive turns false only when the tree image could not be read yet.
    /// </summary>
    internal static Foret ForetDe(
        CasseObjet o,
        Func<string, int, int, (string, int, int)?> tuileDe,
        Func<string, int, int, (bool, byte[])> lirePlanche,
        out bool definitive
    )
    {
        definitive = true;
        if (o.Genre is not (CasseGenre.Arbre or CasseGenre.Haie))
        {
            return null;
        }

        // Object box in pixels, from its tile position and size times Case.
        var largeur = o.Largeur * Case;
        var hauteur = o.Hauteur * Case;
        var x0 = o.X * Case;
        var y0 = o.Y * Case;
        var x1 = x0 + largeur;
        var y1 = y0 + hauteur;

        MotifDeForet motif = null;
        var duMotif = new Dictionary<string, bool[]>();
        var duSeul = new Dictionary<string, bool[]>();

        // First pass: the first cell that matches any pattern fixes the pattern, and later cells
        // are tested only against it. Per layer, it marks the covered pixels and, separately,
        // those of the pattern's single piece.
        foreach (var (couche, caseX, caseY) in o.Cases)
        {
            if (tuileDe(couche, caseX, caseY) is not { } tuile)
            {
                continue;
            }

            var trouve = Motifs.FirstOrDefault(m => (motif == null || motif == m) && PieceDe(m, tuile) != null);
            if (trouve == null)
            {
                continue;
            }

            motif = trouve;
            if (!duMotif.TryGetValue(couche, out var masque))
            {
                duMotif[couche] = masque = new bool[largeur * hauteur];
            }

            bool[] masqueSeul = null;
            if (PieceDe(trouve, tuile) == PieceSeule(trouve) && !duSeul.TryGetValue(couche, out masqueSeul))
            {
                duSeul[couche] = masqueSeul = new bool[largeur * hauteur];
            }

            var decalageX = (caseX - o.X) * Case;
            var decalageY = (caseY - o.Y) * Case;
            // The pixel loops stop at the object box, so a cell can never write past the mask.
            for (var py = 0; py < Case && decalageY + py < hauteur; py++)
            {
                for (var px = 0; px < Case && decalageX + px < largeur; px++)
                {
                    masque[(decalageY + py) * largeur + decalageX + px] = true;
                    if (masqueSeul != null)
                    {
                        masqueSeul[(decalageY + py) * largeur + decalageX + px] = true;
                    }
                }
            }
        }

        if (motif == null)
        {
            return null;
        }

        var arbres = new HashSet<(int, int)>();
        var seuls = new HashSet<(int, int)>();
        var seule = PieceSeule(motif);
        // Second pass: every layer and a margin of three tiles around the object are scanned, so
        // trees from pieces that start outside the object but overhang it are still found.
        foreach (var couche in Options.Instance.Map.Layers.All)
        {
            for (var ty = o.Y - 3; ty < o.Y + o.Hauteur + 3; ty++)
            {
                for (var tx = o.X - 3; tx < o.X + o.Largeur + 3; tx++)
                {
                    if (tuileDe(couche, tx, ty) is not { } tuile)
                    {
                        continue;
                    }

                    var piece = PieceDe(motif, tuile);
                    if (piece == null)
                    {
                        continue;
                    }

                    // Moves from this tile back to the top-left tile of its piece: tuile.Item2 -
                    // piece.TX is how many tiles into the piece this tile sits.
                    var pieceX = (tx - (tuile.Item2 - piece.TX)) * Case;
                    var pieceY = (ty - (tuile.Item3 - piece.TY)) * Case;
                    // Pieces with a period also place copies one period away in each direction, a
                    // 3 by 3 grid, so trees repeating across tiled pieces are covered.
                    var rayon = piece.Periode > 0 ? 1 : 0;
                    foreach (var (arbreX, arbreY) in piece.Arbres)
                    {
                        for (var dy = -rayon; dy <= rayon; dy++)
                        {
                            for (var dx = -rayon; dx <= rayon; dx++)
                            {
                                // Tree positions are in tileset pixels, so the piece's own tileset
                                // origin, piece.TX * Case, is subtracted.
                                var px = pieceX + arbreX - piece.TX * Case + dx * piece.Periode;
                                var py = pieceY + arbreY - piece.TY * Case + dy * piece.Periode;
                                // A shifted copy is kept only if its tree box overlaps the piece,
                                // and only if it also overlaps the object box.
                                var dansLaPiece = rayon == 0 ||
                                                  px + motif.ArbreL > pieceX && px < pieceX + piece.L * Case &&
                                                  py + motif.ArbreH > pieceY && py < pieceY + piece.H * Case;
                                if (dansLaPiece && px + motif.ArbreL > x0 && px < x1 && py + motif.ArbreH > y0 && py < y1)
                                {
                                    // The set drops the same tree reached from several tiles of
                                    // one piece.
                                    arbres.Add((px, py));
                                    if (piece == seule)
                                    {
                                        seuls.Add((px, py));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        var arbre = ArbreDuMotif(lirePlanche, motif);
        if (arbre == null)
        {
            // Tileset pixels not readable yet, so the forest is not cached.
            definitive = false;
            return null;
        }

        // Trees sorted bottom row first, then left to right; Seul is a flag array in that same
        // order.
        var ordre = arbres.OrderByDescending(a => a.Item2).ThenBy(a => a.Item1).ToArray();
        var foret = new Foret
        {
            Motif = motif,
            Arbre = arbre,
            Arbres = ordre,
            DuMotif = duMotif,
            DuSeul = duSeul,
            Seul = ordre.Select(seuls.Contains).ToArray(),
        };
        // Tree offset inside the single piece plus that piece's pixel size; default when the
        // pattern has no single piece.
        foret.Tuiles = seule != null
            ? (motif.ArbreX - seule.TX * Case, motif.ArbreY - seule.TY * Case, seule.L * Case, seule.H * Case)
            : default;
        return foret;
    }

    /// <summary>
    /// Builds the tree image for a pattern from the tileset tiles it covers, and caches it per
    /// planche and tree box. A tile that cannot be read yet gives null and nothing is cached. A tile that was
    /// read but has no pixels stays transparent.
    /// </summary>
    private static byte[] ArbreDuMotif(Func<string, int, int, (bool, byte[])> lirePlanche, MotifDeForet motif)
    {
        // The cache key is the tileset name plus the tree box, so patterns sharing the same tree
        // box share one image.
        var cle = $"{motif.Planche}|{motif.ArbreX}|{motif.ArbreY}|{motif.ArbreL}|{motif.ArbreH}";
        if (ArbresDesMotifs.TryGetValue(cle, out var garde))
        {
            return garde;
        }

        var arbre = new byte[motif.ArbreL * motif.ArbreH * 4];
        // Range of tiles touching the box. For example, with Case 32, ArbreX 40 and ArbreL 50, the
        // columns run from 1 to (40 + 49) / 32 = 2.
        var premiereX = motif.ArbreX / Case;
        var premiereY = motif.ArbreY / Case;
        var derniereX = (motif.ArbreX + motif.ArbreL - 1) / Case;
        var derniereY = (motif.ArbreY + motif.ArbreH - 1) / Case;
        for (var ty = premiereY; ty <= derniereY; ty++)
        {
            for (var tx = premiereX; tx <= derniereX; tx++)
            {
                var (lue, pixels) = lirePlanche(motif.Planche, tx, ty);
                if (!lue)
                {
                    return null;
                }

                if (pixels == null)
                {
                    continue;
                }

                for (var py = 0; py < Case; py++)
                {
                    for (var px = 0; px < Case; px++)
                    {
                        var x = tx * Case + px - motif.ArbreX;
                        var y = ty * Case + py - motif.ArbreY;
                        if (x >= 0 && y >= 0 && x < motif.ArbreL && y < motif.ArbreH)
                        {
                            // Copies one RGBA pixel from the tile, which is read as Case by Case
                            // pixels, into the tree image, clipped to the box.
                            Array.Copy(pixels, (py * Case + px) * 4, arbre, (y * motif.ArbreL + x) * 4, 4);
                        }
                    }
                }
            }
        }

        ArbresDesMotifs[cle] = arbre;
        return arbre;
    }

    /// <summary>
    /// Finds the loaded, undisposed map whose pixel area holds the world point, trying the last map
    /// found before scanning all maps; gives null if none.
    /// </summary>
    private static MapInstance CarteSous(float x, float y)
    {
        float largeur = Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth;
        float hauteur = Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight;

        bool Dedans(MapInstance carte)
        {
            return x >= carte.X && y >= carte.Y && x < carte.X + largeur && y < carte.Y + hauteur;
        }

        var derniere = _derniereCarte;
        if (derniere != null && !derniere.IsDisposed && derniere.IsLoaded && Dedans(derniere))
        {
            return derniere;
        }

        foreach (var objet in MapInstance.Lookup.Values)
        {
            if (objet is MapInstance carte && !carte.IsDisposed && carte.IsLoaded && Dedans(carte))
            {
                _derniereCarte = carte;
                return carte;
            }
        }

        return null;
    }

    private static int PartieTouchee(CasseCarte reperee, int objet, float lx, float ly)
    {
        return reperee.PartiePres(objet, lx, ly);
    }

    /// <summary>
    /// Objects on the map under the point whose shape is opaque there, as (map id, object index).
    /// Returns null, not an empty set, when nothing matches.
    /// </summary>
    internal static HashSet<(Guid, int)> ObjetsSous(float x, float y)
    {
        var carte = CarteSous(x, y);
        if (carte == null || CarteDe(carte) is not { } reperee)
        {
            return null;
        }

        var lx = x - carte.X;
        var ly = y - carte.Y;
        // ParCase is indexed by tile, so only objects listed for that tile are tested.
        if (!reperee.ParCase.TryGetValue(((int)(lx / Case), (int)(ly / Case)), out var objets))
        {
            return null;
        }

        HashSet<(Guid, int)> sous = null;
        foreach (var objet in objets)
        {
            if (reperee.Objets[objet].Opaque(lx, ly, Case))
            {
                (sous ??= new HashSet<(Guid, int)>()).Add((carte.Id, objet));
            }
        }

        return sous;
    }

    /// <summary>
    /// A blocking tile stays blocked unless it belongs to a breakable object whose part at the tile
    /// centre is broken or fallen. A tile without a block attribute, or outside the map, is never
    /// blocked.
    /// </summary>
    internal static bool CaseBloquee(float x, float y)
    {
        var carte = CarteSous(x, y);
        if (carte?.Attributes is not { } attributs)
        {
            return false;
        }

        var caseX = (int)((x - carte.X) / Case);
        var caseY = (int)((y - carte.Y) / Options.Instance.Map.TileHeight);
        if (caseX < 0 || caseY < 0 || caseX >= attributs.GetLength(0) || caseY >= attributs.GetLength(1))
        {
            return false;
        }

        var attribut = attributs[caseX, caseY];
        if (!(attribut is MapBlockedAttribute || attribut is MapAnimationAttribute { IsBlock: true }))
        {
            return false;
        }

        var reperee = CarteDe(carte);
        if (reperee == null)
        {
            // Blocking with no breakable data for the map, or on a tile with no object or an
            // indestructible one, keeps the block.
            return true;
        }

        var objet = reperee.ObjetA(caseX, caseY);
        if (objet < 0 || reperee.Objets[objet].Genre == CasseGenre.Indestructible)
        {
            return true;
        }

        var partie = PartieTouchee(
            reperee,
            objet,
            (caseX + 0.5f) * Case,
            (caseY + 0.5f) * Options.Instance.Map.TileHeight
        );
        return EtatDe(carte.Id, objet, partie)?.Etat is not (CasseEtat.Brise or CasseEtat.Tombe);
    }

    /// <summary>
    /// Walks the segment from x0,y0 to x1,y1 and reports the first sample that hits an object.
    /// Objects in sous are ignored, vegetation is ignored when traverseLesArbres is set, and
    /// breakable parts already broken or fallen let the walk through.
    /// </summary>
    internal static bool PremierImpact(
        float x0,
        float y0,
        float x1,
        float y1,
        HashSet<(Guid, int)> sous,
        out float impactX,
        out float impactY,
        bool traverseLesArbres = false
    )
    {
        // With no hit, or with the feature off, the impact point is the segment end.
        impactX = x1;
        impactY = y1;
        if (!Reglages.Active)
        {
            return false;
        }

        var longueur = MathF.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        // One sample roughly every 4 pixels. For example, length 10 gives 3 steps at a third, two
        // thirds and the end; the start point itself is never tested.
        var pas = Math.Max(1, (int)MathF.Ceiling(longueur / 4f));
        for (var i = 1; i <= pas; i++)
        {
            var px = x0 + (x1 - x0) * i / pas;
            var py = y0 + (y1 - y0) * i / pas;
            var carte = CarteSous(px, py);
            if (carte == null || CarteDe(carte) is not { } reperee)
            {
                continue;
            }

            var lx = px - carte.X;
            var ly = py - carte.Y;
            var objet = reperee.ObjetAuPixel(lx, ly, Case);
            if (objet < 0 || sous != null && sous.Contains((carte.Id, objet)))
            {
                continue;
            }

            var genre = reperee.Objets[objet].Genre;
            var casse = EtatDe(carte.Id, objet, PartieTouchee(reperee, objet, lx, ly))?.Etat
                is CasseEtat.Brise or CasseEtat.Tombe;
            if (casse && genre != CasseGenre.Indestructible)
            {
                continue;
            }

            if (traverseLesArbres && genre is CasseGenre.Buisson or CasseGenre.Arbre or CasseGenre.Haie)
            {
                continue;
            }

            impactX = px;
            impactY = py;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a tile lets a shot through: false without map data or object. A piercing shot
    /// crosses bushes, trees and hedges, and otherwise only a broken or fallen part of a
    /// destructible object passes.
    /// </summary>
    internal static bool LaissePasser(Guid carteId, int x, int y, bool perce)
    {
        if (!MapInstance.TryGet(carteId, out var carte) || CarteDe(carte) is not { } reperee)
        {
            return false;
        }

        var objet = reperee.ObjetA(x, y);
        if (objet < 0)
        {
            return false;
        }

        var genre = reperee.Objets[objet].Genre;
        if (perce && genre is CasseGenre.Buisson or CasseGenre.Arbre or CasseGenre.Haie)
        {
            return true;
        }

        var partie = PartieTouchee(reperee, objet, (x + 0.5f) * Case, (y + 0.5f) * Options.Instance.Map.TileHeight);
        return genre != CasseGenre.Indestructible &&
               EtatDe(carteId, objet, partie)?.Etat is CasseEtat.Brise or CasseEtat.Tombe;
    }

    /// <summary>
    /// True when a touched object listed for the tile at x,y has a fallen part. Negative
    /// coordinates, or maps with no touched objects, give false.
    /// </summary>
    internal static bool TombeIci(MapInstance carte, float x, float y)
    {
        if (x < 0f || y < 0f || CarteDe(carte) is not { } reperee)
        {
            return false;
        }

        var touches = ObjetsTouches(carte.Id);
        if (touches.Count == 0 || !reperee.ParCase.TryGetValue(((int)(x / Case), (int)(y / Case)), out var objets))
        {
            return false;
        }

        foreach (var objet in objets)
        {
            if (touches.TryGetValue(objet, out var parties) && EstTombe(reperee, objet, parties))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool TombeIci(MapInstance carte, float x, float y, float largeur, float hauteur)
    {
        return TombeIci(carte, x + largeur / 2f, y + hauteur / 2f);
    }

    /// <summary>
    /// Hedges and indestructible objects never count as fallen, nor do indices outside the object
    /// array.
    /// </summary>
    private static bool EstTombe(CasseCarte reperee, int objet, List<(int, EtatPartie)> parties)
    {
        if (objet < 0 || objet >= reperee.Objets.Length ||
            reperee.Objets[objet].Genre is CasseGenre.Haie or CasseGenre.Indestructible)
        {
            return false;
        }

        return parties.Any(p => p.Item2.Etat == CasseEtat.Tombe);
    }

    /// <summary>
    /// Fallen and with a finished render that has pixels, which is the state a signature may
    /// include.
    /// </summary>
    private static bool TombePret(
        CasseCarte reperee,
        int objet,
        List<(int, EtatPartie)> parties,
        Guid carte,
        out Rendu rendu
    )
    {
        rendu = null;
        return EstTombe(reperee, objet, parties) &&
               Rendus.TryGetValue((carte, objet), out rendu) &&
               rendu.Faite &&
               rendu.Pixels.Count > 0;
    }

    /// <summary>
    /// Hash of every map object whose fall render is ready, cached per map while _image is
    /// unchanged. The value changes when an object's render version, signature or fire step
    /// changes.
    /// </summary>
    internal static int SignatureDesTombes(MapInstance carte)
    {
        if (SignaturesDesTombes.TryGetValue(carte.Id, out var gardee) && gardee.Item1 == _image)
        {
            return gardee.Item2;
        }

        var signature = 0;
        var reperee = CarteDe(carte);
        if (reperee != null)
        {
            foreach (var (objet, parties) in ObjetsTouches(carte.Id))
            {
                if (TombePret(reperee, objet, parties, carte.Id, out var rendu) && rendu != null)
                {
                    // The added 1 means even a zero hash still changes the running value. The
                    // result depends on the order ObjetsTouches gives.
                    signature = signature * 31 +
                                HashCode.Combine(objet, rendu.Version, rendu.Signature, rendu.PasDuFeu) +
                                1;
                }
            }
        }

        SignaturesDesTombes[carte.Id] = (_image, signature);
        return signature;
    }
}
