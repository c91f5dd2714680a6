// WIP ONLY, never committed: the other lanes' helpers my windows call, until they land.
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.Items;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Design = Intersect.Client.Interface.Game.Techniques.CharteScreen.Design;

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
