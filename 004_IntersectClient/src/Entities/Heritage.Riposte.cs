using Intersect.Client.Core.Sounds;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// La riposte d'un monstre : après assez de coups encaissés, le serveur le dit tenace un moment (l'état
    /// <see cref="EtatHeritage.Tenace"/>) ; les coups n'y font qu'une lueur, puis sa parade lance la riposte.
    /// </summary>
    internal static class Riposte
    {
        internal static readonly Color Teinte = new(255, 0xFF, 0xB0, 0x2E);

        /// <summary>Vrai quand le corps est tenace à cet instant et que la riposte est réglée.</summary>
        internal static bool Tenace(Guid corps, long maintenant) =>
            corps != Guid.Empty && HeritageRiposte.Actif && EtatsVus.Vif(corps, EtatHeritage.Tenace, maintenant);

        internal static bool Tenace(Entity corps) => corps != null && Tenace(corps.Id, Timing.Global.Milliseconds);

        /// <summary>
        /// Un coup sur un corps tenace : seulement la lueur dorée au point de contact.
        /// </summary>
        /// <returns>Vrai : le coup est montré.</returns>
        internal static bool LueurSurUnCorpsTenace(float x, float y, float hauteur, float rayon, float ux, float uy)
        {
            var (contactX, contactY) = Coups.Contact(x, y, hauteur, rayon, ux, uy);
            KiLight.AddFlash(contactX, contactY, Teinte, true);

            return true;
        }

        /// <summary>
        /// La parade du corps lance sa riposte : il cesse d'être tenace, s'éclaire et son coup part.
        /// </summary>
        internal static void SurRiposte(Entity corps)
        {
            var maintenant = Timing.Global.Milliseconds;
            EtatsVus.Noter(corps.Id, EtatHeritage.Tenace, maintenant, 0, Guid.Empty);

            var (x, y) = Effets.PlaceDe(corps);
            KiLight.AddFlash(x, y, Teinte);
            CombatAudio.Play("strongcoup.wav", corps, 0.05f);
        }
    }
}
