// WIP ONLY, never committed: the other lanes' helpers my windows call, until they land.
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.Items;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Design = Intersect.Client.Interface.Game.Techniques.CharteScreen.Design;

namespace Intersect.Client.Interface.Game.Dungeons
{
    internal static class DungeonHud
    {
        internal static void Diamond(Base renderer, int left, int centerY, int size, Intersect.Color color) { }
    }
    internal static class DungeonEntryWindow
    {
        internal static (IGameTexture Texture, float X, float Y, float Width, float Height)? StandingFrame(string sprite) => null;
    }
}
namespace Intersect.Client.Dungeons
{
    public static class Dungeon
    {
        public static string DifficultyName(Intersect.Framework.Core.GameObjects.Dungeons.DungeonDifficulty difficulty) => "";
        public static Color DifficultyColor(Intersect.Framework.Core.GameObjects.Dungeons.DungeonDifficulty difficulty) => Color.White;
    }
}
namespace Intersect.Client.Interface.Game.Housing
{
    internal static class HouseArt
    {
        public static readonly Color Dark = new(255, 20, 13, 2);
        public static readonly Color ButtonBack = new(242, 10, 14, 24);
        public static void Cta(Base renderer, Design d, Rectangle rect, string label, bool enabled, bool hot, float alpha = 1f) { }
        public static void Hollow(Base renderer, Design d, Rectangle rect, string label, bool hot, float alpha = 1f, Color? color = null) { }
        public static void Zeni(Base renderer, Rectangle rect, int frame = 0, float alpha = 1f) { }
    }
}
namespace Intersect.Client.Interface.Game
{
    public sealed class Annonces
    {
        public static void Histoire(Guid done, Guid next, string giver, string place) { }
    }
}
namespace Intersect.Client.Interface.Game.Enseignements
{
    internal static class MasterTrial
    {
        public static bool InTrial => false;
    }
}
