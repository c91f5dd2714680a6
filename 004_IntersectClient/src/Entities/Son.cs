using Intersect.Client.Core;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Timing;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>Les bruits du combat à mains nues : frappes, effort, glissades et talons.</summary>
    internal static class Son
    {
        /// <summary>
        /// Strong hits use their own file; every other hit kind shares this one.
        /// </summary>
        private const string Coup = "coup.wav";
        private const string CoupFort = "strongcoup.wav";

        /// <summary>
        /// Played both for a swing whose table asks for it and for a refused hit, always at the
        /// attacker or the local player.
        /// </summary>
        private const string Souffle = "miss.wav";

        /// <summary>Les bruits de la glisse, l'un ou l'autre tiré au hasard à chaque pas.</summary>
        internal const string Glisse1 = "heritage_glisse_1.wav";
        internal const string Glisse2 = "heritage_glisse_2.wav";

        internal const string FichierDesTalons = "heritage_talons_1.wav";
        /// <summary>La distance à laquelle on entend un bruit de combat.</summary>
        private const int DistanceDEcoute = 12;

        /// <summary>
        /// Shared by every draw here, so pitch and slide file vary per call; runs are not
        /// repeatable.
        /// </summary>
        private static readonly Random Hasard = new();

        /// <summary>
        /// Les derniers pieds partis, par frappeur : l'instant de leur départ et s'ils étaient graves.
        /// </summary>
        private static readonly (Guid frappeur, long partLe, bool grave)[] Pieds = new (Guid, long, bool)[PiedsMax];

        /// <summary>
        /// Count of live entries in Pieds, which stays packed at the front with the oldest first.
        /// </summary>
        private static int _pieds;

        /// <summary>
        /// Les fauches reçues par frappeur, pour qu'une fauche se fasse entendre une seule fois alors
        /// qu'elle touche plusieurs personnes. L'empreinte, c'est la fin du geste.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Guid, long> Fauches = new();

        /// <summary>Le fondu, le temps que le bruit de glisse s'éteigne.</summary>
        internal const int FonduDuFrottementMs = 60;

        /// <remarks>Huit glissades en même temps au plus.</remarks>
        internal const int FrottementsMax = 8;

        /// <remarks>La course en deçà de laquelle une glisse ne racle pas.</remarks>
        internal const float FrottementMinPx = 24f;

        /// <summary>
        /// Once eight strikers are remembered, a new one drops the oldest entry at slot zero.
        /// </summary>
        internal const int PiedsMax = 8;
        /// <summary>Trop vieux, un pied ne compte plus.</summary>
        internal const int PiedEntenduMs = 600;

        /// <summary>Au-delà, la mémoire des fauches repart de zéro.</summary>
        internal const int FauchesMax = 16;

        /// <summary>
        /// Appelé à chaque bruit demandé, avec son fichier, l'entité autour de laquelle il sonne et la
        /// hauteur tirée.
        /// </summary>
        internal static Action<string, Entity, float>? Temoin;

        /// <summary>Le nombre de glissades qui chantent en ce moment.</summary>
        internal static int Frottements => _frottements;

        /// <summary>
        /// Packed list of playing slide sounds, oldest first; slots at or past _frottements are
        /// cleared to default.
        /// </summary>
        private static readonly Frottement[] LesFrottements = new Frottement[FrottementsMax];
        private static int _frottements;

        /// <summary>
        /// La hauteur d'un bruit ramenée à ce que le moteur admet, −1 grave … 1 aigu.
        /// </summary>
        internal static float Hauteur(int centiemes) => Math.Clamp(centiemes / 100f, -1f, 1f);

        /// <summary>
        /// La hauteur d'un bruit, piquée au hasard dans la fourchette de ses options.
        /// </summary>
        internal static float HauteurTiree(int centiemes, int hasardCentiemes, double tirage) =>
            Math.Clamp(centiemes / 100f + (float)(Math.Clamp(tirage, 0d, 1d) * 2 - 1) * Math.Max(0, hasardCentiemes) / 100f, -1f, 1f);

        /// <remarks>Le plus fort a son fichier à part.</remarks>
        internal static string FichierDuCoup(CoupHeritage coup) => coup == CoupHeritage.Fort ? CoupFort : Coup;

        /// <remarks>
        /// La hauteur de l'impact : le coup fort et grave prend celle des options, les autres celle
        /// de leur table.
        /// </remarks>
        internal static int CentiemesDeLImpact(CoupHeritage coup, bool critique)
        {
            // Only a strong hit that is also critical takes the option pitch; a critical light hit
            // keeps its table pitch.
            if (critique && coup == CoupHeritage.Fort)
            {
                return Options.Instance.Combat.Heritage.Allure.SonCritiqueCentiemes;
            }

            return HeritageRegles.Table(coup).SonCentiemes;
        }

        /// <summary>
        /// Le fichier qui accompagne une glisse, l'un ou l'autre selon le tirage.
        /// </summary>
        internal static string FichierDuFrottement(double tirage) => tirage < 0.5 ? Glisse1 : Glisse2;

        /// <summary>
        /// Le volume d'un son qui s'éteint : entier jusqu'à <paramref name="depuis"/>, puis décroissant
        /// sur <paramref name="fonduMs"/>, nul ensuite.
        /// </summary>
        internal static float Fondu(long maintenant, long depuis, int fonduMs)
        {
            // Before the fade start the volume is full, so a start time in the future never mutes
            // early.
            if (maintenant <= depuis)
            {
                return 1f;
            }

            // Example: 30 ms into a 60 ms fade gives 1 - 30/60 = 0.5. A zero or negative length
            // jumps straight to silence.
            if (fonduMs > 0 && maintenant - depuis < fonduMs)
            {
                return 1f - (maintenant - depuis) / (float)fonduMs;
            }

            return 0f;
        }

        private static MapSound? Jouer(string fichier, Entity autour, int centiemes, bool auHasard = true)
        {
            var options = Options.Instance.Combat.Heritage;
            // Without randomisation the spread is zero, so the pitch is exactly the requested
            // hundredths, clamped to -1..1.
            var hasard = auHasard ? options.SonHasardCentiemes : 0;
            var hauteur = HauteurTiree(centiemes, hasard, Hasard.NextDouble());

            // The observer sees every request, even when the engine returns no sound.
            Temoin?.Invoke(fichier, autour, hauteur);

            var son = Core.Audio.AddMapSound(fichier, autour.X, autour.Y, autour.MapId, false, 0, DistanceDEcoute, autour);
            if (son is not null)
            {
                // A null sound means nothing plays; the caller gets null back and must handle it.
                son.Pitch = hauteur;
            }

            return son;
        }

        /// <summary>Le bruit de la cible atteinte.</summary>
        internal static void Impact(Entity cible, CoupHeritage coup) => Impact(cible, coup, Global.Milliseconds);

        internal static void Impact(Entity cible, CoupHeritage coup, long maintenant)
        {
            // A strong hit is grave if the kick was critical or if a grave impact was promised
            // earlier for this target.
            var grave = Heritage.Coups.PiedCritique(cible, coup, maintenant) ||
                        (coup == CoupHeritage.Fort && Heritage.ImpactPromisGrave(cible.Id));
            Jouer(FichierDuCoup(coup), cible, CentiemesDeLImpact(coup, grave));

            // Only the local player's strong hits are noted here; strong hits from other strikers
            // are noted when the server confirms them.
            if (coup == CoupHeritage.Fort && Globals.Me is { } moi)
            {
                NoterLePied(moi.Id, grave, maintenant);
            }
        }

        /// <summary>Mémorise qu'un pied vient de partir, grave ou non.</summary>
        internal static void NoterLePied(Guid frappeur, bool grave, long maintenant)
        {
            // An empty id would share one slot among every unknown striker, so it is never stored.
            if (frappeur == Guid.Empty)
            {
                return;
            }

            var index = 0;
            while (index < _pieds && Pieds[index].frappeur != frappeur)
            {
                index++;
            }

            // The striker is new and the list is full: reuse the path below to drop the oldest
            // entry at index zero.
            if (index == _pieds && _pieds == PiedsMax)
            {
                index = 0;
            }

            // Remove the existing or evicted entry while keeping the order, so the newest always
            // goes last and lookups scan from the end.
            if (index < _pieds)
            {
                _pieds--;
                Array.Copy(Pieds, index + 1, Pieds, index, _pieds - index);
            }

            Pieds[_pieds++] = (frappeur, maintenant, grave);
        }

        /// <summary>Le dernier pied de ce frappeur était-il grave, et encore récent ?</summary>
        internal static bool PiedGrave(Guid frappeur, long maintenant)
        {
            // Scanning from the end finds the most recent kick first; there is at most one entry
            // per striker anyway.
            for (var index = _pieds - 1; index >= 0; index--)
            {
                if (Pieds[index].frappeur == frappeur)
                {
                    // A timestamp later than now counts as not recent, so a clock going backwards
                    // cannot make a kick grave. Example: 599 ms old is still grave, 600 ms is not.
                    return Pieds[index].grave && maintenant >= Pieds[index].partLe && maintenant - Pieds[index].partLe < PiedEntenduMs;
                }
            }

            return false;
        }

        /// <remarks>Un retour en salle : les pieds partis sont oubliés.</remarks>
        internal static void OublierLesPieds()
        {
            Array.Clear(Pieds, 0, _pieds);
            _pieds = 0;
        }

        /// <summary>Faut-il entendre cette fauche ? Une seule fois : la première qui la touche la fait.</summary>
        internal static bool PremierSonDeLaFauche(Guid frappeur, long finDuGeste)
        {
            // The same sweep reaches several targets with the same end time; only the first of
            // them plays.
            if (Fauches.TryGetValue(frappeur, out var finEntendue) && finEntendue == finDuGeste)
            {
                return false;
            }

            // The memory is wiped wholesale rather than evicted, so after a wipe one sweep may
            // sound a second time.
            if (Fauches.Count >= FauchesMax)
            {
                Fauches.Clear();
            }

            Fauches[frappeur] = finDuGeste;
            return true;
        }

        /// <summary>Un retour en salle : les fauches entendues sont oubliées.</summary>
        internal static void OublierLesFauches() => Fauches.Clear();

        /// <summary>L'élan d'un coup, avec son souffle quand la table en prévoit un.</summary>
        internal static void Elan(Entity attaquant, CoupHeritage coup)
        {
            // The move is recorded before the sound plays, whether or not the swing has a breath
            // sound.
            Heritage.Coups.Partir(attaquant, coup);

            var table = HeritageRegles.Table(coup);
            if (table.Souffle)
            {
                Jouer(Souffle, attaquant, table.SouffleCentiemes);
            }
        }

        /// <summary>Le souffle joué quand le serveur refuse un coup.</summary>
        internal static void Refus(Entity moi) => Jouer(Souffle, moi, Options.Instance.Combat.Heritage.RefusSonCentiemes, false);

        /// <summary>
        /// Le coup confirmé par le serveur : son bruit est joué s'il n'a pas déjà été entendu.
        /// </summary>
        internal static bool CoupConfirme(Entity? attaquant, Entity cible) =>
            CoupConfirme(attaquant, cible, Global.Milliseconds);

        internal static bool CoupConfirme(Entity? attaquant, Entity? cible, long maintenant)
        {
            // Each early return of true means the hit's sound is already handled elsewhere, so
            // nothing more plays.
            if (attaquant is not null && Kiai.Blesse(attaquant.Id, maintenant))
            {
                return true;
            }

            // The local player's sweeps were already heard on the local prediction.
            if (attaquant is not null && ReferenceEquals(attaquant, Globals.Me) && HeritageRegles.EstUneFauche(Heritage.Coups.CoupDe(attaquant, maintenant)))
            {
                return true;
            }

            if (Heritage.LImpactLocalAttend(attaquant, cible))
            {
                return true;
            }

            /// <remarks>
            /// Une fauche déjà entendue pour ce frappeur ne rechante pas : l'empreinte est la fin du geste.
            /// </remarks>
            if (attaquant is not Player attaque || attaque.CoupEnCours == CoupHeritage.Attente)
            {
                return false;
            }

            if (HeritageRegles.EstUneFauche(attaque.CoupEnCours) &&
                !PremierSonDeLaFauche(attaque.Id, attaque.FinDuDernierCoupHeritage))
            {
                return true;
            }

            // Plays the plain hit file even for a strong move, at that move's table pitch.
            Jouer(Coup, cible, HeritageRegles.Table(attaque.CoupEnCours).SonCentiemes);

            return true;
        }

        /// <summary>
        /// Le coup fort confirmé au point d'impact. Retourne <c>false</c> quand le coup n'était pas fort.
        /// </summary>
        internal static bool CoupFinalConfirme(Entity? attaquant, Entity cible)
        {
            var maintenant = Global.Milliseconds;
            // The local strong hit is still waiting for its impact: promise the grave sound
            // instead of playing now, so Impact can pick it up.
            if (Heritage._impactCoup == CoupHeritage.Fort && Heritage.LImpactLocalAttend(attaquant, cible))
            {
                Heritage.PromettreLeGrave(cible, maintenant);
                return true;
            }

            // The predicted kick on this target was already heard locally, so the confirmation
            // stays silent.
            if (attaquant is not null && ReferenceEquals(attaquant, Globals.Me) &&
                Heritage.ImpactsPredits.CoupDePiedEntendu(cible.Id, maintenant))
            {
                return true;
            }

            if (attaquant is not Player attaque || attaque.CoupEnCours != CoupHeritage.Fort)
            {
                return false;
            }

            // Server-confirmed strong hit from another striker: play it here and note the kick for
            // later grave checks.
            var grave = Heritage.Coups.PiedCritique(cible, CoupHeritage.Fort, maintenant);
            Jouer(CoupFort, cible, CentiemesDeLImpact(CoupHeritage.Fort, grave));
            NoterLePied(attaque.Id, grave, maintenant);
            return true;
        }

        /// <summary>Le bruit des talons sous la cible.</summary>
        internal static void Talons(Entity cible) => Jouer(FichierDesTalons, cible, 0, false);

        /// <summary>
        /// Le bruit de glisse d'un corps, au fichier tiré au hasard.
        /// </summary>
        internal static void Frotter(Entity corps, Dash glissade) =>
            Frotter(corps, glissade, Hasard.NextDouble());

        /// <remarks>Une glisse ne racle qu'à partir de 24 pixels de course.</remarks>
        internal static bool Racle(float dx, float dy) => dx * dx + dy * dy >= 24f * 24f;

        /// <summary>
        /// Compares start and end offsets. Example: a 20 by 10 slide gives 500 squared, below 24
        /// squared (576), so it stays silent.
        /// </summary>
        internal static bool Racle(Dash glissade)
        {
            var (departX, departY) = glissade.StartOffset;
            var (arriveeX, arriveeY) = glissade.EndOffset;

            return Racle(arriveeX - departX, arriveeY - departY);
        }

        internal static void Frotter(Entity corps, Dash glissade, double tirage)
        {
            if (!Racle(glissade))
            {
                return;
            }

            // A body has at most one slide sound: a new step cuts the one still playing.
            for (var index = 0; index < _frottements; index++)
            {
                if (LesFrottements[index].Corps == corps.Id)
                {
                    /// <remarks>Le son du nouveau pas remplace celui du pas interrompu.</remarks>
                    Couper(index);
                    break;
                }
            }

            // The file is checked before allocating a slot; when the engine gives no sound, no
            // slot is taken.
            var son = Jouer(FichierDuFrottement(tirage), corps, 0, auHasard: false);
            if (son is null)
            {
                return;
            }

            /// <remarks>Le plus ancien tombe.</remarks>
            if (_frottements == FrottementsMax)
            {
                Couper(0);
            }

            LesFrottements[_frottements++] = new Frottement { Son = son, Corps = corps.Id, Glissade = glissade };
        }

        /// <remarks>
        /// Chaque glissade qui chante s'éteint en fondu quand son geste finit ou s'arrête.
        /// </remarks>
        internal static void SuivreLesFrottements(long maintenant)
        {
            // Iterating backwards keeps unvisited indices valid when Couper shifts the list down.
            for (var index = _frottements - 1; index >= 0; index--)
            {
                ref var frottement = ref LesFrottements[index];

                if (!frottement.EnFondu)
                {
                    // A slide that ran to its end fades from its scheduled end, so a late frame
                    // skips part of the fade instead of stretching it.
                    if (maintenant >= frottement.Glissade.EndsAt)
                    {
                        /// <remarks>La glisse a tenu l'affiche : son propre dernier instant lance le fondu.</remarks>
                        frottement.FonduDepuis = frottement.Glissade.EndsAt;
                    }
                    else if (Globals.Entities.TryGetValue(frottement.Corps, out var encore) &&
                             encore is not null && ReferenceEquals(encore.Dashing, frottement.Glissade))
                    {
                        /// <remarks>Pas encore terminée : le son suit son geste.</remarks>
                        continue;
                    }
                    else
                    {
                        /// <remarks>
                        /// Le geste s'est arrêté avant sa fin, et le bruit avec lui : jamais une boucle
                        /// orpheline qui joue indéfiniment.
                        /// </remarks>
                        frottement.FonduDepuis = maintenant;
                    }

                    frottement.EnFondu = true;
                }

                // Once the volume reaches zero the sound is stopped and its slot freed.
                var volume = Fondu(maintenant, frottement.FonduDepuis, FonduDuFrottementMs);
                if (volume > 0f)
                {
                    frottement.Son.Fade = volume;
                }
                else
                {
                    Couper(index);
                }
            }
        }

        /// <summary>
        /// Le volume du son de glisse d'un corps, s'il chante.
        /// </summary>
        internal static bool FrottementDe(Guid corps, out float volume)
        {
            for (var index = 0; index < _frottements; index++)
            {
                if (LesFrottements[index].Corps == corps)
                {
                    volume = LesFrottements[index].Son.Fade;
                    return true;
                }
            }

            volume = 0;
            return false;
        }

        /// <remarks>Un changement de salle : pas de son de glisse à suivre pendant la traversée.</remarks>
        internal static void CouperLesFrottements()
        {
            for (var index = _frottements - 1; index >= 0; index--)
            {
                Couper(index);
            }
        }

        /// <summary>
        /// Stops the sound, then closes the gap so order and packing hold, and clears the last slot
        /// so no stale sound reference remains.
        /// </summary>
        private static void Couper(int index)
        {
            LesFrottements[index].Son.Stop();

            _frottements--;
            if (index < _frottements)
            {
                Array.Copy(LesFrottements, index + 1, LesFrottements, index, _frottements - index);
            }

            LesFrottements[_frottements] = default;
        }

        private struct Frottement
        {
            public MapSound Son;
            public Guid Corps;
            public Dash Glissade;

            /// <remarks>Le fondu ne se décide qu'une fois ; il en garde l'instant.</remarks>
            public bool EnFondu;
            public long FonduDepuis;
        }
    }
}
