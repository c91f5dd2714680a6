/*
 * Builds the foot decor of trees and animates trees being cut down, either by toppling or by
 * burning. When a hit arrives, EmporterArbre reads the forest's shared RGBA tree pattern and
 * groups the visible pixels of the crown around the seeds in GermesDeCime. It turns each group
 * into a texture. Then it either queues an ArbreQuiBascule that rotates as one block, or launches
 * MorceauDeCime pieces at once. Each frame, DessinerArbres finishes those rotations by turning
 * their stored cells into pieces, moves every piece under gravity, and leaves TasDeFeuilles
 * entries in TasPoses. DessinerTas draws and prunes those entries, and OublierArbres disposes
 * every texture and empties the shared lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    // Le pied de pierre posé sur le sol (96×128, ancré en bas-centre en jeu).
    private const string ImagePiedKi1 = "casse_pied_ki_1.png";
    /// <summary>
    /// PoserLePied alternates between the two stand images by position parity, so neighbouring feet
    /// differ.
    /// </summary>
    private const string ImagePiedKi2 = "casse_pied_ki_2.png";
    private const string ImagePiedCorps = "casse_pied_corps.png";
    private const string ImagePiedCorpsGauche = "casse_pied_corps_g.png";
    /// <summary>
    /// Trunk strips are drawn only for felled feet; the _g variants are used when the fall
    /// direction is negative.
    /// </summary>
    private const string ImageTroncsSains = "casse_troncs_sains.png";
    private const string ImageTroncsSainsGauche = "casse_troncs_sains_g.png";
    private const int PiedImageX = 47; // pied posé dans l'image 96×128, depuis le coin haut-gauche
    private const int PiedImageY = 109; // ligne du sol dans l'image
    private const int CoupeDuTronc = 64; // on coupe le tronc là : au-dessus, le bois part avec le feuillage

    private const int HautDeSouche = 26; // la souche gardée en jeu
    private const float GraviteDesCimes = 520f; // chute des morceaux de cime, px/s²
    private static long _cimesA; // millisecondes du dernier tour de boucle (dt des chutes)
    private const int DureeDeBascule = 600;  // ms pour le basculement
    private const float AngleDeBascule = 80f; // angle final du basculement, en degrés
    private const double EclairDuree = 0.15;

    private static Intersect.Framework.Core.GameObjects.Casse.CasseDonnees? _donnees;

    private static int _chargement;

    private static bool _desaccordSignale;
    private const float PoussiereDesRochers = 0.16f;

    private static Bande[]? _bandes;

    private static IGameTexture? _haloChaud;

    private static IGameTexture? _haloBlanc;

    private static IGameTexture[]? _bouffeesFeu;

    private static IGameTexture[]? _bouffeesFroid;

    private static IGameTexture[]? _bouffeesPoussiere;

    private const string ImageArbreCalcine = "casse_arbre_calcine.png";
    private const string ImageTroncsCalcines = "casse_troncs_calcines.png";
    private const string ImageFeuillesCalcinees = "casse_feuilles_calcinees.png";

    private const string ImageTerreBrulee = "casse_terre_brulee.png";

    private const float PiedProche = 16f;

    private static MapInstance? _derniereCarte;

    private const float Gravite = 600f;
    private const int RebondMs = 160;
    private const int EffacementMs = 420;

    private const int LueursMax = 48;

    private static int sProchainDebout;

    private static int sDerniereRangee;
    private static long _prochainePurge;

    private const int RefaitesParImage = 3;

    private const int RefaitesApresUnCoup = 40;

    private static long _image;

    private static int _refaitesCetteImage;
    private const float AtterrissageTemps = 0.45f;

    private static long _presseJusqua;

    private const float TraceFonduMs = 20000f; // le trait s'efface en vingt secondes

    internal const float CimeRx = 46f;
    internal const float CimeRy = 48f;
    /// <summary>
    /// Used as the height above the foot where leaf bursts start, and in DessinerArbres as the
    /// offset taken from a cell's distance to the pivot when spreading toppled pieces.
    /// </summary>
    internal const float CimeHaut = 50f;

    private const float DemiTranchee = 40f;

    /// <summary>
    /// Incremented before each texture creation, so every generated texture name is unique, even
    /// for repeated hits on the same object and part.
    /// </summary>
    private static long _fabriquees;

    /// <summary>
    /// Adds the decor for one tree foot. When tombe is 0 the tree stands and only the stone image
    /// is added. When tombe is nonzero its sign picks the right-facing (positive) or left-facing
    /// (negative) trunk strip and body image. Every call passes the foot's y along with the image
    /// position.
    /// </summary>
    private static void PoserLePied(List<Decor> decors, string basse, bool range, int x, int y, sbyte tombe)
    {
        if (tombe == 0)
        {
            // Example: x=100, y=50 gives 2+1=3, which is odd, so ImagePiedKi2 is used.
            var image = ((x / 47 + y / 48) & 1) == 0 ? ImagePiedKi1 : ImagePiedKi2;
            // Subtracting PiedImageX and PiedImageY puts the image's ground point (47,109) exactly
            // on (x,y).
            AjouterDecor(decors, image, basse, x - PiedImageX, y - PiedImageY, 0f, 0f, 96f, 128f, -1, range, y, false);
            return;
        }

        if (tombe > 0)
        {
            // The 96×64 strip extends to the right, with its left edge at x+6 and its top at y-51.
            AjouterDecor(decors, ImageTroncsSains, basse, x + 12 - 6, y - 1 - 50, 0f, 0f, 96f, 64f, -1, range, y, false);
        }
        else
        {
            // Mirror case: the left edge sits at x-101, so the strip extends to the left of the
            // foot.
            AjouterDecor(decors, ImageTroncsSainsGauche, basse, x - 12 - 89, y - 1 - 50, 0f, 0f, 96f, 64f, -1, range, y, false);
        }

        AjouterDecor(decors, tombe > 0 ? ImagePiedCorps : ImagePiedCorpsGauche, basse, x - PiedImageX, y - PiedImageY, 0f, 0f, 96f, 128f, -1, range, y, false);
    }

    /// <summary>
    /// Returns false when the hit cannot be handled here: no renderer, a kind other than the two
    /// tree kinds, a part index out of range, no forest, no foot, or a pixel buffer that is too
    /// short. Returns true once handled, including cases where it deliberately animates nothing.
    /// </summary>
    private static bool EmporterArbre(MapInstance carte, CasseCarte reperee, CasseCoupPacket paquet, CasseObjet o, long maintenant)
    {
        var renderer = Graphics.Renderer;
        if (renderer is null || o.Genre is not (CasseGenre.Arbre or CasseGenre.GrandArbre))
        {
            return false;
        }

        if (paquet.Partie < 0 || paquet.Partie >= o.Parties.Length)
        {
            return false;
        }

        var foret = ForetGardee(carte, paquet.Objet, o);
        if (foret == null)
        {
            return false;
        }

        var (partieX, partieY) = o.Parties[paquet.Partie];
        if (foret.PiedDe(partieX, partieY) is not { } pied)
        {
            return false;
        }

        var motif = foret.Motif;
        var arbre = foret.Arbre;
        var largeur = motif.ArbreL;
        var hauteur = motif.ArbreH;
        // The buffer holds 4 bytes per pixel, so a 96×128 pattern needs at least 49,152 bytes.
        if (arbre.Length < largeur * hauteur * 4)
        {
            return false;
        }

        // Top-left corner of the tree box in map pixels: the foot position minus the pattern's own
        // foot offset.
        var boiteX = pied.Item1 - motif.Pied.Item1;
        var boiteY = pied.Item2 - motif.Pied.Item2;
        float mondeX = carte.X + boiteX;
        float mondeY = carte.Y + boiteY;
        var vue = Graphics.WorldViewport;
        // Beyond a 200 px margin around the view, or with more than 160 pieces already in flight,
        // the hit counts as handled but nothing is animated.
        if (mondeX + largeur < vue.Left - 200f || mondeX > vue.Right + 200f ||
            mondeY + hauteur < vue.Top - 200f || mondeY > vue.Bottom + 200f || Cimes.Count > 160)
        {
            return true;
        }

        // Les arbres encore debout qui passent devant celui-ci gardent leurs pixels.
        var rang = Array.FindIndex(foret.Arbres, t => t.Item1 == boiteX && t.Item2 == boiteY);
        var devant = new List<(int X, int Y)>();
        for (var n = 0; n < rang; n++)
        {
            var (autreX, autreY) = foret.Arbres[n];
            // Only overlapping boxes matter. Such a tree counts while its Etat entry is below 2 or
            // when it has no entry.
            if (Math.Abs(autreX - boiteX) < largeur && Math.Abs(autreY - boiteY) < hauteur)
            {
                if (n >= foret.Etat.Length || foret.Etat[n] < 2f)
                {
                    devant.Add((autreX, autreY));
                }
            }
        }

        // Reports whether pixel (px,py) of this tree lands on an opaque pixel (alpha ≥128) of a
        // tree in front. It reuses the same pattern buffer, shifted by the difference between the
        // two boxes. Covered pixels stay out of every piece.
        bool Cache(int px, int py)
        {
            foreach (var (autreX, autreY) in devant)
            {
                var lx = px + boiteX - autreX;
                var ly = py + boiteY - autreY;
                if (lx >= 0 && lx < largeur && ly >= 0 && ly < hauteur && arbre[(ly * largeur + lx) * 4 + 3] >= 128)
                {
                    return true;
                }
            }

            return false;
        }

        // One bucket per crown seed; each bucket keeps flat pixel indices py*largeur+px.
        var groupes = new List<int>[GermesDeCime.Length];
        for (var g = 0; g < groupes.Length; g++)
        {
            groupes[g] = new List<int>();
        }

        for (var py = 0; py < hauteur; py++)
        {
            for (var px = 0; px < largeur; px++)
            {
                var i = (py * largeur + px) * 4;
                if (arbre[i + 3] < 128)
                {
                    continue;
                }

                // A pixel counts as leaf when its green exceeds its red by more than 10. Wood
                // below row CoupeDuTronc stays behind as the stump.
                var feuille = arbre[i + 1] > arbre[i] + 10;
                if (!feuille && py > CoupeDuTronc)
                {
                    continue;
                }

                if (Cache(px, py))
                {
                    continue;
                }

                // Assigns the pixel to the nearest seed by squared distance, with ties going to
                // the lower seed index. This splits the crown into cells around the seeds.
                var plusProche = 0;
                var distanceMin = int.MaxValue;
                for (var g = 0; g < GermesDeCime.Length; g++)
                {
                    var ex = px - GermesDeCime[g].Item1;
                    var ey = py - GermesDeCime[g].Item2;
                    var distance = ex * ex + ey * ey;
                    if (distance < distanceMin)
                    {
                        distanceMin = distance;
                        plusProche = g;
                    }
                }

                groupes[plusProche].Add(py * largeur + px);
            }
        }

        // Couche 0 selects the burning path. Any other value topples the tree, and the sign of
        // Couche gives the side it falls to.
        var brule = paquet.Couche == 0;
        // Seeded from the packet, so the same seed yields the same sequence of throws.
        var hasard = new Random(paquet.Graine);

        float Entre(float min, float max)
        {
            return min + (float)hasard.NextDouble() * (max - min);
        }

        var pieces = new List<(IGameTexture Vert, IGameTexture? Brule, int L, int H, float Cx, float Cy)>();
        foreach (var groupe in groupes)
        {
            // Cells under 12 pixels get no piece of their own. On the toppling path they still
            // appear inside the whole-tree block.
            if (groupe.Count < 12)
            {
                continue;
            }

            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = 0;
            var maxY = 0;
            foreach (var index in groupe)
            {
                minX = Math.Min(minX, index % largeur);
                maxX = Math.Max(maxX, index % largeur);
                minY = Math.Min(minY, index / largeur);
                maxY = Math.Max(maxY, index / largeur);
            }

            var largeurPiece = maxX - minX + 1;
            var hauteurPiece = maxY - minY + 1;
            // Each piece is cropped to its cell's bounding box. Pixels of the box that are not in
            // the cell stay zero, which makes them transparent.
            var pixels = new byte[largeurPiece * hauteurPiece * 4];
            var pixelsBrules = brule ? new byte[largeurPiece * hauteurPiece * 4] : null;
            foreach (var index in groupe)
            {
                var x = index % largeur;
                var y = index / largeur;
                var dest = ((y - minY) * largeurPiece + x - minX) * 4;
                Array.Copy(arbre, index * 4, pixels, dest, 4);
                if (pixelsBrules == null)
                {
                    continue;
                }

                // Brightness uses weights 0.3/0.59/0.11, is stretched away from 0.42 by a factor
                // of 1.8, then clamped. Example: grey 128 gives about 0.568, which becomes red 53,
                // green 35 and blue 27 below.
                var clarte = Math.Clamp(
                    ((0.3f * arbre[index * 4] + 0.59f * arbre[index * 4 + 1] + 0.11f * arbre[index * 4 + 2]) / 255f - 0.42f) * 1.8f + 0.42f,
                    0f,
                    1f
                );
                // Hash values 0–1 (mod 100) give a bright ember colour, 2–3 a dark red, and the
                // rest a charred tint scaled by brightness. The hash is keyed on the foot plus the
                // pixel offset, so the pattern repeats for the same tree.
                var tirage = Hache(pied.Item1 + x, pied.Item2 + y, 613) % 100u;
                if (tirage < 2u)
                {
                    pixelsBrules[dest] = 255;
                    pixelsBrules[dest + 1] = 150;
                    pixelsBrules[dest + 2] = 50;
                }
                else if (tirage < 4u)
                {
                    pixelsBrules[dest] = 170;
                    pixelsBrules[dest + 1] = 52;
                    pixelsBrules[dest + 2] = 14;
                }
                else
                {
                    pixelsBrules[dest] = (byte)(18f + 62f * clarte);
                    pixelsBrules[dest + 1] = (byte)(13f + 40f * clarte);
                    pixelsBrules[dest + 2] = (byte)(12f + 28f * clarte);
                }

                // Burnt pixels are fully opaque. The source alpha was already at least 128.
                pixelsBrules[dest + 3] = 255;
            }

            var nom = $"casse/cime/{reperee.Id}/{paquet.Objet}/{paquet.Partie}/{++_fabriquees}";
            var vert = renderer.CreateTextureFromPixels(nom, largeurPiece, hauteurPiece, pixels, null);
            // If the renderer cannot create a texture, that cell is skipped, along with its burnt
            // twin.
            if (vert is null)
            {
                continue;
            }

            var calcine = pixelsBrules == null
                ? null
                : renderer.CreateTextureFromPixels(nom + "/brule", largeurPiece, hauteurPiece, pixelsBrules, null);
            // The last two values give the piece centre within the tree box.
            pieces.Add((vert, calcine, largeurPiece, hauteurPiece, minX + largeurPiece / 2f, minY + hauteurPiece / 2f));
        }

        // No cell survived, so the hit is treated as handled without any animation.
        if (pieces.Count == 0)
        {
            return true;
        }

        float piedX = carte.X + pied.Item1;
        float piedY = carte.Y + pied.Item2;
        var secondes = Secondes(maintenant);

        // Toppling path: every grouped pixel is copied into one full-size block that rotates about
        // a pivot HautDeSouche above the foot. The pieces are stored to take over when the
        // rotation ends.
        if (!brule)
        {
            var bloc = new byte[largeur * hauteur * 4];
            foreach (var groupe in groupes)
            {
                foreach (var index in groupe)
                {
                    Array.Copy(arbre, index * 4, bloc, index * 4, 4);
                }
            }

            // Depart lies 90 ms ahead; during that lead DessinerArbres slides the block. Sol sits
            // 3 px below the foot and serves as the landing line for the cells.
            var bascule = new ArbreQuiBascule
            {
                Bloc = renderer.CreateTextureFromPixels(
                    $"casse/cime/{reperee.Id}/{paquet.Objet}/{paquet.Partie}/bloc/{++_fabriquees}",
                    largeur,
                    hauteur,
                    bloc,
                    null
                ),
                L = largeur,
                H = hauteur,
                Sens = paquet.Couche > 0 ? 1 : -1,
                X0 = mondeX,
                Y0 = mondeY,
                PivotX = piedX,
                PivotY = piedY - HautDeSouche,
                Sol = piedY + 3f,
                Depart = maintenant + 90,
                Carte = carte.Id,
                Objet = paquet.Objet,
                Partie = paquet.Partie,
                Graine = paquet.Graine,
            };
            foreach (var (vert, _, largeurPiece, hauteurPiece, centreX, centreY) in pieces)
            {
                // Only green textures exist on this path, because pixelsBrules is null when Couche
                // is not 0.
                bascule.Cellules.Add((vert, largeurPiece, hauteurPiece, centreX, centreY));
            }

            Bascules.Add(bascule);
            Gerbes.Add(new Gerbe(GenreDeGerbe.Eclats, piedX, piedY - HautDeSouche, secondes, paquet.Graine + 2, 196, 150, 96));
            return true;
        }

        // Burning path: the pieces are sorted by their projection onto (Dx,Dy) measured from the
        // foot, lowest first. The piece with the largest projection is marked Retombe and thrown
        // more softly.
        var dirX = paquet.Dx;
        var dirY = paquet.Dy;
        // When the direction is near zero, pieces are pushed outward by their offset from the foot
        // horizontally and from row 33 vertically.
        var sansDirection = MathF.Abs(dirX) + MathF.Abs(dirY) < 0.01f;
        var ordre = Enumerable.Range(0, pieces.Count)
            .OrderBy(i => (pieces[i].Cx - motif.Pied.Item1) * dirX + (pieces[i].Cy - motif.Pied.Item2) * dirY)
            .ToList();
        var derniere = ordre[ordre.Count - 1];
        for (var position = 0; position < ordre.Count; position++)
        {
            var indice = ordre[position];
            var (vert, calcine, largeurPiece, hauteurPiece, centreX, centreY) = pieces[indice];
            var retombe = indice == derniere;
            var elan = retombe ? Entre(50f, 175f) : Entre(250f, 400f);
            var travers = retombe ? Entre(-70f, 70f) : Entre(-90f, 90f);
            var ecartX = centreX - motif.Pied.Item1;
            var ecartY = centreY - 33f;
            // Pieces start 61 ms after now, then 12 ms apart: position 4 starts at now+109.
            var depart = maintenant + 55 + 6 + position * 12;
            // Velocity combines a push along the hit direction, a sideways part perpendicular to
            // it, and a spread by horizontal offset from the foot. Y starts on the foot line while
            // Z carries the height, and the piece is drawn at Y-Z.
            Cimes.Add(
                new MorceauDeCime
                {
                    Vert = vert,
                    Brule = calcine,
                    L = largeurPiece,
                    H = hauteurPiece,
                    ReposX = mondeX + centreX,
                    ReposY = mondeY + centreY,
                    ReculX = dirX * 2f,
                    ReculY = dirY * 2f,
                    X = mondeX + centreX + dirX * 2f,
                    Y = piedY + dirY * 2f,
                    Z = motif.Pied.Item2 - centreY,
                    Vx = dirX * elan - dirY * travers + ecartX * (retombe ? 0.4f : 1.4f) + (sansDirection ? ecartX * 3f : 0f),
                    Vy = dirY * elan + dirX * travers * 0.6f + (sansDirection ? ecartY * 2f : 0f),
                    Vz = retombe ? Entre(40f, 90f) : Entre(60f, 150f),
                    Tour = Entre(230f, 570f) * (hasard.Next(2) == 0 ? -1 : 1),
                    Depart = depart,
                    FinA = depart + (long)Entre(230f, 360f),
                    Ki = true,
                    Retombe = retombe,
                    Carte = carte.Id,
                    Objet = paquet.Objet,
                    Partie = paquet.Partie,
                    Graine = paquet.Graine + indice,
                }
            );
        }

        // These chips are darker than the toppling path's (96,62,34 against 196,150,96).
        Gerbes.Add(new Gerbe(GenreDeGerbe.Eclats, piedX, piedY - HautDeSouche, secondes, paquet.Graine + 2, 96, 62, 34));
        Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, piedX, piedY - CimeHaut, secondes, paquet.Graine, 0, 0, 0));
        EtincellesDesCoups.Add(new Etincelles(piedX, piedY - HautDeSouche - 2f, paquet.Graine + 4, 9, secondes, secondes + 0.7));
        return true;
    }

    /// <summary>
    /// Draws the texture centred on (cx,cy), with the top-left corner rounded to whole pixels,
    /// rotated by angle in the degrees used by Tourner.
    /// </summary>
    private static void DessinerCime(IGameTexture texture, int l, int h, float cx, float cy, float angle, Color couleur)
    {
        Graphics.DrawGameTexture(
            texture,
            new FloatRect(0f, 0f, l, h),
            new FloatRect(MathF.Round(cx - l / 2f), MathF.Round(cy - h / 2f), l, h),
            couleur,
            null,
            GameBlendModes.None,
            null,
            angle,
            false
        );
    }

    /// <summary>
    /// Rotates a point about a pivot. Example: (10,0) about (0,0) by 90° gives about (0,10); with y
    /// pointing down on screen, that is a clockwise turn.
    /// </summary>
    private static (float X, float Y) Tourner(float x, float y, float pivotX, float pivotY, float degres)
    {
        var radians = degres * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        var ex = x - pivotX;
        var ey = y - pivotY;
        return (pivotX + ex * cos - ey * sin, pivotY + ex * sin + ey * cos);
    }

    /// <summary>
    /// Advances and draws the rotating blocks first, then every piece, including cells released by
    /// a rotation that finished this frame.
    /// </summary>
    private static void DessinerArbres(long maintenant)
    {
        // The step in seconds is capped at 50 ms, so a stall, or the first call when _cimesA is
        // still zero, cannot fling pieces far. The timestamp is updated even when nothing is in
        // flight.
        var pas = Math.Clamp((maintenant - _cimesA) / 1000f, 0f, 0.05f);
        _cimesA = maintenant;
        if (Bascules.Count == 0 && Cimes.Count == 0)
        {
            return;
        }

        var secondes = Secondes(maintenant);
        // Iterates backwards so that RemoveAt skips no entry.
        for (var c = Bascules.Count - 1; c >= 0; c--)
        {
            var bascule = Bascules[c];
            if (bascule.Bloc is null)
            {
                Bascules.RemoveAt(c);
                continue;
            }

            var ecoule = maintenant - bascule.Depart;
            if (ecoule < DureeDeBascule)
            {
                // The angle grows as (t/600)^2.2, slowly at first: at 300 ms it is 80×0.218, about
                // 17.4°.
                var angle = ecoule <= 0 ? 0f : bascule.Sens * AngleDeBascule * MathF.Pow(ecoule / 600f, 2.2f);
                // From 90 ms before Depart until Depart, the block and its pivot slide from 0 to 3
                // px toward Sens; at ecoule -45 the slide is 1.5 px.
                var recul = ecoule <= 0
                    ? bascule.Sens * 3f * Math.Clamp((ecoule + 90) / 90f, 0f, 1f)
                    : bascule.Sens * 3f;
                var (cx, cy) = Tourner(
                    bascule.X0 + bascule.L / 2f + recul,
                    bascule.Y0 + bascule.H / 2f,
                    bascule.PivotX + recul,
                    bascule.PivotY,
                    angle
                );
                DessinerCime(bascule.Bloc, bascule.L, bascule.H, cx, cy, angle, Color.White);
                continue;
            }

            // Once the rotation ends, each stored cell becomes a piece placed where the final 80°
            // rotation puts it. Reseeding with Graine keeps their throws repeatable.
            var hasard = new Random(bascule.Graine);

            float Entre(float min, float max)
            {
                return min + (float)hasard.NextDouble() * (max - min);
            }

            var angleFinal = bascule.Sens * AngleDeBascule;
            foreach (var (texture, l, h, cellX, cellY) in bascule.Cellules)
            {
                var (x, y) = Tourner(bascule.X0 + cellX, bascule.Y0 + cellY, bascule.PivotX, bascule.PivotY, angleFinal);
                // A cell above the ground line keeps its height over Sol as Z. A cell rotated
                // below the line is clamped to Sol with Z at zero.
                Cimes.Add(
                    new MorceauDeCime
                    {
                        Vert = texture,
                        L = l,
                        H = h,
                        X = x,
                        Y = MathF.Max(bascule.Sol, y),
                        Z = MathF.Max(0f, bascule.Sol - y),
                        Vx = bascule.Sens * Entre(30f, 100f) + (x - bascule.PivotX - bascule.Sens * CimeHaut) * 0.7f,
                        Vy = Entre(-22f, 30f),
                        Vz = Entre(40f, 110f),
                        Angle = angleFinal,
                        Tour = Entre(-125f, 125f),
                        Depart = maintenant,
                        Carte = bascule.Carte,
                        Objet = bascule.Objet,
                        Partie = bascule.Partie,
                        Graine = bascule.Graine + l,
                    }
                );
            }

            // Three leaf bursts are spaced 24 px apart on the fall side, starting 30 px from the
            // pivot.
            for (var v = 0; v < 3; v++)
            {
                Gerbes.Add(
                    new Gerbe(
                        GenreDeGerbe.Feuilles,
                        bascule.PivotX + bascule.Sens * (30 + v * 24),
                        bascule.Sol - 12f,
                        secondes,
                        bascule.Graine + v * 3,
                        0,
                        0,
                        0
                    )
                );
            }

            Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, bascule.PivotX + bascule.Sens * 54, bascule.Sol, secondes, bascule.Graine + 11, 0, 0, 0));
            Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, bascule.PivotX + bascule.Sens * 22, bascule.Sol, secondes, bascule.Graine + 12, 0, 0, 0));

            // Shakes the screen only when the player's position, scaled by Case, is within 700 px
            // horizontally and 500 px vertically of the pivot.
            var moi = Globals.Me;
            if (moi != null)
            {
                var carteMoi = MapInstance.Get(moi.MapId);
                if (carteMoi is not null &&
                    MathF.Abs(carteMoi.X + moi.X * Case - bascule.PivotX) < 700f &&
                    MathF.Abs(carteMoi.Y + moi.Y * Case - bascule.PivotY) < 500f)
                {
                    CombatFeedback.StartShake(2.5f, 180, 0f, 0f);
                }
            }

            // Only the block is disposed here. The cell textures now belong to the pieces, which
            // dispose them when they fade.
            bascule.Bloc.Dispose();
            Bascules.RemoveAt(c);
        }

        for (var w = Cimes.Count - 1; w >= 0; w--)
        {
            var morceau = Cimes[w];
            if (morceau.Vert is null)
            {
                Cimes.RemoveAt(w);
                continue;
            }

            // Before its start time a piece is drawn still, at rest plus its small recoil, so the
            // tree looks whole until the pieces leave.
            if (maintenant < morceau.Depart)
            {
                DessinerCime(
                    morceau.Vert,
                    morceau.L,
                    morceau.H,
                    morceau.ReposX + morceau.ReculX,
                    morceau.ReposY + morceau.ReculY,
                    0f,
                    Color.White
                );
                continue;
            }

            // Three states: settled pieces fade over 360 ms, ended pieces over 90 ms, and flying
            // pieces move.
            var opacite = 1f;
            if (morceau.PoseA > 0)
            {
                opacite = 1f - (maintenant - morceau.PoseA) / 360f;
                // 60 ms after landing, a single leaf burst is emitted; Defait prevents a second
                // one.
                if (!morceau.Defait && maintenant - morceau.PoseA > 60)
                {
                    morceau.Defait = true;
                    Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, morceau.X, morceau.Y - 6f, secondes, morceau.Graine, 0, 0, 0));
                }
            }
            else if (morceau.FiniA > 0)
            {
                opacite = 1f - (maintenant - morceau.FiniA) / 90f;
            }
            else
            {
                morceau.X += morceau.Vx * pas;
                morceau.Y += morceau.Vy * pas;
                morceau.Z += morceau.Vz * pas;
                morceau.Vz -= GraviteDesCimes * pas;
                morceau.Angle += morceau.Tour * pas;
                // Pieces flagged Ki that are not Retombe end in mid-air at FinA with sparks and
                // smoke, then take the 90 ms fade.
                if (morceau.Ki && !morceau.Retombe && maintenant >= morceau.FinA)
                {
                    morceau.FiniA = maintenant;
                    EtincellesDesCoups.Add(new Etincelles(morceau.X, morceau.Y - morceau.Z, morceau.Graine, 6, secondes, secondes + 0.55));
                    FumeesDesCoups.Add(new Fumee(morceau.X, morceau.Y - morceau.Z, morceau.Graine + 1, 0.3f, secondes, secondes + 0.5, secondes + 3d));
                }
                else if (morceau.Z <= 0f)
                {
                    // Landing: Ki pieces vanish at once and leave a pile, capped at 80, stored
                    // relative to the map so DessinerTas can place it from carte.X and carte.Y.
                    // Other pieces bounce once if they fall faster than 90 px/s, keeping 28% of
                    // that speed; otherwise they settle.
                    morceau.Z = 0f;
                    if (morceau.Ki)
                    {
                        var carteMorceau = MapInstance.Get(morceau.Carte);
                        if (carteMorceau is not null && TasPoses.Count < 80)
                        {
                            TasPoses.Add(
                                new TasDeFeuilles
                                {
                                    Carte = morceau.Carte,
                                    X = morceau.X - carteMorceau.X,
                                    Y = morceau.Y - carteMorceau.Y,
                                    Ne = maintenant,
                                    Objet = morceau.Objet,
                                    Partie = morceau.Partie,
                                }
                            );
                        }

                        Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, morceau.X, morceau.Y, secondes, morceau.Graine, 0, 0, 0));
                        EtincellesDesCoups.Add(new Etincelles(morceau.X, morceau.Y - 6f, morceau.Graine + 2, 8, secondes, secondes + 1.6));
                        FumeesDesCoups.Add(new Fumee(morceau.X, morceau.Y - 10f, morceau.Graine + 3, 0.35f, secondes, secondes + 2.4, secondes + 7d));
                        opacite = 0f;
                    }
                    else if (!morceau.Rebondi && MathF.Abs(morceau.Vz) > 90f)
                    {
                        morceau.Rebondi = true;
                        morceau.Vz = -morceau.Vz * 0.28f;
                        morceau.Vx *= 0.5f;
                        morceau.Vy *= 0.5f;
                        morceau.Tour *= 0.4f;
                    }
                    else
                    {
                        morceau.PoseA = maintenant;
                    }
                }
            }

            // A fully faded piece disposes both of its textures before removal.
            if (opacite <= 0f)
            {
                morceau.Vert.Dispose();
                morceau.Brule?.Dispose();
                Cimes.RemoveAt(w);
                continue;
            }

            var age = maintenant - morceau.Depart;
            // Ki pieces show green for 70 ms, a warm tint from 70 to 170 ms, then the burnt
            // texture if one exists.
            var texture = morceau.Ki && morceau.Brule is not null && age >= 170 ? morceau.Brule : morceau.Vert;
            var teinte = morceau.Ki && age >= 70 && age < 170 ? new Color(255, 200, 150, 90) : Color.White;
            DessinerCime(texture, morceau.L, morceau.H, morceau.X, morceau.Y - morceau.Z, morceau.Angle, Teinte(teinte, opacite));
        }
    }

    /// <summary>
    /// Draws only the piles on this map. A pile is kept while its age is at most the lifetime plus
    /// 1500 ms and its object part is still Calcinee; the lifetime is never below 30 s.
    /// </summary>
    internal static void DessinerTas(MapInstance carte)
    {
        if (TasPoses.Count == 0)
        {
            return;
        }

        var maintenant = Intersect.Framework.Core.Timing.Global.Milliseconds;
        var vie = Math.Max(30, Reglages.TracesVieSecondes) * 1000L;
        IGameTexture? texture = null;
        for (var d = TasPoses.Count - 1; d >= 0; d--)
        {
            var tas = TasPoses[d];
            if (tas.Carte != carte.Id)
            {
                continue;
            }

            var age = maintenant - tas.Ne;
            var garde = false;
            if (age <= vie + 1500)
            {
                var etat = EtatDe(tas.Carte, tas.Objet, tas.Partie);
                garde = etat != null && etat.Etat == CasseEtat.Calcinee;
            }

            if (!garde)
            {
                TasPoses.RemoveAt(d);
                continue;
            }

            // The texture is loaded once per call, and only when some pile survives. If it is
            // missing, the remaining piles are left undrawn and unpruned this frame.
            texture ??= GameContentManager.Current.GetTexture(TextureType.Image, ImageFeuillesCalcinees);
            if (texture is null)
            {
                return;
            }

            // Fades in over 80 ms and out over the last 1500 ms. With vie at 30,000 ms, the
            // opacity at age 30,750 ms is 0.5.
            var opacite = Math.Clamp(age / 80f, 0f, 1f) * Math.Clamp((vie + 1500 - age) / 1500f, 0f, 1f);
            Graphics.DrawGameTexture(
                texture,
                new FloatRect(0f, 0f, texture.Width, texture.Height),
                new FloatRect(MathF.Round(carte.X + tas.X - 32f), MathF.Round(carte.Y + tas.Y - 26f), texture.Width, texture.Height),
                Teinte(Color.White, opacite),
                null,
                GameBlendModes.Add,
                null,
                0f,
                false
            );
        }
    }

    /// <summary>
    /// Disposes every piece texture, every pending block and its cell textures, then empties the
    /// three lists.
    /// </summary>
    private static void OublierArbres()
    {
        foreach (var morceau in Cimes)
        {
            morceau.Vert?.Dispose();
            morceau.Brule?.Dispose();
        }

        foreach (var bascule in Bascules)
        {
            bascule.Bloc?.Dispose();
            foreach (var (texture, _, _, _, _) in bascule.Cellules)
            {
                texture.Dispose();
            }
        }

        Cimes.Clear();
        Bascules.Clear();
        TasPoses.Clear();
    }

    /// <summary>
    /// Example: (100,110,90) counts as greenish, while (100,105,90) does not, since green must beat
    /// red by more than 8.
    /// </summary>
    private static bool Verdatre(byte r, byte g, byte b)
    {
        return g > r + 8 && g > b;
    }

    /// <summary>
    /// Searches a box 2×rayon+1 wide and rayon+1 tall around (px,py). Vertical offsets weigh nine
    /// times as much, which favours horizontal neighbours. The nearest usable pixel wins; with
    /// ecorce set, greenish pixels serve only as a fallback, and with no colour at all the input
    /// point is returned.
    /// </summary>
    private static (float X, float Y) Accrocher(MapInstance carte, CasseObjet o, float px, float py, int rayon, bool ecorce)
    {
        (float X, float Y)? meilleur = null;
        (float X, float Y)? meilleurVert = null;
        var distanceMin = float.MaxValue;
        var distanceMinVert = float.MaxValue;
        // Integer halving: rayon 5 scans rows -2 to 2 and columns -5 to 5.
        for (var ey = -rayon / 2; ey <= rayon / 2; ey++)
        {
            for (var ex = -rayon; ex <= rayon; ex++)
            {
                // Example: ex=3, ey=1 gives 9+9=18. Pruning uses only the non-green best, so once
                // one is found, farther green pixels are skipped.
                var distance = ex * ex + 9f * ey * ey;
                if (distance >= distanceMin)
                {
                    continue;
                }

                if (CouleurAu(carte, o, px + ex, py + ey) is not { } couleur)
                {
                    continue;
                }

                if (ecorce && Verdatre(couleur.Item1, couleur.Item2, couleur.Item3))
                {
                    if (distance < distanceMinVert)
                    {
                        distanceMinVert = distance;
                        meilleurVert = (px + ex, py + ey);
                    }
                }
                else
                {
                    distanceMin = distance;
                    meilleur = (px + ex, py + ey);
                }
            }
        }

        return meilleur ?? meilleurVert ?? (px, py);
    }
}
