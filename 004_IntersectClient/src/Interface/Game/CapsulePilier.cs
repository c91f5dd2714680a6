using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Le pilier de lumière qui se dresse sur le joueur quand il trouve une capsule dorée : l'annonce de
/// la capsule l'allume ; il monte, tient, puis s'efface.
/// </summary>
public sealed class CapsulePilier : Base
{
    private const long MonteeMs = 300;

    private const long DureeMs = 1800;

    private static long _allumeA = -DureeMs;

    public CapsulePilier(Base parent) : base(parent, nameof(CapsulePilier))
    {
        MouseInputEnabled = false;
        IsHidden = true;
    }

    /// <summary>Allume le pilier sur le joueur.</summary>
    public static void Allumer() => _allumeA = Timing.Global.MillisecondsUtc;

    /// <summary>Le temps depuis l'allumage, tant que le pilier brille.</summary>
    private static long? Age => Timing.Global.MillisecondsUtc - _allumeA is var age and >= 0 and < DureeMs ? age : null;

    public void Update()
    {
        IsHidden = Age == null || Globals.Me == null;
        if (!IsHidden && Parent is { } ecran && (Width != ecran.Width || Height != ecran.Height))
        {
            SetBounds(0, 0, ecran.Width, ecran.Height);
        }

        // Sous les fenêtres et le HUD : le pilier appartient au monde.
        SendToBack();
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        if (Age is not { } age || Globals.Me is not { } me || Parent is not Canvas ecran)
        {
            return;
        }

        // Le pied du joueur, de la vue du monde à l'écran puis au canvas.
        var zoom = Core.Graphics.ZoomDeLaVue / Math.Max(0.01f, ecran.Scale);
        var pied = me.Center;
        var x = (int)((pied.X - Core.Graphics.CurrentView.X) * zoom);
        var sol = (int)((pied.Y - Core.Graphics.CurrentView.Y) * zoom);

        var montee = Math.Min(1f, age / (float)MonteeMs);
        var eclat = age < DureeMs - 600 ? 1f : (DureeMs - age) / 600f;
        var hauteur = (int)(sol * montee);
        var largeur = (int)(48 * zoom / 2f);
        var colonne = new Rectangle(x - largeur / 2, sol - hauteur, largeur, hauteur);
        TechniqueArt.GlowRect(skin.Renderer, new Rectangle(colonne.X - largeur, colonne.Y, largeur * 3, hauteur), TechniqueArt.Alpha(TechniqueArt.Gold, 0.35f * eclat));
        TechniqueArt.GlowRect(skin.Renderer, colonne, TechniqueArt.Alpha(TechniqueArt.GoldPale, 0.8f * eclat));
    }
}
