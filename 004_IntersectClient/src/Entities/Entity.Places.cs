using Intersect.Client.Dungeons;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.NPCs;

namespace Intersect.Client.Entities;

/// <summary>Le colosse d'un donjon : ses pas qui font trembler le sol, sa lueur derrière lui, ses yeux devant.</summary>
public partial class Entity
{
    /// <summary>La dernière image de marche où le colosse a posé le pied.</summary>
    private int _dernierPasDuColosse = -1;

    partial void OnDrawingPlaces(IGameTexture texture, FloatRect source, FloatRect destination)
    {
        if (BossVisual == BossVisual.Normal)
        {
            return;
        }

        if (IsMoving && SpriteFrame != _dernierPasDuColosse)
        {
            DungeonWorld.PasDuBoss(this, SpriteFrame);
        }

        _dernierPasDuColosse = IsMoving ? SpriteFrame : -1;
        DungeonWorld.DerriereLeBoss(this, destination, texture, source);
    }

    partial void OnDrawnPlaces(IGameTexture texture, FloatRect source, FloatRect destination)
    {
        if (BossVisual != BossVisual.Normal)
        {
            DungeonWorld.DevantLeBoss(this, texture, source, destination);
        }
    }
}
