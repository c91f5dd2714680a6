using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Configuration;
using Intersect.Framework.Core.Sprites;

namespace Intersect.Client.Entities;

/// <summary>
/// Frame selection for the character sprites: the sheet of a texture when one is defined, the standard grid otherwise.
/// </summary>
public static class SpriteSheets
{
    /// <summary>
    /// The sprite sheet of an entity's texture (<c>resources/entities/&lt;name&gt;.json</c>), when one is defined.
    /// </summary>
    public static SpriteSheet? ForEntity(string? spriteName)
    {
        // A null or unknown name yields null, and callers then fall back to the standard grid.
        return SpriteSheet.ForTexture(Path.Combine(ClientConfiguration.ResourcesDirectory, "entities"), spriteName);
    }

    /// <summary>
    /// The portrait frame of a texture: the sheet's preview rectangle when the sheet matches the loaded texture,
    /// nothing when it doesn't, and the first cell of the standard grid when there is no sheet.
    /// </summary>
    public static bool TryPortraitFrame(
        string? spriteName,
        IGameTexture? texture,
        out (int X, int Y, int Width, int Height) frame
    )
    {
        if (ForEntity(spriteName) is { } sheet)
        {
            var builtWith = Globals.ContentManager.GetTexture(TextureType.Entity, spriteName!);

            // A sheet describes the texture it was built for; when a different-sized texture is
            // being drawn, its preview rectangle would cut the wrong area, so no frame is given
            // rather than a wrong one.
            if (builtWith != null && (
                    builtWith.Width != texture?.Width ||
                    builtWith.Height != texture?.Height
                ))
            {
                frame = default;

                return false;
            }

            frame = sheet.PreviewRect();

            return true;
        }

        // With no sheet the texture must be non-null; for example a 128x192 texture with 4 frames
        // and 4 directions gives a 32x48 first cell.
        frame = (
            0,
            0,
            texture!.Width / Options.Instance.Sprites.NormalFrames,
            texture.Height / Options.Instance.Sprites.Directions
        );

        return true;
    }

    /// <summary>
    /// The body of a still entity: the sheet's frame in the requested row when a sheet is defined, the idle image
    /// when there is one, the row of the walk image otherwise.
    /// </summary>
    public static Pose? StandingBody(string? spriteName, string? bodyName = null, int row = 0)
    {
        bodyName = string.IsNullOrWhiteSpace(bodyName) ? spriteName : bodyName;
        // Only the file name is kept, so a path in the body name cannot reach outside the entities
        // folder lookup.
        bodyName = string.IsNullOrWhiteSpace(bodyName) ? bodyName : Path.GetFileName(bodyName);

        if ((string.IsNullOrWhiteSpace(bodyName)) ||
#pragma warning disable CA1416
            Globals.ContentManager.GetTexture(TextureType.Entity, bodyName) is not { Width: > 0, Height: > 0 } walking)
#pragma warning restore CA1416
        {
            return null;
        }

        var directions = Math.Max(1, Options.Instance.Sprites.Directions);
        // Rows beyond the last direction are clamped, so row 9 with 4 directions draws row 3.
        row = Math.Clamp(row, 0, directions - 1);

        if (ForEntity(bodyName) is { } bodySheet)
        {
            var walk = bodySheet.PreviewRect();
            var top = walk.Y + row * walk.Height;

            // Rows are stacked below the preview rectangle; when the requested row would run past
            // the texture bottom, the preview row itself is used instead.
            return new(walking, (walk.X, top + walk.Height > walking.Height ? walk.Y : top, walk.Width, walk.Height));
        }

        // The idle image sits beside the walk image with "_idle" before the extension, e.g.
        // "hero.png" gives "hero_idle.png".
        var idleName = $"{Path.GetFileNameWithoutExtension(bodyName)}_idle{Path.GetExtension(bodyName)}";

        if (Globals.ContentManager.GetTexture(TextureType.Entity, idleName) is { Width: > 0, Height: > 0 } idle)
        {
            var frames = Math.Max(1, Entity.SheetColumns(idle, walking, Options.Instance.Sprites.IdleFrames));
            // Integer division: a 190-pixel idle image over 4 directions gives 47-pixel rows,
            // dropping the remainder.
            var rows = idle.Height / directions;

            return new(idle, (0, row * rows, idle.Width / frames, rows));
        }

        return new(walking, WalkFrame(walking, row));
    }

    /// <summary>
    /// The worn outfit for a standing body: the body's own frame when the outfit matches a sheeted body's texture,
    /// the idle outfit when the body stands on its idle image, the row of the walk image otherwise.
    /// </summary>
    public static Pose? StandingOutfit(string? spriteName, string? outfitName, Pose body, int row = 0)
    {
        if ((string.IsNullOrWhiteSpace(outfitName)) ||
#pragma warning disable CA1416
            Globals.ContentManager.GetTexture(TextureType.Paperdoll, outfitName) is not { Width: > 0, Height: > 0 } outfit)
#pragma warning restore CA1416
        {
            return null;
        }

        var directions = Math.Max(1, Options.Instance.Sprites.Directions);
        row = Math.Clamp(row, 0, directions - 1);

        // A sheeted body's frame only fits an outfit painted on the same layout, so the sizes must
        // match exactly before reusing it.
        if (ForEntity(spriteName) != null &&
            outfit.Width == body.Texture.Width &&
            outfit.Height == body.Texture.Height)
        {
            return new(outfit, body.Frame);
        }

        // Whether the body is idling is read back from its texture name, so this must agree with
        // the "_idle" naming used in StandingBody.
        var idling = Path.GetFileNameWithoutExtension(body.Texture.Name ?? string.Empty)
            .EndsWith("_idle", StringComparison.OrdinalIgnoreCase);

        if (idling &&
            Globals.ContentManager.GetTexture(
                    TextureType.Paperdoll,
                    $"{Path.GetFileNameWithoutExtension(outfitName)}_idle{Path.GetExtension(outfitName)}"
                ) is { Width: > 0, Height: > 0 } idleOutfit
           )
        {
            var frames = Math.Max(1, Entity.SheetColumns(idleOutfit, outfit, Options.Instance.Sprites.IdleFrames));
            var rows = idleOutfit.Height / directions;

            return new(idleOutfit, (0, row * rows, idleOutfit.Width / frames, rows));
        }

        return new(outfit, WalkFrame(outfit, row));
    }

    private static (int X, int Y, int Width, int Height) WalkFrame(IGameTexture texture, int row)
    {
        // Directions and frames are floored at 1 so a zero setting cannot divide by zero.
        var height = texture.Height / Math.Max(1, Options.Instance.Sprites.Directions);

        return (0, row * height, texture.Width / Math.Max(1, Options.Instance.Sprites.NormalFrames), height);
    }

    /// <summary>
    /// The frame of a character: its texture, and the rectangle drawn from it.
    /// </summary>
    public readonly record struct Pose(IGameTexture Texture, (int X, int Y, int Width, int Height) Frame)
    {
        /// <summary>Whether the frame has no area.</summary>
        public bool IsEmpty => Frame.Width < 1 || Frame.Height < 1;
    }
}
