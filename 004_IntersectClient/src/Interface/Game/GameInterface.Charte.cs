using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.Techniques;

namespace Intersect.Client.Interface.Game;

/// <summary>The charte windows and screens take the keys they know before the menu's.</summary>
public sealed partial class GameInterface
{
    /// <summary>
    /// A key for the charte window or screen on top that takes it (a hotbar key over a technique, the
    /// details key...); true when one did.
    /// </summary>
    internal bool HandleWindowKey(Keys modifier, Keys key)
    {
        for (var index = GameCanvas.Children.Count - 1; index >= 0; index--)
        {
            var handled = GameCanvas.Children[index] switch
            {
                CharteScreen { IsHidden: false } screen => screen.HandleKey(modifier, key),
                FenetreCharte { IsHidden: false } window => window.HandleKey(modifier, key),
                _ => false,
            };
            if (handled)
            {
                return true;
            }
        }

        return false;
    }
}
