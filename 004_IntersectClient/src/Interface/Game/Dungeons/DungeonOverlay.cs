using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using static Intersect.Client.Interface.Game.Techniques.CharteScreen;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Localization;
using Intersect.Client.Core;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Dungeons;

// Draws a name plate above every dungeon entrance on the loaded maps, and an entry prompt beside the
// player when one is near. Hidden during a run.
internal sealed class DungeonOverlay : Base
{
    private const int FacadeMax = 8;

    public DungeonOverlay(Canvas canvas) : base(canvas, nameof(DungeonOverlay))
    {
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        SetBounds(0, 0, canvas.Width, canvas.Height);
    }

    protected override bool ShouldClip => false;

    public void Update()
    {
        if (Parent is { } parent)
        {
            if (Width != parent.Width || Height != parent.Height)
            {
                SetBounds(0, 0, parent.Width, parent.Height);
            }
        }

        IsHidden = Globals.Me == null || Dungeon.InRun;
    }

    private Point ToLocal(float worldX, float worldY)
    {
        // Converts world pixels to this control's units: world zoom applied, then divided by
        // canvas and interface scale.
        var s = ((Parent as Canvas)?.Scale ?? 1f) * Graphics.EchelleDeLInterface;
        var view = Graphics.CurrentView;
        var scale = Graphics.WorldScale * Graphics.EchelleDuMonde;

        return new Point((int)MathF.Round((worldX - view.X) * scale / s), (int)MathF.Round((worldY - view.Y) * scale / s));
    }

    // How many tiles tall the wall drawn above an entrance on the top row is: counted upward from the
    // bottom of the map above, following the first tileset found in that column. 0 when there is no such
    // wall or it is taller than FacadeMax.
    private static int HauteurDeLaFacade(MapInstance carte, DungeonDescriptor donjon)
    {
        // Only entrances on the top row can sit under a wall drawn on the map above.
        if (donjon.EntranceY != 0 || carte.Up == Guid.Empty || !MapInstance.TryGet(carte.Up, out var haute) || haute.Layers == null)
        {
            return 0; // not on the top row, or there is no map above
        }

        var x = donjon.EntranceX;
        var murs = Guid.Empty;
        var hauteurs = 0;

        for (var y = Options.Instance.Map.MapHeight - 1; y >= 0; y--)
        {
            var dessine = false;

            foreach (var (nom, tuiles) in haute.Layers)
            {
                // The ground layer is ignored so the floor is not counted as wall.
                if (nom == "Ground" || tuiles == null || x < 0 || x >= tuiles.GetLength(0) || y >= tuiles.GetLength(1))
                {
                    continue;
                }

                var tuile = tuiles[x, y];
                if (tuile.TilesetId == Guid.Empty)
                {
                    continue;
                }

                // The first row found fixes which tileset counts as the wall; higher rows must use
                // the same one.
                if (hauteurs == 0)
                {
                    murs = tuile.TilesetId;
                    dessine = true;
                }
                else if (tuile.TilesetId == murs)
                {
                    dessine = true;
                }
            }

            if (!dessine)
            {
                break; // nothing drawn here, or another tileset — the wall ends
            }

            hauteurs++;

            if (hauteurs > FacadeMax)
            {
                return 0; // too tall to be the wall over a doorway
            }
        }

        return hauteurs;
    }

    protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);

        if (Globals.Me is not { } me || Globals.MapGrid is not { } grille)
        {
            return;
        }

        var renderer = skin.Renderer;
        var d = Design.For(Width, Height);
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        // A plate over every dungeon entrance whose map is in the loaded grid and on screen.
        foreach (var donjon in DatabaseObject<DungeonDescriptor>.Lookup.Values.OfType<DungeonDescriptor>())
        {
            if (donjon.Rooms.Count == 0 || !MapInstance.TryGet(donjon.EntranceMapId, out var carte) || !grille.Cast<Guid>().Contains(carte.Id))
            {
                continue;
            }

            var hauteur = HauteurDeLaFacade(carte, donjon);
            // Over a wall, the plate sits just above its top; otherwise one and a half tiles above
            // the entrance tile.
            var anchor = hauteur > 0 ? -(hauteur + 0.1f) : -1.5f;
            var point = ToLocal(carte.X + (donjon.EntranceX + 0.5f) * tileWidth, carte.Y + (donjon.EntranceY + anchor) * tileHeight);

            // Plates are kept 300 units past the sides so wide labels can slide in, but dropped
            // once their anchor is above the top edge.
            if (point.X < -d.L(300f) || point.X > Width + d.L(300f) || point.Y < 0 || point.Y > Height + d.L(80f))
            {
                continue;
            }

            // The level range from the easiest to the hardest difficulty.
            var detail = Strings.Dungeons.PlateDetail.ToString(
                donjon.Settings(DungeonDifficulty.Easy).LevelMin,
                donjon.Settings(DungeonDifficulty.Hard).LevelMax,
                4
            );

            HouseArt.Plate(renderer, d, point.X, point.Y, new HouseArt.PlateContent(donjon.Name, TechniqueArt.Gold, detail, TechniqueArt.GoldPale, true, false), 1f, Dungeon.Icone
            );
        }

        // Near an entrance, the entry prompt bobs above the player with the time until the chest is ready.
        var nearby = Dungeon.EntranceNear(me);
        if (nearby != null)
        {
            var time = Dungeon.ChestReadyInSeconds(nearby.Id);
            var sub = time <= 0 ? Strings.Dungeons.PlateChestReady.ToString() : Strings.Dungeons.PlateChestLater.ToString(Dungeon.Duration(time));
            var poitrine = me.BodyWorldPos;
            var point = ToLocal(poitrine.X + poitrine.Width / 2f, poitrine.Y);
            // A 1.6 second cycle; the offset swings between 0 and -5 scaled units, so the prompt
            // only ever rises above its rest position.
            var phase = (float)(Timing.Global.MillisecondsUtc % 1600) / 1600f;
            var tremble = (int)MathF.Round(-5 * d.S * (1f - MathF.Cos(phase * MathF.PI * 2f)) / 2f);

            HouseArt.Pill(renderer, d, point.X, point.Y - d.L(14f) + tremble, Strings.Housing.PromptKey, Strings.Dungeons.PromptEnter, sub, false, 1f
            );
        }
    }
}
