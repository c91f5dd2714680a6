using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Database;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Tests.World;
using Xunit;

namespace Intersect.Tests.ClientCore;

// La caméra suit une entité sur une carte chargée : ces tests passent avec ceux du monde.
[Collection(WorldCollection.Name)]
public class CameraFollowTests
{
    [Fact]
    public void TheCameraTrailsAStepByAtMostFourPixelsAndJumpsStraightOverTwoTiles()
    {
        var mapId = Guid.NewGuid();
        MapInstance.Lookup.Set(mapId, new MapInstance(mapId));
        var entity = new Entity(Guid.NewGuid(), EntityType.GlobalEntity) { MapId = mapId, X = 5, Y = 5 };
        var database = Globals.Database;

        try
        {
            Globals.Database = new JsonDatabase(Path.Combine(Path.GetTempPath(), $"hcore-{Guid.NewGuid():N}.json"));

            // Le premier relevé ne fait que noter la place.
            Globals.Database.CameraEffects = false;
            Assert.Equal((0f, 0f), CameraFollow.Lag(entity));
            Globals.Database.CameraEffects = true;
            Assert.Equal((0f, 0f), CameraFollow.Lag(entity));

            entity.OffsetX = 3;
            var (small, _) = CameraFollow.Lag(entity);
            Assert.InRange(small, 2f, 3f);

            entity.OffsetX = 23;
            Assert.Equal((4f, 0f), CameraFollow.Lag(entity));

            // Un bond de plus de deux tuiles, même en arrière, n'ajoute rien au retard.
            entity.X -= 3;
            var (afterJump, _) = CameraFollow.Lag(entity);
            Assert.InRange(afterJump, 1f, 4f);

            Globals.Database.CameraEffects = false;
            Assert.Equal((0f, 0f), CameraFollow.Lag(entity));
        }
        finally
        {
            Globals.Database = database;
            MapInstance.Lookup.Remove(mapId);
        }
    }
}
