/*
 * Draws a zoomable, draggable world map inside a GWEN control and turns mouse input into camera
 * moves, filter toggles and destination picks. Ouvrir loads the map data and textures and clears
 * the framing flag, so the first Render afterwards fits the whole map to the control. Every Render
 * then paints fixed layers, from the painted map up to the hover bubble. Most layers fade in or
 * out with the number of screen pixels one map cell spans, so the single zoom value decides what
 * is shown. The mouse handlers share the camera centre and zoom fields with Render, and Borner
 * keeps those fields inside the map. Cells the player has not visited are fogged, and their hover
 * bubble reveals only their zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.WorldMap;
using Intersect.Framework.Core.Timing;
using Intersect.GameObjects;
using GwenRenderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using GwenSkin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// La carte du monde : peinte dessous, le relief par-dessus, les lieux et les destinations par-dessus
/// encore. Un control GWEN qu'on fait glisser et qu'on agrandit à la molette, le point sous le curseur
/// restant en place.
/// </summary>
internal sealed class CarteMondeVue : Base
{
    private static readonly Color Ocean = new(255, 38, 94, 168);
    private static readonly Color Blanc = new(255, 255, 255, 255);
    private static readonly Color Creme = new(255, 255, 244, 220);
    private static readonly Color Or = new(255, 245, 190, 90);
    private static readonly Color Doux = new(255, 176, 186, 206);
    private static readonly Color Nuit = new(235, 13, 17, 25);
    private static readonly Color Filet = new(255, 44, 52, 70);
    private static readonly Color Eteint = new(120, 140, 145, 160);
    private static readonly Color Brume = new(236, 150, 158, 176);

    /// <summary>
    /// Upper zoom bound in screen pixels per world pixel, used by Borner and by the wheel. The
    /// lower bound is derived from the control size in Cadrer.
    /// </summary>
    private const float ZoomMax = 3f;

    // Des seuils sur la taille d'une carte en pixels d'écran, pas des zooms.
    private const float ZonesJusqua = 115f;
    private const float LieuxDe = ZonesJusqua;
    /// <summary>
    /// Where place names finish fading out and cell names finish fading in. With CartesDe at 230,
    /// both ramps run between 230 and 300 screen pixels per cell.
    /// </summary>
    private const float LieuxJusqua = 300f;
    private const float CartesDe = 230f;
    /// <summary>
    /// The relief overlay ramps from hidden at 210 to fully opaque at 320 pixels per cell. The same
    /// factor sets the alpha of the ocean patches over empty grid slots.
    /// </summary>
    private const float RenduDe = 210f;
    private const float RenduJusqua = 320f;

    /// <summary>
    /// Pin size in pixels. The height is also reused as the smaller medallion size, as the vertical
    /// offset of service and harvest rows, and as the horizontal offset of filter icons.
    /// </summary>
    private const int EpingleLargeur = 32;
    private const int EpingleHauteur = 26;
    /// <summary>
    /// Pins bob by up to this many pixels either way over a 1600 ms cycle.
    /// </summary>
    private const float FlotteAmplitude = 2.5f;
    private const float FlottePeriode = 1600f;

    /// <summary>
    /// Filter panel layout: width, row height, header height and margin. Both the drawing and the
    /// hit test in FiltreSous use these values, so clicks land on the drawn rows.
    /// </summary>
    private const int PanneauLargeur = 168;
    private const int PanneauLigne = 21;
    private const int PanneauTete = 24;
    private const int PanneauMarge = 8;

    /// <summary>
    /// Null until Ouvrir runs. While it is null, Render only shows the missing-map message and most
    /// helpers return early.
    /// </summary>
    private CarteMonde? _donnees;
    /// <summary>
    /// The painted base and the relief overlay. Without _peinte, Render stops after the ocean and
    /// the message; without _rendu, the relief layer and its ocean patches are skipped.
    /// </summary>
    private IGameTexture? _peinte;
    private IGameTexture? _rendu;
    private IGameTexture? _epingle;

    // Résolues à l'ouverture, pas à chaque image.
    private IGameTexture? _medaillons;
    private IGameTexture? _nuages;
    /// <summary>
    /// Camera centre in world pixels of the map image. Borner keeps it within 0..Largeur and
    /// 0..Hauteur.
    /// </summary>
    private float _camX;
    private float _camY;
    /// <summary>
    /// Screen pixels per world pixel. Cadrer overwrites both zoom values on the first frame after
    /// Ouvrir, so these initial values only matter before that frame.
    /// </summary>
    private float _zoom = 0.3f;
    private float _zoomMin = 0.1f;
    /// <summary>
    /// Cleared by Ouvrir so that the next Render refits the map to the control size.
    /// </summary>
    private bool _cadree;

    // Le glissement ne commence qu'une fois un seuil franchi, pour qu'un clic posé de travers ne
    // fasse pas un déplacement et ne rate pas une épingle.
    private Point? _appui;
    /// <summary>
    /// Camera centre at press time. A drag offsets from these values instead of adding up per-move
    /// deltas, so the map follows the exact mouse offset from the press point.
    /// </summary>
    private float _appuiCamX;
    private float _appuiCamY;
    /// <summary>
    /// Set once the press has moved more than 4 pixels. While it is set, the hover frame and bubble
    /// are hidden and the release does not pick a pin.
    /// </summary>
    private bool _glisse;

    /// <summary>
    /// Last cursor position in control-local coordinates. The hover frame, the bubble placement and
    /// the filter-panel test all read it.
    /// </summary>
    private Point _souris;
    /// <summary>
    /// Set on any move and cleared when the mouse leaves. Without it, the last cursor position
    /// would keep the hover frame and bubble on screen.
    /// </summary>
    private bool _survole;

    /// <summary>
    /// Teleport destinations supplied by the caller. Only those whose id has a point in the map
    /// data are drawn or hit-tested.
    /// </summary>
    public WorldMapDestination[] Destinations { get; set; } = [];

    /// <summary>
    /// Id of the destination that gets a gold halo under its pin.
    /// </summary>
    public string Choisie { get; set; } = string.Empty;

    /// <summary>
    /// Raised with the destination id when a left click without a drag lands on an unlocked pin.
    /// </summary>
    public event Action<string>? EpingleCliquee;

    public CarteMondeVue(Base parent) : base(parent, "CarteMondeVue")
    {
        // Needed for the control to receive the press, move, release and wheel callbacks below.
        MouseInputEnabled = true;
    }

    /// <summary>
    /// Reloads the map data and every texture on each call, and resets the framing and any press in
    /// progress. The filter table is static, so it keeps its state across calls.
    /// </summary>
    public void Ouvrir()
    {
        _donnees = CarteMonde.Charger();
        _peinte = GameContentManager.Current.GetTexture(TextureType.Image, "carte_monde_peinte.png");
        _rendu = GameContentManager.Current.GetTexture(TextureType.Image, "carte_monde_rendu.png");
        _epingle = GameContentManager.Current.GetTexture(TextureType.Image, "tp_worldmap.png");
        _medaillons = GameContentManager.Current.GetTexture(TextureType.Image, "carte_monde_lieux.png");
        _nuages = GameContentManager.Current.GetTexture(TextureType.Image, "carte_monde_nuages.png");
        _cadree = false;
        _appui = null;
        _glisse = false;
    }

    /// <summary>
    /// Moves the camera onto a destination's point without changing the zoom; unknown ids and an
    /// unloaded map are ignored. If called before the first Render after Ouvrir, Cadrer recentres
    /// the map on that frame and replaces this position.
    /// </summary>
    public void Centrer(string destinationId)
    {
        if (_donnees is not null && _donnees.Destinations.TryGetValue(destinationId, out var point))
        {
            _camX = point.Item1;
            _camY = point.Item2;
            Borner();
        }
    }

    /// <summary>
    /// Fits the whole map into the control with a 6% margin. Example: an 800 by 600 control and a
    /// 4000 by 2000 map give min(0.2, 0.3) * 0.94 = 0.188. With no size or no data it returns with
    /// _cadree still false, so the next frame tries again.
    /// </summary>
    private void Cadrer()
    {
        if (_donnees is null || Width <= 0 || Height <= 0)
        {
            return;
        }

        _zoomMin = MathF.Min(Width / (float)_donnees.Largeur, Height / (float)_donnees.Hauteur) * 0.94f;
        _zoom = _zoomMin;
        _camX = _donnees.Largeur / 2f;
        _camY = _donnees.Hauteur / 2f;
        _cadree = true;
    }

    /// <summary>
    /// Applied after every camera change. The zoom may go 10% below the fitted zoom, showing a band
    /// of ocean around the map. The centre may reach a map edge but not pass it, so at most half
    /// the control shows beyond the map.
    /// </summary>
    private void Borner()
    {
        if (_donnees is null)
        {
            return;
        }

        _zoom = System.Math.Clamp(_zoom, _zoomMin * 0.9f, ZoomMax);
        _camX = System.Math.Clamp(_camX, 0f, _donnees.Largeur);
        _camY = System.Math.Clamp(_camY, 0f, _donnees.Hauteur);
    }

    /// <summary>
    /// World-to-screen conversion: the camera centre maps to the control centre. Example: Width
    /// 800, _camX 1000, _zoom 0.5 and x 1200 give 400 + 200 * 0.5 = 500.
    /// </summary>
    private Point VersEcran(float x, float y)
    {
        return new Point((int)MathF.Round((Width / 2f) + ((x - _camX) * _zoom)), (int)MathF.Round((Height / 2f) + ((y - _camY) * _zoom)));
    }

    /// <summary>
    /// Inverse of VersEcran without rounding. The wheel relies on it to keep the point under the
    /// cursor fixed.
    /// </summary>
    private (float, float) VersMonde(Point ecran)
    {
        return (_camX + ((ecran.X - (Width / 2f)) / _zoom), _camY + ((ecran.Y - (Height / 2f)) / _zoom));
    }

    /// <summary>
    /// Linear ramp clamped to 0..1: 0 at or below de, 1 at or above a. Example: Lisse(95, 75, 115)
    /// = 0.5. Every fade in Render is built from it.
    /// </summary>
    private static float Lisse(float valeur, float de, float a) => System.Math.Clamp((valeur - de) / (a - de), 0f, 1f);

    // « Connue » pour une case : le jeu n'enregistre que les cases où le joueur a mis les pieds.
    private static bool Connue(CarteMonde.Case? carte) => carte is not null && Globals.VisitedMaps.Contains(carte.Id);

    /// <summary>
    /// Whether the cell under a world point has been visited. When CaseAu returns null, the point
    /// counts as unknown.
    /// </summary>
    private bool ConnueEn(float x, float y) => Connue(_donnees?.CaseAu(x, y));

    /// <summary>
    /// Tells whether a visible zone label of a known zone already shows this name, ignoring case,
    /// which would make a marker label a duplicate. The check only applies while the fade value
    /// passed in is above 0.02; below that, the label is always drawn.
    /// </summary>
    private bool DejaEcrit(string nom, float zones) => zones > 0.02f && _donnees is not null && _donnees.Zones.Any(zone => ZoneConnue(zone.Cle) && string.Equals(zone.Nom, nom, System.StringComparison.OrdinalIgnoreCase));

    // Une zone est connue dès qu'une de ses cases l'est.
    private bool ZoneConnue(string cle)
    {
        if (_donnees is null)
        {
            return false;
        }

        for (var x = 0; x < _donnees.Colonnes; x++)
        {
            for (var y = 0; y < _donnees.Rangees; y++)
            {
                var casePassee = _donnees.Grille[x, y];
                if (casePassee is not null && casePassee.Zone == cle && Connue(casePassee))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Parses a level range such as "10-15" into (10, 15). "8" gives (8, 8). A null, empty or
    /// non-numeric start falls back to 1, and a missing or bad end copies the start, so "abc-20"
    /// gives (1, 20).
    /// </summary>
    private static (int Mini, int Maxi) Tranche(string niveaux)
    {
        var parties = (niveaux ?? string.Empty).Split('-');
        var mini = parties.Length > 0 && int.TryParse(parties[0], out var premier) ? premier : 1;
        var maxi = parties.Length > 1 && int.TryParse(parties[1], out var second) ? second : mini;
        return (mini, maxi);
    }

    // La couleur d'une tranche de niveaux par rapport au niveau du joueur : gris quand il l'a
    // dépassée de plus de cinq.
    private static Color CouleurNiveau(int min, int max)
    {
        // Levels are checked from highest to lowest. Example with range 10-15: level 21 and up is
        // grey, 16 to 20 green, 9 to 15 yellow, 6 to 8 orange, and 5 or below red. A missing
        // player counts as level 1.
        var niveau = Globals.Me?.Level ?? 1;
        if (niveau > max + 5)
        {
            return new Color(255, 154, 163, 178);
        }

        if (niveau > max)
        {
            return new Color(255, 111, 212, 111);
        }

        if (niveau >= min - 1)
        {
            return new Color(255, 245, 208, 90);
        }

        if (niveau >= min - 4)
        {
            return new Color(255, 255, 154, 61);
        }

        return new Color(255, 255, 90, 82);
    }

    /// <summary>
    /// Looks up a destination's world point by id. Returns null when the data is not loaded or
    /// lacks the id, and every caller skips such destinations.
    /// </summary>
    private (float X, float Y)? PointDe(WorldMapDestination destination)
    {
        return _donnees is not null && _donnees.Destinations.TryGetValue(destination.Id, out var point) ? point : null;
    }

    protected override void Render(GwenSkin skin)
    {
        base.Render(skin);
        GwenRenderer renderer = skin.Renderer;

        // L'océan avant la carte, sur les bords où elle n'existe pas.
        Remplir(renderer, new Framework.GenericClasses.Rectangle(0, 0, Width, Height), Ocean);

        // Without data or the painted base, only the ocean and a centred message are drawn.
        if (_donnees is null || _peinte is null)
        {
            EntityPanel.GalvoriaHud.TextCenter(renderer, EntityPanel.GalvoriaHud.SmallFont, 11, Strings.WorldMap.Missing, 0, 0, Width, Height, Doux);
            return;
        }

        // First frame after Ouvrir: the map is fitted here because the control now has a size.
        if (!_cadree)
        {
            Cadrer();
        }

        // On-screen width of one map cell; every threshold below is in these pixels. Example: at
        // 260, etiquette is 0, zones is 1 * (1 - 30/70) ≈ 0.57, pres ≈ 0.43 and rendu = 50/110 ≈
        // 0.45.
        var carteEcran = _donnees.LargeurCarte * _zoom;
        // Alpha of zone names and their level lines: fully shown up to 75 pixels per cell and gone
        // at 115.
        var etiquette = 1f - Lisse(carteEcran, 75f, 115f);

        // Alpha of place names: fades in between 115 and 150, then back out between 230 and 300.
        var zones = Lisse(carteEcran, ZonesJusqua, 150f) * (1f - Lisse(carteEcran, CartesDe, LieuxJusqua));

        // Alpha of cell names, ramping between 230 and 300.
        var pres = Lisse(carteEcran, CartesDe, LieuxJusqua);
        var rendu = Lisse(carteEcran, RenduDe, RenduJusqua);

        // Screen position of the map's top-left corner. The base image is stretched from there to
        // the map size times the zoom.
        var origine = VersEcran(0, 0);
        var destination = new Framework.GenericClasses.Rectangle(origine.X, origine.Y, (int)MathF.Round(_donnees.Largeur * _zoom), (int)MathF.Round(_donnees.Hauteur * _zoom));
        EntityPanel.GalvoriaHud.Draw(renderer, _peinte, destination.X, destination.Y, destination.Width, destination.Height, Blanc);

        // Le relief par-dessus la peinte, de plus en plus opaque à mesure qu'on s'approche.
        if (rendu > 0.01f && _rendu is not null)
        {
            EntityPanel.GalvoriaHud.Draw(renderer, _rendu, destination.X, destination.Y, destination.Width, destination.Height, EntityPanel.GalvoriaHud.WithAlpha(Blanc, rendu));
        }

        // Grid slots with no cell are covered with ocean at the relief's alpha, so they fade in
        // together with the relief. The extra pixel on each side keeps neighbouring patches from
        // leaving seams after rounding.
        if (rendu > 0.01f && _rendu is not null)
        {
            // L'océan sur la place des cases absentes du document.
            for (var x = 0; x < _donnees.Colonnes; x++)
            {
                for (var y = 0; y < _donnees.Rangees; y++)
                {
                    if (_donnees.Grille[x, y] is not null)
                    {
                        continue;
                    }

                    var point = VersEcran(x * _donnees.LargeurCarte, y * _donnees.HauteurCarte);
                    Remplir(renderer, new Framework.GenericClasses.Rectangle(point.X, point.Y, (int)MathF.Ceiling(_donnees.LargeurCarte * _zoom) + 1, (int)MathF.Ceiling(_donnees.HauteurCarte * _zoom) + 1), EntityPanel.GalvoriaHud.WithAlpha(Ocean, rendu));
                }
            }
        }

        // The fog goes over both images but under every marker and label drawn after it.
        Brouillard(renderer);

        // The cell under the cursor is found only while hovering and not dragging. It gets a gold
        // frame now and its bubble at the very end.
        var pointe = _survole && !_glisse ? _donnees.CaseAu(VersMonde(_souris).Item1, VersMonde(_souris).Item2) : null;
        if (pointe is not null)
        {
            var en = VersEcran(pointe.X * _donnees.LargeurCarte, pointe.Y * _donnees.HauteurCarte);
            var taille = new Point((int)MathF.Round(_donnees.LargeurCarte * _zoom), (int)MathF.Round(_donnees.HauteurCarte * _zoom));
            Cadre(renderer, new Framework.GenericClasses.Rectangle(en.X, en.Y, taille.X, taille.Y), EntityPanel.GalvoriaHud.WithAlpha(Or, 0.9f));
        }

        // Labels are drawn before the markers, so medallions and pins cover any text they overlap.
        Etiquettes(renderer, etiquette, zones, pres);

        // Landmark labels use their own fade, which rises between 115 and 150 pixels per cell. It
        // is passed as their label alpha, and etiquette is passed as the value DejaEcrit tests.
        var reperesEtAutres = Lisse(carteEcran, 115f, 150f);
        Reperes(renderer, reperesEtAutres, etiquette);
        Petits(renderer, carteEcran);
        Objectifs(renderer);
        // Pins check for duplicate names against the zone-name fade.
        Epingles(renderer, etiquette);
        Joueur(renderer);

        // Dernier posé : la bulle de la case sous le curseur ne doit pas passer dessous.
        PanneauFiltres(renderer);

        // The bubble is skipped while the cursor is over the filter panel, where a click toggles a
        // filter instead of pointing at a cell.
        if (pointe is not null && !CadreFiltres().Contains(_souris.X, _souris.Y))
        {
            Bulle(renderer, pointe);
        }
    }

    // Le brouillard couvre les cases que le joueur n'a pas visitées : la silhouette de la case
    // quand elle en a une, sinon la brume et les nuages.
    private void Brouillard(GwenRenderer renderer)
    {
        if (_donnees is null)
        {
            return;
        }

        // Cell size in screen pixels, rounded up plus one, so neighbouring fog tiles overlap and
        // leave no gaps.
        var largeurEcran = (int)MathF.Ceiling(_donnees.LargeurCarte * _zoom) + 1;
        var hauteurEcran = (int)MathF.Ceiling(_donnees.HauteurCarte * _zoom) + 1;
        for (var x = 0; x < _donnees.Colonnes; x++)
        {
            for (var y = 0; y < _donnees.Rangees; y++)
            {
                var passee = _donnees.Grille[x, y];
                // Empty slots and visited cells get no fog.
                if (passee is null || Connue(passee))
                {
                    continue;
                }

                var point = VersEcran(x * _donnees.LargeurCarte, y * _donnees.HauteurCarte);
                // Cells lying wholly outside the control are skipped.
                if (point.X > Width || point.Y > Height || point.X + largeurEcran < 0 || point.Y + hauteurEcran < 0)
                {
                    continue;
                }

                // A silhouette image spans a block of Colonnes by Rangees cells starting at
                // Colonne, Rangee, and each cell draws only its share. Example: Colonne 4,
                // Colonnes 3 and x 5 give u from 1/3 to 2/3.
                var silhouette = _donnees.SilhouetteAu(x, y);
                if (silhouette is not null)
                {
                    var bas = GameContentManager.Current.GetTexture(TextureType.Image, silhouette.Image);
                    if (bas is not null)
                    {
                        // The right and bottom edges come from the next cell's screen position, so
                        // adjacent silhouette pieces meet exactly after rounding.
                        var finX = VersEcran((x + 1) * _donnees.LargeurCarte, 0).X;
                        var finY = VersEcran(0, (y + 1) * _donnees.HauteurCarte).Y;
                        var basX = (float)(x - silhouette.Colonne) / silhouette.Colonnes;
                        var basY = (float)(y - silhouette.Rangee) / silhouette.Rangees;
                        EntityPanel.GalvoriaHud.Draw(renderer, bas, point.X, point.Y, finX - point.X, finY - point.Y, Blanc, basX, basY, basX + (1f / silhouette.Colonnes), basY + (1f / silhouette.Rangees));
                        // A drawn silhouette replaces the mist and clouds. If its texture does not
                        // load, the cell falls through to them.
                        continue;
                    }
                }

                Remplir(renderer, new Framework.GenericClasses.Rectangle(point.X, point.Y, largeurEcran, hauteurEcran), Brume);
                if (_nuages is not null)
                {
                    // The cloud texture is split into 4 by 4 tiles, and the cell's coordinates
                    // modulo 4 pick one, so neighbouring cells differ. Example: x 6, y 1 takes u
                    // 0.5 to 0.75 and v 0.25 to 0.5.
                    var source = ((x & 3) * 0.25f, (y & 3) * 0.25f);
                    EntityPanel.GalvoriaHud.Draw(renderer, _nuages, point.X, point.Y, largeurEcran, hauteurEcran, Blanc, source.Item1, source.Item2, source.Item1 + 0.25f, source.Item2 + 0.25f);
                }
            }
        }
    }

    /// <summary>
    /// Draws landmark medallions on visited cells, with their names below. The medallion itself is
    /// always opaque; only the name fades, using the first number passed in.
    /// </summary>
    private void Reperes(GwenRenderer renderer, float etiquette, float zones)
    {
        if (_donnees is null || _medaillons is null)
        {
            return;
        }

        // Medallions are 26 pixels while a cell spans under 90 pixels, and 32 pixels otherwise.
        var marque = _zoom * _donnees.LargeurCarte < 90f ? EpingleHauteur : EpingleLargeur;
        var medaillonHauteur = _medaillons.Height;
        foreach (var repere in _donnees.Reperes)
        {
            // A filter key missing from the table counts as enabled here. Landmarks on unvisited
            // cells are never drawn.
            if (!Filtres.GetValueOrDefault(repere.Filtre, true) || !ConnueEn(repere.X, repere.Y))
            {
                continue;
            }

            var position = VersEcran(repere.X, repere.Y);
            // A 60-pixel margin lets markers that straddle the edge still draw.
            if (position.X < -60 || position.Y < -60 || position.X > Width + 60 || position.Y > Height + 60)
            {
                continue;
            }

            // The medallion texture is a horizontal strip of frames, each as wide as the texture
            // is tall, and Image picks the frame. Example: a 512 by 64 texture holds 8 frames, and
            // Image 3 uses u 0.375 to 0.5.
            EntityPanel.GalvoriaHud.Draw(renderer, _medaillons,
                position.X - (marque / 2), position.Y - (marque / 2), marque, marque,
                Blanc, (repere.Image * medaillonHauteur) / (float)_medaillons.Width, 0f, ((repere.Image + 1) * medaillonHauteur) / (float)_medaillons.Width, 1f);

            // Pas quand une zone connue a déjà écrit le même nom.
            if (!DejaEcrit(repere.Nom, zones))
            {
                // The name is placed 8 pixels below the medallion's bottom edge.
                Texte(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, repere.Nom, position.X, position.Y + (marque / 2) + 8, Creme, etiquette);
            }
        }
    }

    // Les petits repères : services et récoltes, seulement une fois la carte assez grande à l'écran.
    private void Petits(GwenRenderer renderer, float carteEcran)
    {
        if (_donnees is null)
        {
            return;
        }

        // Service and harvest rows fade in between 70 and 100 pixels per cell. Below 0.02 they are
        // not drawn at all.
        var loin = Lisse(carteEcran, 70f, 100f);
        if (loin <= 0.02f)
        {
            return;
        }

        // Les services sont groupés par position.
        if (Filtres.GetValueOrDefault("services"))
        {
            // Services on the same point share a single row of icons. Points on unvisited cells
            // are dropped.
            var parCase = _donnees.Services.GroupBy(service => (service.X, service.Y)).Where(g => ConnueEn(g.Key.X, g.Key.Y));
            foreach (var groupe in parCase)
            {
                var point = VersEcran(groupe.Key.X, groupe.Key.Y);
                Rangee(renderer, [.. groupe.Select(service => service.Icone)], point.X, point.Y + EpingleHauteur, loin);
            }
        }

        if (Filtres.GetValueOrDefault("recolte"))
        {
            foreach (var recolte in _donnees.Recoltes.Where(r => ConnueEn(r.X, r.Y)))
            {
                // Icons follow the order of _donnees.Metiers, keeping only the trades this harvest
                // spot lists.
                var icones = _donnees.Metiers.Where(m => recolte.Metiers.ContainsKey(m.Cle)).Select(m => m.Icone).ToArray();
                var point = VersEcran(recolte.X, recolte.Y);
                // Harvest rows sit above their point and service rows below it, so both fit on the
                // same point.
                Rangee(renderer, icones, point.X, point.Y - EpingleHauteur, loin);
            }
        }
    }

    /// <summary>
    /// Centres a row of icons 22 pixels apart on x, each on a dark disc of radius 11. Example:
    /// three icons at x 100 sit at 78, 100 and 122; two icons sit at 89 and 111 after integer
    /// division.
    /// </summary>
    private void Rangee(GwenRenderer renderer, string[] icones, int x, int y, float alpha)
    {
        // Empty rows, and rows whose centre is more than 60 pixels outside the control, are
        // skipped.
        if (icones.Length == 0 || x < -60 || y < -60 || x > Width + 60 || y > Height + 60)
        {
            return;
        }

        var debut = x - ((icones.Length - 1) * 22 / 2);
        for (var i = 0; i < icones.Length; i++)
        {
            var cx = debut + (i * 22);
            Pastille(renderer, cx, y, 11, EntityPanel.GalvoriaHud.WithAlpha(Nuit, alpha * 0.85f));
            // Icons come from item textures. A name with no texture leaves only the disc.
            var icone = Globals.ContentManager?.GetTexture(TextureType.Item, icones[i]);
            if (icone is not null)
            {
                EntityPanel.GalvoriaHud.Draw(renderer, icone, cx - 9, y - 9, 18, 18, EntityPanel.GalvoriaHud.WithAlpha(Blanc, alpha));
            }
        }
    }

    // Les objectifs de quête sur les cases connues, avec le nom de la quête.
    private void Objectifs(GwenRenderer renderer)
    {
        if (_donnees is null || !Filtres.GetValueOrDefault("objectif") || Globals.Me is null)
        {
            return;
        }

        var repere = Intersect.Client.Framework.File_Management.GameContentManager.Current.GetTexture(Intersect.Client.Framework.Content.TextureType.Gui, "hud_quete_repere.png");
        var maintenant = Intersect.Framework.Core.Timing.Global.Milliseconds;
        // Each quest target holds a quest id, a map id and a tile position. Targets on maps
        // missing from the data, or on unvisited maps, are skipped.
        foreach (var (questId, mapId, entierX, entierY) in Globals.QuestTargets)
        {
            if (!_donnees.ParId.TryGetValue(mapId, out var passee) || !Connue(passee))
            {
                continue;
            }

            // Converts a tile on a map to world pixels: the map's grid position times the tiles
            // per map, plus the tile and a half to reach its centre, times pixels per tile.
            // Example: map X 2, MapWidth 32, tile 5 and PixelsParCase 4 give (64 + 5.5) * 4 = 278.
            var monde = ((passee.X * Options.Instance.Map.MapWidth) + entierX + 0.5f) * _donnees.PixelsParCase;
            var monde2 = ((passee.Y * Options.Instance.Map.MapHeight) + entierY + 0.5f) * _donnees.PixelsParCase;
            var point = VersEcran(monde, monde2);
            if (point.X < -60 || point.Y < -60 || point.X > Width + 60 || point.Y > Height + 60)
            {
                continue;
            }

            // Every marker bobs by up to 2 pixels over a 1600 ms cycle, all in the same phase.
            var haut = (int)MathF.Round(MathF.Sin(((maintenant % 1600) / 1600f) * MathF.PI * 2) * 2f);
            EntityPanel.GalvoriaHud.Draw(renderer, repere, point.X - 11, point.Y - 26 + haut, 22, 26, Blanc);

            // A missing quest leaves an empty name, which Texte skips.
            var nom = Intersect.Models.DatabaseObject<QuestDescriptor>.Get(questId)?.Name ?? string.Empty;
            Texte(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, nom, point.X, point.Y + 8, Or, 1f);
        }
    }

    // Les catégories que le joueur peut afficher ou masquer.
    private static (string Cle, string Libelle)[] Categories() =>
    [
        ("lieux", Strings.WorldMap.FilterPlaces),
        ("donjons", Strings.WorldMap.FilterDungeons),
        ("tp", Strings.WorldMap.FilterTeleports),
        ("objectif", Strings.WorldMap.FilterObjective),
        ("services", Strings.WorldMap.FilterServices),
        ("recolte", Strings.WorldMap.FilterHarvest),
    ];

    /// <summary>
    /// Static, so toggles persist across openings and are shared by every instance. Harvest starts
    /// hidden. GetValueOrDefault reads a missing key as false, except in Reperes, which passes true
    /// as the default.
    /// </summary>
    private static readonly Dictionary<string, bool> Filtres = new()
    {
        ["lieux"] = true,
        ["donjons"] = true,
        ["tp"] = true,
        ["objectif"] = true,
        ["services"] = true,
        ["recolte"] = false,
    };

    /// <summary>
    /// Panel anchored at the bottom left. Its height is 24 + 6 * 21 + 8 = 158, so its top sits 168
    /// pixels above the bottom but never above y 10. Render, the click handler and the bubble test
    /// all use this same rectangle.
    /// </summary>
    private Framework.GenericClasses.Rectangle CadreFiltres()
    {
        var hauteur = PanneauTete + (Categories().Length * PanneauLigne) + PanneauMarge;
        return new Framework.GenericClasses.Rectangle(PanneauMarge + 2, System.Math.Max(10, Height - hauteur - 10), PanneauLargeur, hauteur);
    }

    /// <summary>
    /// Drawn after every map layer, so markers never cover it.
    /// </summary>
    private void PanneauFiltres(GwenRenderer renderer)
    {
        var cadre = CadreFiltres();
        Remplir(renderer, cadre, Nuit);
        Remplir(renderer, new Framework.GenericClasses.Rectangle(cadre.X, cadre.Y, cadre.Width, 2), EntityPanel.GalvoriaHud.WithAlpha(Or, 0.8f));
        EntityPanel.GalvoriaHud.Text(renderer, EntityPanel.GalvoriaHud.NameFont, 12, Strings.WorldMap.Filters, cadre.X + 8, cadre.Y + 5, Creme);

        var lignes = Categories();
        for (var ligne = 0; ligne < lignes.Length; ligne++)
        {
            var (cle, libelle) = lignes[ligne];
            // Top of the row; the checkbox, icon and label are placed relative to it.
            var y = cadre.Y + PanneauTete + (ligne * PanneauLigne);
            var actif = Filtres.GetValueOrDefault(cle);
            var case_ = new Framework.GenericClasses.Rectangle(cadre.X + 8, y + 4, 12, 12);
            // Checked boxes are filled with the accent colour, unchecked ones with the dark line
            // colour.
            Remplir(renderer, case_, actif ? EntityPanel.GalvoriaHud.BaseAccent.Main : Filet);
            Cadre(renderer, case_, EntityPanel.GalvoriaHud.WithAlpha(Doux, 0.8f));
            IconeDeFiltre(renderer, cle, cadre.X + 8 + EpingleHauteur, y + 10);
            EntityPanel.GalvoriaHud.Text(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, libelle, cadre.X + 8 + 40, y + 3, actif ? Creme : Doux);
        }
    }

    /// <summary>
    /// Shows a sample of what each filter controls: the first landmark medallion of that category,
    /// the pin, the quest marker, or the first service or trade icon.
    /// </summary>
    private void IconeDeFiltre(GwenRenderer renderer, string cle, int x, int y)
    {
        switch (cle)
        {
            case "lieux":
            case "donjons":
                if (_medaillons is not null && _donnees is not null)
                {
                    var medaillon = _donnees.Reperes.FirstOrDefault(r => r.Filtre == cle);
                    if (medaillon is not null)
                    {
                        var taille = _medaillons.Height;
                        EntityPanel.GalvoriaHud.Draw(renderer, _medaillons, x - 9, y - 9, 18, 18, Blanc, (medaillon.Image * taille) / (float)_medaillons.Width, 0f, ((medaillon.Image + 1) * taille) / (float)_medaillons.Width, 1f);
                    }
                }

                break;
            case "tp":
                EntityPanel.GalvoriaHud.Draw(renderer, _epingle, x - 11, y - 9, 22, 18, Blanc);
                break;
            case "objectif":
                EntityPanel.GalvoriaHud.Draw(renderer, GameContentManager.Current.GetTexture(TextureType.Gui, "hud_quete_repere.png"), x - 8, y - 9, 16, 18, Blanc);
                break;
            case "services":
                if (_donnees is not null && _donnees.Services.Length > 0)
                {
                    EntityPanel.GalvoriaHud.Draw(renderer, Globals.ContentManager?.GetTexture(TextureType.Item, _donnees.Services[0].Icone), x - 9, y - 9, 18, 18, Blanc);
                }
                break;
            case "recolte":
                if (_donnees is not null && _donnees.Metiers.Length > 0)
                {
                    EntityPanel.GalvoriaHud.Draw(renderer, Globals.ContentManager?.GetTexture(TextureType.Item, _donnees.Metiers[0].Icone), x - 9, y - 9, 18, 18, Blanc);
                }

                break;
        }
    }

    /// <summary>
    /// Turns a point in the panel into a row index by integer division by the row height. Points in
    /// the bottom margin give an index past the list and return null.
    /// </summary>
    private string? FiltreSous(Point point)
    {
        var cadre = CadreFiltres();
        if (!cadre.Contains(point.X, point.Y))
        {
            return null;
        }

        var index = ((point.Y - cadre.Y - PanneauTete) / PanneauLigne);
        var lignes = Categories();
        return index >= 0 && index < lignes.Length ? lignes[index].Cle : null;
    }

    // Les noms de zone et leurs niveaux, puis les lieux, puis les noms de case près de soi.
    private void Etiquettes(GwenRenderer renderer, float loin, float milieu, float pres)
    {
        if (_donnees is null)
        {
            return;
        }

        foreach (var zone in _donnees.Zones)
        {
            var point = VersEcran(zone.X, zone.Y);

            var connue = ZoneConnue(zone.Cle);
            // A zone with no visited cell still gets a label at its position, reading as
            // unexplored in the dimmer colour.
            var nom = connue ? zone.Nom.ToUpperInvariant() : Strings.WorldMap.Unexplored.ToString().ToUpperInvariant();

            // Le nom remonte au-dessus des repères et des destinations proches de la zone.
            var reperes = _donnees.Reperes.Where(repere => Proche(repere.X, repere.Y, zone)).Select(repere => repere.Y);
            // Destinations near the zone centre count too, whether locked or not.
            var destinationsDansLaZone = Destinations.Where(d => PointDe(d) is { } cible && Proche(cible.X, cible.Y, zone)).Select(d => PointDe(d)!.Value.Y);
            var bords = reperes.Concat(destinationsDansLaZone).ToArray();
            // Lifts the name above the highest nearby marker, plus 44 pixels. Example: zone.Y
            // 1000, top marker at 900 and zoom 0.5 give 50 + 44 = 94 pixels. Markers below the
            // centre add only the 44.
            var dessous = bords.Length == 0 ? 0 : (int)MathF.Round(MathF.Max(0, zone.Y - bords.Min()) * _zoom) + 44;
            // Clamped so the name never rises above y 18.
            var centreY = System.Math.Max(18, (point.Y - 10) - dessous);

            Texte(renderer, EntityPanel.GalvoriaHud.NameFont, 17, nom, point.X, centreY, connue ? Creme : Doux, loin);

            // La couleur est calculée par rapport au niveau du joueur.
            var (mini, maxi) = Tranche(zone.Niveaux);
            // The level line sits 20 pixels under the name and is coloured from the parsed range.
            Texte(renderer, EntityPanel.GalvoriaHud.SmallFont, 11, Strings.WorldMap.Levels.ToString(zone.Niveaux), point.X, centreY + 20, CouleurNiveau(mini, maxi), loin);
        }

        // Les lieux qui ne portent pas le nom d'une zone.
        foreach (var lieu in _donnees.Lieux)
        {
            // Skips places whose name matches any zone, known or not, ignoring case, and places on
            // unvisited cells.
            if (_donnees.Zones.Any(zone => string.Equals(zone.Nom, lieu.Nom, System.StringComparison.OrdinalIgnoreCase)) || !ConnueEn(lieu.X, lieu.Y))
            {
                continue;
            }

            var point = VersEcran(lieu.X, lieu.Y);
            Texte(renderer, EntityPanel.GalvoriaHud.NameFont, 14, lieu.Nom, point.X, point.Y, Creme, milieu);
        }

        // En dernier et seulement près de soi : les noms de case, sauf le décor et les cases
        // d'une destination.
        if (pres <= 0.01f)
        {
            return;
        }

        for (var x = 0; x < _donnees.Colonnes; x++)
        {
            for (var y = 0; y < _donnees.Rangees; y++)
            {
                var carte = _donnees.Grille[x, y];
                // Skips empty slots, cells whose name starts with MER or equals New Map, unvisited
                // cells, and cells holding a destination point.
                if (carte is null || Decor(carte) || !Connue(carte) || Destinations.Any(d => PointDe(d) is { } cible && _donnees.CaseAu(cible.X, cible.Y) == carte))
                {
                    continue;
                }

                // The name sits 16 world pixels below the cell's top edge, centred horizontally.
                var point = VersEcran((x + 0.5f) * _donnees.LargeurCarte, (y * _donnees.HauteurCarte) + 16);
                // The horizontal margin is wider than for markers, since names are wider than
                // icons.
                if (point.X < -120 || point.Y < -20 || point.X > Width + 120 || point.Y > Height + 20)
                {
                    continue;
                }

                Texte(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, carte.Nom, point.X, point.Y, Blanc, pres);
            }
        }
    }

    /// <summary>
    /// True when a point lies within three quarters of a cell from the zone centre on both axes.
    /// </summary>
    private bool Proche(float x, float y, CarteMonde.Zone zone) => _donnees is not null && MathF.Abs(x - zone.X) < _donnees.LargeurCarte * 0.75f && MathF.Abs(y - zone.Y) < _donnees.HauteurCarte * 0.75f;

    // De la mer ou une carte sans nom.
    private static bool Decor(CarteMonde.Case carte) => carte.Nom.StartsWith("MER", System.StringComparison.Ordinal) || carte.Nom == "New Map";

    /// <summary>
    /// Draws pins for unlocked destinations, with their names beneath. The teleport filter hides
    /// the whole layer.
    /// </summary>
    private void Epingles(GwenRenderer renderer, float zones)
    {
        if (_epingle is null || !Filtres.GetValueOrDefault("tp"))
        {
            return;
        }

        var maintenant = Global.Milliseconds;

        foreach (var destination in Destinations)
        {
            // Locked destinations are not drawn here, and EpingleSous ignores them too.
            if (!destination.Unlocked || PointDe(destination) is not { } point)
            {
                continue;
            }

            var ecran = VersEcran(point.X, point.Y);
            if (ecran.X < -60 || ecran.Y < -60 || ecran.X > Width + 60 || ecran.Y > Height + 60)
            {
                continue;
            }

            // Chaque épingle flotte avec sa propre phase.
            float phase = (destination.Id.GetHashCode() & 255) / 255f * MathF.PI * 2;
            // A sine over a 1600 ms cycle, shifted by the pin's own phase and scaled to ±2.5
            // pixels.
            var flottement = MathF.Sin(((float)(maintenant % 1600) / 1600f) * MathF.PI * 2 + phase) * FlotteAmplitude;
            // The pin's bottom edge sits on the point, raised or lowered by the bob.
            var boutY = ecran.Y - EpingleHauteur + (int)MathF.Round(flottement);

            // The selected destination gets a halo centred 4 pixels above its point, drawn behind
            // the pin.
            if (destination.Id == Choisie)
            {
                var halo = GameContentManager.Current.GetTexture(TextureType.Misc, "ki_halo.png");
                if (halo != null)
                {
                    EntityPanel.GalvoriaHud.Draw(renderer, halo, ecran.X - 20, ecran.Y - PanneauTete, 40, 40, EntityPanel.GalvoriaHud.WithAlpha(Or, 0.5f), 0, 0, 1, 1);
                }
            }

            EntityPanel.GalvoriaHud.Draw(renderer, _epingle, ecran.X - (EpingleLargeur / 2), boutY, EpingleLargeur, EpingleHauteur, destination.Unlocked ? Blanc : Eteint);

            var nom = destination.Unlocked ? destination.Name : Strings.WorldMap.LockedMarker;
            // The name is skipped while a visible zone label already shows it.
            if (!DejaEcrit(nom, zones))
            {
                Texte(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, nom, ecran.X, ecran.Y + 9, destination.Unlocked ? Creme : Doux, 1f);
            }
        }
    }

    // Le joueur : un halo, une flèche tournée dans sa direction et « vous ».
    private void Joueur(GwenRenderer renderer)
    {
        if (_donnees is null)
        {
            return;
        }

        // Nothing is drawn while the player's map is missing from the map data.
        var moi = Globals.Me;
        if (moi is null || !_donnees.ParId.TryGetValue(moi.MapId, out var passee))
        {
            return;
        }

        // Same tile-to-world conversion as quest markers, using the player's tile.
        var point = VersEcran((passee.X * Options.Instance.Map.MapWidth + moi.X + 0.5f) * _donnees.PixelsParCase, (passee.Y * Options.Instance.Map.MapHeight + moi.Y + 0.5f) * _donnees.PixelsParCase);
        var halo = GameContentManager.Current.GetTexture(TextureType.Misc, "ki_halo.png");
        if (halo is not null)
        {
            EntityPanel.GalvoriaHud.Draw(renderer, halo, point.X - 14, point.Y - 14, 28, 28, EntityPanel.GalvoriaHud.WithAlpha(EntityPanel.GalvoriaHud.BaseAccent.Main, 0.5f));
        }

        var fleche = EntityPanel.GalvoriaHud.Texture("carte_environs_joueur.png");
        // The arrow needs the Intersect renderer's rotated draw. With any other renderer, only the
        // halo and the label appear.
        if (fleche is not null && renderer is Intersect.Client.Framework.Gwen.Renderer.IntersectRenderer intersect)
        {
            // Degrees clockwise from up. Up, and any value not listed, give 0.
            var angle = moi.DirectionFacing switch
            {
                Direction.UpRight => 45,
                Direction.Right => 90,
                Direction.DownRight => 135,
                Direction.Down => 180,
                Direction.DownLeft => 225,
                Direction.Left => 270,
                Direction.UpLeft => 315,
                _ => 0,
            };

            intersect.DrawColor = Blanc;
            intersect.DrawTextureRotated(fleche, point.X - 10, point.Y - 10, 20, 20, angle);
        }

        EntityPanel.GalvoriaHud.Text(renderer, EntityPanel.GalvoriaHud.SmallFont, 10, Strings.WorldMap.You, point.X + 13, point.Y - 7, EntityPanel.GalvoriaHud.BaseAccent.Light);
    }

    /// <summary>
    /// Collects the hover bubble's lines in display order: title with coordinates, zone, then the
    /// dungeon, teleport, service, harvest, quest and monster blocks, each opened by a separated
    /// heading.
    /// </summary>
    private void Bulle(GwenRenderer renderer, CarteMonde.Case carte)
    {
        var lignes = new List<Ligne>();
        var trouvee = Connue(carte);
        // Unvisited cells read as unexplored. Cells named New Map or starting with MER get fixed
        // names instead of their own.
        var nom = !trouvee ? Strings.WorldMap.Unexplored : carte.Nom == "New Map" ? Strings.WorldMap.UnnamedMap : carte.Nom.StartsWith("MER", System.StringComparison.Ordinal) ? Strings.WorldMap.AtSea : carte.Nom;
        // Coordinates are relative to the data's origin, so the origin cell reads 0, 0.
        var coordonnees = Strings.WorldMap.Coordinates.ToString(carte.X - (_donnees?.OrigineX ?? 0), carte.Y - (_donnees?.OrigineY ?? 0));
        lignes.Add(new Ligne(nom, coordonnees, EntityPanel.GalvoriaHud.NameFont, 14, Blanc, Doux, false));

        var zone = _donnees?.ZoneDe(carte);
        if (zone is not null)
        {
            var (mini, maxi) = Tranche(zone.Niveaux);
            var connueZone = ZoneConnue(zone.Cle);
            // The zone line names the zone only if one of its cells has been visited. The level
            // range is shown either way.
            lignes.Add(new Ligne(connueZone ? zone.Nom : Strings.WorldMap.UnknownZone, Strings.WorldMap.Levels.ToString(zone.Niveaux), EntityPanel.GalvoriaHud.SmallFont, 10, connueZone ? zone.Couleur : Doux, CouleurNiveau(mini, maxi)));
        }

        // Une case « pas encore trouvée » ne livre rien de plus que sa zone : pas de donjon, de monstre ni de service.
        if (!trouvee)
        {
            Panneau(renderer, lignes);
            return;
        }

        var donjon = carte.Donjon;
        if (donjon is not null)
        {
            lignes.Add(new Ligne(Strings.WorldMap.Dungeon, string.Empty, EntityPanel.GalvoriaHud.StrongFont, 10, EntityPanel.GalvoriaHud.BaseAccent.Light, Doux, true));
            lignes.Add(new Ligne(donjon.Nom, string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, Blanc, Doux));
            lignes.Add(new Ligne(Strings.WorldMap.DungeonLevel.ToString(donjon.NiveauMin, donjon.NiveauMax), string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, CouleurNiveau(donjon.NiveauMin, donjon.NiveauMax), Doux));
            lignes.Add(new Ligne(Strings.WorldMap.DungeonRooms.ToString(donjon.Salles, string.Join(" · ", donjon.Difficultes)), string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, Doux, Doux));
        }

        // Adds one block per destination whose point falls in this cell, locked or not.
        foreach (var destination in Destinations)
        {
            if (PointDe(destination) is { } point && _donnees?.CaseAu(point.X, point.Y) == carte)
            {
                lignes.Add(new Ligne(Strings.WorldMap.Teleport, string.Empty, EntityPanel.GalvoriaHud.StrongFont, 10, EntityPanel.GalvoriaHud.BaseAccent.Light, Doux, true));
                lignes.Add(new Ligne(destination.Unlocked ? Strings.WorldMap.TeleportKnown : Strings.WorldMap.TeleportLocked, string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, destination.Unlocked ? Blanc : Doux, Doux));
            }
        }

        // Les services et les récoltes de la case ont chacun leur bloc.
        var services = _donnees?.Services.Where(service => _donnees.CaseAu(service.X, service.Y) == carte).ToArray() ?? [];
        // The services block appears only when the cell holds at least one service.
        if (services.Length > 0)
        {
            lignes.Add(new Ligne(Strings.WorldMap.Services, string.Empty, EntityPanel.GalvoriaHud.StrongFont, 10, EntityPanel.GalvoriaHud.BaseAccent.Light, Doux, true));
            foreach (var service in services)
            {
                lignes.Add(new Ligne(service.Nom, string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, Creme, Doux));
            }
        }

        // Only the first harvest spot found in the cell is listed.
        var recolte = _donnees?.Recoltes.FirstOrDefault(r => _donnees.CaseAu(r.X, r.Y) == carte);
        if (recolte is not null)
        {
            lignes.Add(new Ligne(Strings.WorldMap.Harvest, string.Empty, EntityPanel.GalvoriaHud.StrongFont, 10, EntityPanel.GalvoriaHud.BaseAccent.Light, Doux, true));
            foreach (var metier in _donnees!.Metiers.Where(metier => recolte.Metiers.ContainsKey(metier.Cle)))
            {
                // The right column shows the count stored for that trade at this spot.
                lignes.Add(new Ligne(metier.Nom, Strings.WorldMap.MonsterCount.ToString(recolte.Metiers[metier.Cle]), EntityPanel.GalvoriaHud.SmallFont, 10, Creme, Doux));
            }
        }

        // Les objectifs de quête de la case.
        var quetes = Intersect.Client.General.Globals.QuestTargets
            .Where(cible => cible.Item2 == carte.Id)
            .Select(cible => Intersect.Models.DatabaseObject<Intersect.GameObjects.QuestDescriptor>.Get(cible.Item1)?.Name ?? string.Empty)
            .Where(nomQuete => nomQuete.Length > 0)
            .Distinct()
            .ToArray();
        // Quest names are deduplicated, and empty or missing ones are dropped, before the block is
        // added.
        if (quetes.Length > 0)
        {
            lignes.Add(new Ligne(Strings.WorldMap.Objective, string.Empty, EntityPanel.GalvoriaHud.StrongFont, 10, EntityPanel.GalvoriaHud.BaseAccent.Light, Doux, true));
            foreach (var nomQuete in quetes)
            {
                lignes.Add(new Ligne(nomQuete, string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, Or, Doux));
            }
        }

        // At most five monsters are listed, and only the first carries a separator. A cell with
        // none gets a no-monsters line unless its name starts with MER.
        if (carte.Monstres.Length > 0)
        {
            var premier = true;
            foreach (var monstre in carte.Monstres.Take(5))
            {
                lignes.Add(new Ligne(Strings.WorldMap.Monster.ToString(monstre.Nom, monstre.Niveau), Strings.WorldMap.MonsterCount.ToString(monstre.Nombre), EntityPanel.GalvoriaHud.SmallFont, 10, CouleurNiveau(monstre.Niveau, monstre.Niveau), Doux, premier));
                premier = false;
            }
        }
        else if (!carte.Nom.StartsWith("MER", System.StringComparison.Ordinal))
        {
            lignes.Add(new Ligne(Strings.WorldMap.NoMonsters, string.Empty, EntityPanel.GalvoriaHud.SmallFont, 10, Doux, Doux, true));
        }

        Panneau(renderer, lignes);
    }

    /// <summary>
    /// Sizes the bubble from measured text, then places it 16 pixels below and right of the cursor.
    /// </summary>
    private void Panneau(GwenRenderer renderer, List<Ligne> lignes)
    {
        var largeur = 150;
        var hauteur = 20;
        foreach (var ligne in lignes)
        {
            var gauche = EntityPanel.GalvoriaHud.Measure(renderer, ligne.Police, ligne.Taille, ligne.Gauche);
            var droite = EntityPanel.GalvoriaHud.Measure(renderer, ligne.Police, ligne.Taille, ligne.Droite);
            // Width is the left text, plus the right text and a 16-pixel gap when there is one,
            // plus 20 of padding. It starts at 150 and is capped at 320 just after.
            largeur = System.Math.Max(largeur, gauche.X + (droite.X > 0 ? droite.X + 16 : 0) + 20);
            // Height starts at 20 and adds each line's taller side plus 3, and 7 more for a
            // separator, matching the drawing loop below.
            hauteur += System.Math.Max(gauche.Y, droite.Y) + 3 + (ligne.Separateur ? 7 : 0);
        }

        largeur = System.Math.Min(largeur, 320);
        // The bubble is kept 4 pixels inside the control. When the control is smaller than the
        // bubble, it is pinned at 4.
        var x = System.Math.Clamp(_souris.X + 16, 4, System.Math.Max(4, Width - largeur - 4));
        var y = System.Math.Clamp(_souris.Y + 16, 4, System.Math.Max(4, Height - hauteur - 4));
        var cadre = new Framework.GenericClasses.Rectangle(x, y, largeur, hauteur);
        Remplir(renderer, cadre, Nuit);
        Remplir(renderer, new Framework.GenericClasses.Rectangle(x, y, largeur, 2), Or);

        var yCourant = y + 10;
        foreach (var ligne in lignes)
        {
            if (ligne.Separateur)
            {
                Remplir(renderer, new Framework.GenericClasses.Rectangle(x + 10, yCourant + 2, largeur - 20, 1), Filet);
                yCourant += 7;
            }

            EntityPanel.GalvoriaHud.Text(renderer, ligne.Police, ligne.Taille, ligne.Gauche, x + 10, yCourant, ligne.Couleur);
            if (ligne.Droite.Length > 0)
            {
                // The right text is right-aligned at the inner edge, using the left text's height
                // for vertical alignment.
                EntityPanel.GalvoriaHud.TextRight(renderer, ligne.Police, ligne.Taille, ligne.Droite, x + largeur - 10, yCourant, EntityPanel.GalvoriaHud.Measure(renderer, ligne.Police, ligne.Taille, ligne.Gauche).Y, ligne.CouleurDroite);
            }

            yCourant += System.Math.Max(EntityPanel.GalvoriaHud.Measure(renderer, ligne.Police, ligne.Taille, ligne.Gauche).Y, EntityPanel.GalvoriaHud.Measure(renderer, ligne.Police, ligne.Taille, ligne.Droite).Y) + 3;
        }
    }

    /// <summary>
    /// One bubble line: left text, optional right text, font, size, both colours, and whether a
    /// separator rule comes before it.
    /// </summary>
    private readonly record struct Ligne(string Gauche, string Droite, IFont Police, int Taille, Color Couleur, Color CouleurDroite, bool Separateur = false);

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);

        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        // Converts the canvas position to control-local coordinates, the frame used by the panel
        // and the camera.
        var local = CanvasPosToLocal(mousePosition);
        var filtre = FiltreSous(local);
        // A click on a filter row toggles that filter and starts no drag.
        if (filtre is not null)
        {
            Filtres[filtre] = !Filtres.GetValueOrDefault(filtre);
            return;
        }

        // Clicks on the rest of the panel, such as the header, are swallowed.
        if (CadreFiltres().Contains(local.X, local.Y))
        {
            return;
        }

        // Records the press. Dragging only starts in OnMouseMoved, once the cursor has moved more
        // than 4 pixels.
        _appui = local;
        _appuiCamX = _camX;
        _appuiCamY = _camY;
        _glisse = false;
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);
        // Reads the live mouse position instead of the x and y parameters, converted to local
        // coordinates.
        _souris = CanvasPosToLocal(InputHandler.MousePosition);
        _survole = true;

        if (_appui is not { } appui)
        {
            return;
        }

        var deltaX = _souris.X - appui.X;
        var deltaY = _souris.Y - appui.Y;
        // The threshold is 4 pixels of straight-line distance. Once crossed, dragging stays on
        // until release.
        if (!_glisse && MathF.Sqrt(deltaX * deltaX + deltaY * deltaY) > 4)
        {
            _glisse = true;
        }

        if (_glisse)
        {
            // The camera moves opposite the mouse, scaled by the zoom: a 100-pixel drag at zoom
            // 0.5 shifts the centre by 200 world pixels.
            _camX = _appuiCamX - (deltaX / _zoom);
            _camY = _appuiCamY - (deltaY / _zoom);
            Borner();
        }
    }

    protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseUp(mouseButton, mousePosition, userAction);

        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        // A press without a drag counts as a click, and pins are hit-tested at the release point.
        if (_appui is not null && !_glisse)
        {
            var epingle = EpingleSous(CanvasPosToLocal(mousePosition));
            if (epingle is not null)
            {
                EpingleCliquee?.Invoke(epingle.Id);
            }
        }

        // Cleared on every left release, so the next press starts fresh.
        _appui = null;
        _glisse = false;
    }

    protected override void OnMouseLeft()
    {
        base.OnMouseLeft();
        _survole = false;
        // Leaving the control cancels the press, so coming back does not resume a drag.
        _appui = null;
        _glisse = false;
    }

    /// <summary>
    /// Zooms by a factor of 1.2 per event, and only the sign of delta matters. The world point
    /// under the cursor stays fixed: at 100 pixels right of centre, going from zoom 0.5 to 0.6
    /// shrinks its offset from 200 to about 166.7, so the camera moves about 33.3 right. Borner may
    /// clamp the result at a map edge.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        // Without data, the wheel is left to the base control.
        if (_donnees is null)
        {
            return base.OnMouseWheeled(delta);
        }

        var local = CanvasPosToLocal(InputHandler.MousePosition);
        var avant = VersMonde(local);
        _zoom = System.Math.Clamp(_zoom * (delta > 0 ? 1.2f : 1 / 1.2f), _zoomMin * 0.9f, ZoomMax);
        var apres = VersMonde(local);
        _camX += avant.Item1 - apres.Item1;
        _camY += avant.Item2 - apres.Item2;
        Borner();
        return true;
    }

    /// <summary>
    /// Hit test for unlocked pins: a circle of radius 18 centred 13 pixels above the point, about
    /// the middle of the 26-pixel pin, ignoring the bob. The first match in Destinations order
    /// wins.
    /// </summary>
    private WorldMapDestination? EpingleSous(Point point)
    {
        foreach (var destination in Destinations)
        {
            if (!destination.Unlocked || PointDe(destination) is not { } point2)
            {
                continue;
            }

            var en = VersEcran(point2.X, point2.Y);
            var dx = point.X - en.X;
            var dy = point.Y - (en.Y - 13);
            if (MathF.Sqrt(dx * dx + dy * dy) <= 18)
            {
                return destination;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips fully transparent colours and empty rectangles; otherwise it sets the draw colour,
    /// then fills.
    /// </summary>
    private static void Remplir(GwenRenderer renderer, Framework.GenericClasses.Rectangle rect, Color couleur)
    {
        if (couleur.A <= 0 || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        renderer.DrawColor = couleur;
        renderer.DrawFilledRect(rect);
    }

    private static void Pastille(GwenRenderer renderer, int x, int y, int rayon, Color couleur)
    {
        var texture = EntityPanel.GalvoriaHud.Texture("carte_environs_pastille.png");
        if (texture is not null)
        {
            EntityPanel.GalvoriaHud.Draw(renderer, texture, x - rayon, y - rayon, rayon * 2, rayon * 2, couleur);
        }
    }

    /// <summary>
    /// Draws a 2-pixel outline from four filled strips lying just inside the rectangle.
    /// </summary>
    private static void Cadre(GwenRenderer renderer, Framework.GenericClasses.Rectangle rect, Color couleur)
    {
        Remplir(renderer, new Framework.GenericClasses.Rectangle(rect.X, rect.Y, rect.Width, 2), couleur);
        Remplir(renderer, new Framework.GenericClasses.Rectangle(rect.X, rect.Y + rect.Height - 2, rect.Width, 2), couleur);
        Remplir(renderer, new Framework.GenericClasses.Rectangle(rect.X, rect.Y, 2, rect.Height), couleur);
        Remplir(renderer, new Framework.GenericClasses.Rectangle(rect.X + rect.Width - 2, rect.Y, 2, rect.Height), couleur);
    }

    // Le texte centré sur le point, avec une ombre décalée d'un pixel.
    private static void Texte(GwenRenderer renderer, IFont? police, int taille, string texte, int x, int y, Color couleur, float alpha)
    {
        // Skips nearly transparent text, a missing font and empty text.
        if (alpha <= 0.02f || police is null || string.IsNullOrEmpty(texte))
        {
            return;
        }

        // Centres the measured text on x and y. The shadow and the text share the given alpha, and
        // the shadow is drawn first so the text lies on top.
        var mesure = EntityPanel.GalvoriaHud.Measure(renderer, police, taille, texte);
        var gauche = x - (mesure.X / 2);
        var haut = y - (mesure.Y / 2);
        renderer.DrawColor = EntityPanel.GalvoriaHud.WithAlpha(EntityPanel.GalvoriaHud.Shadow, alpha);
        renderer.RenderText(police, taille, new Point(gauche + 1, haut + 1), texte);
        renderer.DrawColor = EntityPanel.GalvoriaHud.WithAlpha(couleur, alpha);
        renderer.RenderText(police, taille, new Point(gauche, haut), texte);
    }
}
