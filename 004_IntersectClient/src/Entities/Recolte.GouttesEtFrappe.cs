using Intersect.Framework.Core;
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    private static void AjouterGerbe(Guid mapId, float x, float y, long ne, float[] style, float ampleur, int? graine = null)
    {
        Gerbes.Add(new Gerbe(mapId, x, y, ne, graine ?? Hasard.Next(1000), ampleur, style));
        // Caps the splashes at 24; the oldest goes first.
        if (Gerbes.Count > 24) Gerbes.RemoveAt(0);
    }
    #region Les gouttelettes
    private static void AjouterGoutteDEau(Guid mapId, float x, float y, float h, float vx, float vy, float vh, long ne, int taille, float coinX, float coinY)
    {
        GouttesDEau.Add(new GoutteDEau
        {
            MapId = mapId,
            X = x,
            Y = y,
            H = h,
            Vx = vx,
            Vy = vy,
            Vh = vh,
            Ne = ne,
            Taille = taille,
            Claire = Hasard.Next(2) == 0,
            CoinX = coinX,
            CoinY = coinY,
        });
        // At most 160 drops live at once; beyond that the oldest is dropped, even while still in
        // the air.
        if (GouttesDEau.Count > 160) GouttesDEau.RemoveAt(0);
    }
    /// <summary>
    /// The little drops that are thrown around the hitbox, in every
    /// direction, slowed down then pulled back by gravity
    /// </summary>
    private static void ProjeterGouttes(Guid mapId, float x, float y, long ne, int nombre, float force, float coinX, float coinY)
    {
        for (var i = 0; i < nombre; i++)
        {
            var angle = (float)Hasard.NextDouble() * MathF.PI * 2f;
            // Speeds run from 18 to 52 times the force. Vertical screen speed is cut to 40 % so
            // the spray reads as a flat ellipse on the ground.
            var vitesse = (18f + (float)Hasard.NextDouble() * 34f) * force;
            AjouterGoutteDEau(
                mapId,
                x + MathF.Cos(angle) * 2f,
                y + MathF.Sin(angle),
                3f + (float)Hasard.NextDouble() * 4f,
                MathF.Cos(angle) * vitesse,
                MathF.Sin(angle) * vitesse * 0.4f,
                (70f + (float)Hasard.NextDouble() * 70f) * force,
                ne + Hasard.Next(40),
                Hasard.NextDouble() < 0.35 ? 2 : 1,
                coinX,
                coinY
            );
        }
    }
    /// <summary>
    /// The fall point of a drop: did it reach water?<br />
    /// A drop that lands close to the spot it was thrown from counts as
    /// water; otherwise the tile under it must be a water tile
    /// </summary>
    private static bool TombeDansLEau(GoutteDEau goutte)
    {
        if (!float.IsNaN(goutte.CoinX))
        {
            var dx = goutte.X - goutte.CoinX;
            var dy = goutte.Y - goutte.CoinY;
            // Within a tile and a half of the spot it was thrown from
            if (dx * dx + dy * dy < TailleCase * TailleCase * 2.25f) return true;
        }
        if (!MapInstance.TryGet(goutte.MapId, out var map)) return false;
        var attributs = map.Attributes;
        if (attributs == null) return false;
        var cx = (int)MathF.Floor(goutte.X / TailleCase);
        var cy = (int)MathF.Floor(goutte.Y / HauteurCase);
        // The tile indices are bounds-checked against the attribute grid, so a drop off the map
        // counts as dry.
        return cx >= 0 && cy >= 0 && cx < attributs.GetLength(0) && cy < attributs.GetLength(1) && attributs[cx, cy]?.Type == MapAttributeType.Water;
    }
    private static void MettreAJourGouttes(float dt, long maintenant)
    {
        for (var i = GouttesDEau.Count - 1; i >= 0; i--)
        {
            var goutte = GouttesDEau[i];
            // A drop not yet born does not move, but still counts towards its 3 s lifetime from
            // its birth.
            if (maintenant < goutte.Ne) continue;
            goutte.X += goutte.Vx * dt;
            goutte.Y += goutte.Vy * dt;
            goutte.H += goutte.Vh * dt;
            // Gravity of 420 pixels per second squared pulls the height back down.
            goutte.Vh -= 420f * dt;
            // A drop ends on touching the ground or after 3 s aloft, whichever comes first, and
            // leaves a trace either way.
            if (!(goutte.H <= 0f) && maintenant - goutte.Ne < 3000L) continue;
            GouttesDEau.RemoveAt(i);
            Traces.Add(new TraceDeGoutte(goutte.MapId, goutte.X, goutte.Y, maintenant, TombeDansLEau(goutte)));
            if (Traces.Count > 80) Traces.RemoveAt(0);
        }
    }
    /// <summary>
    /// The ripples and the wet traces, drawn flat on the map
    /// </summary>
    private static void DessinerSurfaceDeLEau(long maintenant)
    {
        // The ripple grows, fades and is gone
        for (var i = RondsDEau.Count - 1; i >= 0; i--)
        {
            var rond = RondsDEau[i];
            var age = maintenant - rond.Ne;
            // A ripple whose birth lies in the future is kept but not drawn.
            if (age > rond.Duree)
            {
                RondsDEau.RemoveAt(i);
                continue;
            }
            if (age < 0L || !MapInstance.TryGet(rond.MapId, out var map)) continue;
            var k = (float)age / rond.Duree;
            var rayon = rond.Rayon * Sortie(k);
            var alpha = rond.Alpha * MathF.Pow(1f - k, 1.4f);
            TracerRond(
                map.X + rond.X,
                map.Y + rond.Y,
                MathF.Max(1f, rayon),
                MathF.Max(1f, rayon * 0.36f),
                rond.Couleur,
                alpha,
                angle =>
                    // Fainter at the back, and broken up here and there by noise
                    (MathF.Sin(angle) > 0f ? 1f : 0.45f)
                    * (Bruit((int)MathF.Floor(angle / (MathF.PI * 2f) * 14f + k * 3f), rond.Graine) < 0.18f * (0.4f + k) ? 0f : 1f)
            );
            // The second, fainter ring only shows its front half, one pixel lower, on thick
            // ripples over 2 pixels.
            if (!rond.Epais || rayon <= 2f) continue;
            TracerRond(
                map.X + rond.X,
                map.Y + rond.Y + 1f,
                MathF.Max(1f, rayon - 1f),
                MathF.Max(1f, (rayon - 1f) * 0.36f),
                rond.Couleur,
                rond.Alpha * 0.35f * (1f - k) * (1f - k),
                angle => MathF.Sin(angle) > 0f ? 1f : 0f
            );
        }
        // The traces, 50 ms per size of the little ring
        for (var i = Traces.Count - 1; i >= 0; i--)
        {
            var trace = Traces[i];
            var age = maintenant - trace.Ne;
            // A trace on water lasts 200 ms; a wet spot on dry ground lasts 420 ms.
            if (age > (trace.Eau ? 200 : 420))
            {
                Traces.RemoveAt(i);
                continue;
            }
            if (!MapInstance.TryGet(trace.MapId, out var map)) continue;
            var x = Arrondi(map.X + trace.X);
            var y = Arrondi(map.Y + trace.Y);
            if (trace.Eau)
            {
                // Capped at stage 3, so the ring lookup stays within the table even at 200 ms.
                var anneaux = MicroRond[Math.Min(3, (int)(age / 50L))];
                foreach (var (ox, oy) in anneaux)
                {
                    Rect(x + ox, y + oy, 1f, 1f, Fondu(Color.White, 0.75f));
                }
            }
            else
            {
                // Wet spot on dry ground: it dries fast
                Rect(x, y, 1f, 1f, Fondu(CouleurTacheHumide, 0.35f * (1f - age / 420f)));
            }
        }
    }
    private static void DessinerGouttesEnLAir(long maintenant)
    {
        foreach (var goutte in GouttesDEau)
        {
            if (maintenant < goutte.Ne || !MapInstance.TryGet(goutte.MapId, out var map)) continue;
            var x = Arrondi(map.X + goutte.X);
            if (goutte.H > 3f) Rect(x, Arrondi(map.Y + goutte.Y), 1f, 1f, Fondu(OmbreDeGoutte, 0.14f));
            Rect(x, Arrondi(map.Y + goutte.Y - goutte.H), goutte.Taille, goutte.Taille, Fondu(goutte.Claire ? Color.White : GoutteClaire, 0.95f));
        }
    }
    /// <summary>
    /// An ellipse of sharp-edged pixels, not anti-aliased, on the precise
    /// map coordinates
    /// </summary>
    private static void TracerRond(float cx, float cy, float rx, float ry, Color couleur, float alpha, Func<float, float> alphaDe)
    {
        // About 1.4 samples per pixel of circumference, and at least 12, so the ring has no gaps.
        var nombre = Math.Max(12, (int)MathF.Ceiling(MathF.PI * 2f * MathF.Max(rx, ry) * 1.4f));
        var pixels = new HashSet<(int, int)>();
        for (var i = 0; i < nombre; i++)
        {
            var angle = i / (float)nombre * MathF.PI * 2f;
            var px = (int)Arrondi(cx + MathF.Cos(angle) * rx);
            var py = (int)Arrondi(cy + MathF.Sin(angle) * ry);
            // The hash set stops two samples rounding to the same pixel from stacking their alpha.
            if (!pixels.Add((px, py))) continue;
            var a = alphaDe(angle);
            if (a <= 0f) continue;
            Rect(px, py, 1f, 1f, Fondu(couleur, alpha * a));
        }
    }
    #endregion
    /// <summary>
    /// The shiver of a harvested tree: its layers sway one after the other
    /// and settle as the shiver fades
    /// </summary>
    private static bool DessinerFrisson(Etat etat, IGameTexture texture, FloatRect source, FloatRect destination, float repousse)
    {
        var age = Vent.Temps - etat.Frisson;
        // The shiver runs only within FrissonDuree of its start.
        if (age < 0d || age > FrissonDuree) return false;
        var cle = (texture, (int)source.X, (int)source.Y, (int)source.Width, (int)source.Height);
        if (!ArbresRecolte.TryGetValue(cle, out var modele))
        {
            modele = ModeleArbre.ConstruireZone(((IAsset)texture).Name ?? "recolte", texture, cle.Item2, cle.Item3, cle.Item4, cle.Item5);
            ArbresRecolte[cle] = modele;
        }
        // Building the tree model can yield null; that is cached too, so this falls back to the
        // normal draw each time.
        if (modele == null) return false;
        // The sway fades quadratically to nothing at the end of the shiver.
        var enveloppe = (float)Math.Pow(1d - age / FrissonDuree, 2d);
        var teinte = repousse >= 1f ? Color.White : Fondu(Color.White, repousse);
        float Decalage(float ampleur, double retard) =>
            etat.SensFrisson * etat.ForceFrisson * ampleur * enveloppe * (float)Math.Sin(13.823007675795091 * Math.Max(0d, age - retard));
        void Calque(int calque, float decalage)
        {
            var zone = new FloatRect(calque * modele.Largeur, 0f, modele.Largeur, modele.Hauteur);
            if (decalage == 0f)
            {
                Graphics.DrawGameTexture(modele.Atlas, zone, destination, teinte, null, GameBlendModes.None, null, 0f, false);
                return;
            }
            // Between two whole pixels: the nearer one drawn fully, the other faded by its share
            Vent.Glisse(decalage, out var bas, out var haut, out var part);
            var (principal, secondaire, poids) = part > 0.5f ? (haut, bas, 1f - part) : (bas, haut, part);
            Graphics.DrawGameTexture(modele.Atlas, zone, new FloatRect(destination.X + principal, destination.Y, destination.Width, destination.Height), teinte, null, GameBlendModes.None, null, 0f, false);
            // A share under 1/64 is too faint to matter, so the second draw is skipped.
            if (poids >= 1f / 64f)
            {
                Graphics.DrawGameTexture(modele.Atlas, zone, new FloatRect(destination.X + secondaire, destination.Y, destination.Width, destination.Height), Fondu(teinte, poids), null, GameBlendModes.None, null, 0f, false);
            }
        }
        // Layers 3 to 5 stay still; layers 2, 1 and 0 sway more and later, so the top whips after
        // the trunk.
        Calque(3, 0f);
        Calque(4, 0f);
        Calque(5, 0f);
        Calque(2, Decalage(0.8f, 0d));
        Calque(1, Decalage(1.3f, 0.025));
        Calque(0, Decalage(1.8f, 0.05));
        return true;
    }
    #region Les pièces de roche
    /// <param name="recolteur">The entity that strikes, or null.</param>
    private static void FrapperRocher(Resource ressource, Etat etat, Entity recolteur, bool precis, long maintenant)
    {
        var masque = MasqueDeLaRoche(ressource, etat);
        if (masque == null || !MapInstance.TryGet(ressource.MapId, out var case_)) return;
        var destination = DestinationDeLaRoche(ressource, etat);
        var cote = 0;
        var coteY = 0;
        if (recolteur != null)
        {
            // The side the striker stands on, seen from the middle of the stone
            var hitbox = recolteur.WorldPos;
            var visee = destination.X + destination.Width / 2f;
            var poseX = hitbox.Width > 0f ? hitbox.X + hitbox.Width / 2f : visee;
            // A dead zone of 6 pixels either side of the middle counts as straight on, so the
            // vertical side is then used instead.
            cote = poseX < visee - 6f ? -1 : poseX > visee + 6f ? 1 : 0;
            if (cote == 0) coteY = recolteur.Y < ressource.Y ? -1 : 1;
        }
        var (ix, iy) = PointDImpactSurLaPierre(masque, etat, cote, coteY);
        // A new blow disarms any pending give-way; ArmerCeder re-arms it only while this stays
        // negative.
        etat.CederDepuis = -1L;
        etat.Frappe = new FrappeDeRoche { Debut = maintenant, Precis = precis, Cote = cote, CoteY = coteY, Ix = ix, Iy = iy, Frappeur = recolteur?.Id ?? Guid.Empty };
        if (recolteur == null) return;
        // The lunge reaches towards the hit spot, capped at 10 pixels
        var elan = 3f;
        if (cote != 0)
        {
            var ecran = recolteur.WorldPos;
            var mainX = ecran.X + ecran.Width / 2f - cote * 13;
            var impactX = destination.X + ix + (cote > 0 ? 1 : 0);
            // The lunge is the gap between the hand, 13 pixels in front of the body's middle, and
            // the bitten pixel, less one pixel, kept within 0 to 10.
            elan = Math.Clamp(MathF.Abs(impactX - mainX) - 1f, 0f, 10f);
        }
        // The pose is kept per entity, so it shows on whoever strikes
        PosesDeFrappe[recolteur.Id] = new PoseDeFrappe { Debut = maintenant, Precis = precis, Elan = elan, Dx = -cote, Dy = cote == 0 ? Math.Sign(ressource.Y - recolteur.Y) : 0 };
    }
    /// <summary>
    /// A timed hit: the blow and its pose become precise, and if the stone
    /// has already let go, more chips fly off
    /// </summary>
    private static void PrecisSurRocher(Resource ressource, Etat etat, Entity recolteur, long maintenant)
    {
        var frappe = etat.Frappe;
        if (frappe == null || frappe.Precis) return;
        frappe.Precis = true;
        // The start time must match, so that only the pose belonging to this very blow is marked
        // precise.
        if (recolteur != null && PosesDeFrappe.TryGetValue(recolteur.Id, out var pose) && pose.Debut == frappe.Debut) pose.Precis = true;
        if (frappe.Libere)
        {
            var masque = MasqueDeLaRoche(ressource, etat);
            if (masque != null && MapInstance.TryGet(ressource.MapId, out var case_))
            {
                var destination = DestinationDeLaRoche(ressource, etat);
                LancerEclatsDePierre(ressource, etat, frappe, masque, destination.X - case_.X, destination.Y - case_.Y, 2, 4, maintenant);
            }
        }
    }
    /// <summary>
    /// The stone breaks: the blow under way, or a new one struck right now,
    /// ends in the break
    /// </summary>
    private static void BriserRocher(Resource ressource, Etat etat, Entity recolteur, long maintenant)
    {
        etat.CederDepuis = -1L;
        var frappe = etat.Frappe;
        if (frappe != null && !frappe.Libere)
        {
            frappe.Casse = true;
            // The final crash plays only once the blow has landed
            if (frappe.Touche)
            {
                etat.EclairGeneral = maintenant;
                if (frappe.Frappeur == Globals.Me?.Id) CombatFeedback.StartShake(2f, 220L, -frappe.Cote, -frappe.CoteY);
                SonDeRoche("recolte_roche_fin.wav", ressource);
                SonDeRoche("recolte_roche_masse.wav", ressource);
            }
        }
        else
        {
            // With no live blow, one is started as if it had begun ContactDuCoup ago, so its
            // contact moment is now and the break lines up with it.
            FrapperRocher(ressource, etat, recolteur, false, maintenant - ContactDuCoup);
            // No blow under way: the one struck now is already a breaking one
            if (etat.Frappe != null) etat.Frappe.Casse = true;
        }
        // The striker's pose shows the break too
        var frappe2 = etat.Frappe;
        // The pose is tied to this blow by its shared start time; a pose from an earlier swing is
        // left unmarked.
        if (frappe2 != null && recolteur != null && PosesDeFrappe.TryGetValue(recolteur.Id, out var pose) && pose.Debut == frappe2.Debut) pose.Casse = true;
    }
    /// <summary>
    /// Once cracked, the stone starts giving way a quarter of a second
    /// later, with a creak
    /// </summary>
    private static void ArmerCeder(Resource ressource, Etat etat, long maintenant)
    {
        // Arming happens at most once per cycle. It is skipped on a dead rock or one without
        // cracks.
        if (etat.CederDepuis >= 0L || ressource.IsDead || etat.Failles.Count == 0) return;
        etat.CederDepuis = maintenant + 250L;
        etat.ProchainRuisseau = etat.CederDepuis;
        // Smoke starts RamenerViteMs after the trickle, both counted from the give-way moment.
        etat.ProchaineFumee = etat.CederDepuis + RamenerViteMs;
        SonDeRoche("recolte_roche_grince.wav", ressource);
    }
    private static void SonDeRoche(string fichier, Entity source)
    {
        if (source != null) CombatAudio.Play(fichier, source, 0.06f);
    }
    /// <summary>
    /// The hold after contact lasts longest on a break (130 ms), then on a timed hit (95 ms), and
    /// is shortest on a plain blow (70 ms).
    /// </summary>
    private static long ArretDuCoup(bool precis, bool casse) => casse ? 130L : precis ? 95L : 70L;
    /// <summary>
    /// Which swing frame the entity shows, or null when it is not swinging
    /// </summary>
    public static int? ImageDeFrappe(Entity entite)
    {
        if (PosesDeFrappe.Count == 0 || !PosesDeFrappe.TryGetValue(entite.Id, out var pose)) return null;
        var age = Timing.Global.Milliseconds - pose.Debut;
        var arret = ArretDuCoup(pose.Precis, pose.Casse);
        if (age < 0L) return null;
        if (age < 110L) return 0;
        // Frame 1 holds from the wind-up's end until contact, plus the stop time and 30 ms; the
        // bite then runs for DureeMorsure, and frame 3 shows until 320 ms after that.
        if (age < ContactDuCoup + arret + 30L) return 1;
        var apresMorsure = age - ContactDuCoup - arret - 30L;
        // Past the bite, frame 3 stays until 320 ms after the hold ends, then null ends the pose.
        if (apresMorsure >= DureeMorsure) return apresMorsure < 320L ? 3 : null;
        return 2;
    }
    /// <summary>
    /// The shift of the swinging entity's sprite along the swing's timeline
    /// </summary>
    private static FloatRect DecalageDeFrappe(Entity entite, FloatRect rectangle)
    {
        if (PosesDeFrappe.Count == 0 || !PosesDeFrappe.TryGetValue(entite.Id, out var pose)) return rectangle;
        var age = Timing.Global.Milliseconds - pose.Debut;
        var arret = ArretDuCoup(pose.Precis, pose.Casse);
        var amplitude = pose.Casse ? 2f : 1f;
        // Moving cancels the offset at once. The stored pose is dropped only here, once it is
        // older than two seconds, so a stale pose never keeps shifting the sprite.
        if (age < 0L || age > ContactDuCoup + arret + 30L + DureeMorsure || entite.IsMoving)
        {
            if (age > 2000L) PosesDeFrappe.Remove(entite.Id);
            return rectangle;
        }
        // Wind-up backwards, the blow forwards, a hold, then back to where
        // the entity stood before the blow
        float decalage;
        if (age < 110L) decalage = -amplitude * Sortie(age / 110f);
        else if (age < ContactDuCoup) decalage = Lerp(-amplitude, pose.Elan, (age - 110L) / 20f);
        else if (age < ContactDuCoup + arret + 30L) decalage = pose.Elan;
        else decalage = Lerp(pose.Elan, 0f, Sortie((age - ContactDuCoup - arret - 30L) / 150f));
        var d = MathF.Round(decalage);   // no half pixel on the gridded sprite
        // Dx is opposite to the side the striker stands on, so the lunge heads towards the stone.
        // A blow from above or below moves along Y instead.
        return new FloatRect(rectangle.X + pose.Dx * d, rectangle.Y + pose.Dy * d, rectangle.Width, rectangle.Height);
    }
    private static Color Melange(Color a, Color b, float k)
    {
        k = Borne(k);
        return new Color(255, (int)(a.R + (b.R - a.R) * k), (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
    }
    private static Color Assombrir(Color c, float k) => new Color(255, (int)(c.R * (1f - k)), (int)(c.G * (1f - k)), (int)(c.B * (1f - k)));
    private static Color Eclaircir(Color c, float k) => Melange(c, Color.White, k);
    /// <summary>
    /// Is the pixel still stone? It must be opaque in the mask and not
    /// worn away
    /// </summary>
    private static bool EstPierre(Masque masque, Etat etat, int x, int y) => masque.Alpha(x, y) >= 128 && (etat.Usure == null || !etat.Usure[y * masque.Largeur + x]);
    private static Masque MasqueDeLaRoche(Resource ressource, Etat etat)
    {
        var texture = etat.Texture ?? ressource.Texture;
        var source = etat.Texture != null ? etat.Source : ressource.RenderSource;
        return MasqueDe(texture, source);
    }
    private static FloatRect DestinationDeLaRoche(Resource ressource, Etat etat) => etat.Texture == null ? ressource.RenderDestination : ressource.DestinationPour(etat.Source, etat.Abaissee);
    /// <summary>
    /// The lowest row that holds an opaque pixel
    /// </summary>
    private static int BasDeLaPierre(Masque masque)
    {
        for (var y = masque.Hauteur - 1; y >= 0; y--)
        {
            for (var x = 0; x < masque.Largeur; x++)
            {
                if (masque.Alpha(x, y) >= 128) return y;
            }
        }
        // A fully transparent mask falls back to the last row.
        return masque.Hauteur - 1;
    }
    /// <summary>
    /// Three tones of the stone, dark, middle and light, taken from its
    /// own opaque pixels sorted by brightness
    /// </summary>
    private static (Color, Color, Color) TonsDeLaPierre(Masque masque)
    {
        var tons = new List<Color>();
        for (var y = 0; y < masque.Hauteur; y++)
        {
            for (var x = 0; x < masque.Largeur; x++)
            {
                if (masque.Alpha(x, y) >= 128) tons.Add(masque.Couleur(x, y));
            }
        }
        // A stone with no opaque pixel gets a fixed grey palette.
        if (tons.Count == 0) return (Hex(0x5F5C57), Hex(0x8C8A85), Hex(0xC4C1B9));
        tons.Sort((a, b) => (a.R + a.G + a.B).CompareTo(b.R + b.G + b.B));
        // Tones are taken at the 12 %, 50 % and 88 % ranks of brightness; the index is clamped to
        // the last one.
        Color Ton(float k) => tons[Math.Min(tons.Count - 1, (int)(tons.Count * k))];
        return (Ton(0.12f), Ton(0.5f), Ton(0.88f));
    }
    /// <summary>
    /// A blow against the left or the right side bites the stone where it
    /// meets the fist's height, searching outwards from that row
    /// </summary>
    private static (int X, int Y) PointDImpactSurLaPierre(Masque masque, Etat etat, int cote, int coteY)
    {
        var largeur = masque.Largeur;
        var hauteur = masque.Hauteur;
        const int dy = HauteurDuPoing;
        if (cote != 0)
        {
            // The fist row sits HauteurDuPoing above the bottom, nudged by a five-step cycle over
            // the gesture count so repeated blows bite at slightly different heights. For example,
            // with a height of 32, a fist height of 10 and the third gesture, the target row is 32
            // - 10 + 1 = 23.
            var yCible = Math.Clamp(hauteur - dy + new[] { 0, -2, 1, -1, 0 }[etat.Gestes % 5], 0, hauteur - 1);
            for (var k = 0; k < hauteur; k++)
            {
                // The search fans out from the target row, alternating below and above: k = 0, 1,
                // 2, 3 gives offsets 0, -1, +1, -2. Rows past the edges are clamped, so the edge
                // row may be tried more than once.
                var y = Math.Clamp(yCible + (k % 2 == 0 ? (k / 2) : -(k / 2 + 1)), 0, hauteur - 1);
                for (var i = 0; i < largeur; i++)
                {
                    // A striker on the left (cote < 0) scans from the left edge, so the first
                    // stone pixel met is the face turned towards them.
                    var x = cote < 0 ? i : largeur - 1 - i;
                    if (EstPierre(masque, etat, x, y)) return (x, y);
                }
            }
            return (largeur / 2, yCible);
        }
        // A blow from above or below targets a column near the middle: from
        // above the first stone from the top, from below the first stone
        // some way above the bottom
        var x0 = Math.Clamp(largeur / 2 + Hasard.Next(-3, 4), 0, largeur - 1);
        if (coteY < 0)
        {
            for (var y = 0; y < hauteur; y++)
            {
                if (EstPierre(masque, etat, x0, y)) return (x0, y);
            }
        }
        else
        {
            // From below, the search starts seven rows above the lowest opaque row and climbs, so
            // the bite lands on the body of the stone rather than its base.
            for (var y = BasDeLaPierre(masque) - 7; y >= 0; y--)
            {
                if (EstPierre(masque, etat, x0, y)) return (x0, y);
            }
        }
        return (x0, hauteur / 2);
    }
    /// <summary>
    /// A nibble taken at the edge of the hit spot: only on the stone still
    /// there at that very moment
    /// </summary>
    private static void Mordre(Masque masque, Etat etat, FrappeDeRoche frappe, int nombre)
    {
        // The wear grid is made lazily, the first time a bite is taken.
        etat.Usure ??= new bool[masque.Largeur * masque.Hauteur];
        // A side blow leans the nibbles into the stone, away from the striker
        var avant = frappe.Cote != 0 ? -frappe.Cote : 0;
        // At most 60 tries, so a spot with no edge pixel nearby cannot loop forever.
        for (var t = 0; t < 60 && frappe.Morsures.Count < nombre; t++)
        {
            var x = frappe.Ix + (int)MathF.Round(((float)Hasard.NextDouble() - 0.5f) * 3f + avant * (float)Hasard.NextDouble() * 1.5f);
            var y = frappe.Iy + (int)MathF.Round(((float)Hasard.NextDouble() - 0.5f) * 6f);
            if (!EstPierre(masque, etat, x, y)) continue;
            // Only a pixel on the edge of the stone is bitten
            var bord = !EstPierre(masque, etat, x - 1, y) || !EstPierre(masque, etat, x + 1, y) || !EstPierre(masque, etat, x, y - 1) || !EstPierre(masque, etat, x, y + 1);
            if (!bord) continue;
            etat.Usure[y * masque.Largeur + x] = true;
            frappe.Morsures.Add((x, y));
        }
    }
    /// <summary>
    /// The crack, from the hit spot across the stone: the main run turns a
    /// little at each step and a branch may set off from its second half
    /// </summary>
    private static Faille AjouterFaille(Masque masque, Etat etat, int ix, int iy, long ne)
    {
        // The centre of the stone still there
        float cx = 0, cy = 0;
        var n = 0;
        for (var y = 0; y < masque.Hauteur; y++)
        {
            for (var x = 0; x < masque.Largeur; x++)
            {
                if (!EstPierre(masque, etat, x, y)) continue;
                cx += x;
                cy += y;
                n++;
            }
        }
        var px = n > 0 ? cx / n : masque.Largeur / 2f;
        var py = n > 0 ? cy / n : masque.Hauteur / 2f;
        // Each new crack turns a bit further from the straight way towards
        // the middle of the stone, with a little randomness
        var direction = etat.Failles.Count;
        // The base turn steps by 0.4 radians over a cycle of four cracks, starting at -0.62.
        var prochaine = -0.62f + direction % 4 * 0.4f + ((float)Hasard.NextDouble() - 0.5f) * 0.35f;
        var chemin = new List<(float X, float Y)>
        {
            (ix, iy),
        };
        // Each step begins at the end point of the previous one; when it
        // leaves the stone, it bends towards the middle and tries again
        float dx = ix, dy = iy;
        var angle = MathF.Atan2(py - iy, (float)px - ix) + prochaine;
        var mesSections = 5 + Hasard.Next(3);
        for (var section = 0; section < mesSections; section++)
        {
            var trouve = false;
            for (var essai = 0; essai < 4 && !trouve; essai++)
            {
                var profil = MathF.Atan2(py - dy, px - dx) - angle;
                // Each retry swings half a radian further towards the centre, so a crack heading
                // off the stone bends back inwards.
                var cherche = angle + ((float)Hasard.NextDouble() - 0.5f) * 0.9f + (essai > 0 ? MathF.Sign(profil == 0 ? 1f : profil) * essai * 0.5f : 0f);
                var longueur = (2.2f + (float)Hasard.NextDouble() * 2.4f);
                var nx = dx + MathF.Cos(cherche) * longueur;
                var ny = dy + MathF.Sin(cherche) * longueur;
                if (!EstPierre(masque, etat, (int)MathF.Round(nx), (int)MathF.Round(ny))) continue;
                angle = cherche;
                dx = nx;
                dy = ny;
                trouve = true;
            }
            if (!trouve) break;   // dead end: no stone left around there
            chemin.Add((dx, dy));
        }
        var faille = new Faille { Ne = ne };
        RasteriserSurLaPierre(chemin, masque, etat, faille.Trait);
        if (chemin.Count >= 4)
        {
            // The branch sets off from a later point of the crack, turned
            // to one side or the other
            var depart = chemin[2 + Hasard.Next(chemin.Count - 3)];
            var chemin2 = new List<(float X, float Y)>
            {
                depart,
            };
            var angle2 = angle + (Hasard.Next(2) == 0 ? 0.95f : -0.95f);
            var x = depart.X;
            var y = depart.Y;
            for (var added = 0; added < 3; added++)
            {
                angle2 += ((float)Hasard.NextDouble() - 0.5f) * 0.8f;
                var l2 = 2f + (float)Hasard.NextDouble() * 2.5f;
                var nx = x + MathF.Cos(angle2) * l2;
                var ny = y + MathF.Sin(angle2) * l2;
                if (!EstPierre(masque, etat, (int)MathF.Round(nx), (int)MathF.Round(ny))) break;
                x = nx;
                y = ny;
                chemin2.Add((x, y));
            }
            RasteriserSurLaPierre(chemin2, masque, etat, faille.Branche);
        }
        etat.Failles.Add(faille);
        etat.Impacts.Add((ix, iy));
        return faille;
    }
    /// <summary>
    /// Each segment of the path, plotted pixel by pixel over the stone
    /// still there, each pixel only once
    /// </summary>
    private static void RasteriserSurLaPierre(List<(float X, float Y)> points, Masque masque, Etat etat, List<(int X, int Y)> pixels)
    {
        var deja = new HashSet<(int X, int Y)>();
        for (var i = 0; i + 1 < points.Count; i++)
        {
            foreach (var p in Segment((int)MathF.Round(points[i].X), (int)MathF.Round(points[i].Y), (int)MathF.Round(points[i + 1].X), (int)MathF.Round(points[i + 1].Y)))
            {
                // Only stone pixels are kept, so a segment crossing a worn gap leaves a hole.
                if (!EstPierre(masque, etat, p.X, p.Y) || !deja.Add(p)) continue;
                pixels.Add(p);
            }
        }
    }
    /// <summary>
    /// The crack draws itself over 90 ms, with at least one pixel from the
    /// first frame so that the blow leaves a trace without delay
    /// </summary>
    private static IEnumerable<(int X, int Y)> PixelsVisibles(Faille faille, long maintenant)
    {
        var progression = Borne((maintenant - faille.Ne) / 90f);
        // At least one pixel shows from the first frame.
        var trait = faille.Trait.Take(Math.Max(1, (int)MathF.Round(faille.Trait.Count * progression)));
        // The branch appears in the second half of the crack's run
        var branche = progression < 0.5f ? Enumerable.Empty<(int X, int Y)>() : faille.Branche.Take((int)MathF.Round(faille.Branche.Count * (progression * 2f - 1f)));
        return trait.Concat(branche);
    }
    #endregion
}
