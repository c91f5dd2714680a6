/*
 * Moves and draws a school of fish shadows around a fishing float, and adds a pixel mask and state
 * enums. Banc.Pas moves each fish by its state: hooked fish trail the float, fleeing fish coast on
 * a decaying velocity, curious fish dart around the float and report nibbles through SurGrignote,
 * and the rest drift between targets with pauses. Dessiner reads the position, Angle, Alpha and
 * Phase that Pas leaves behind. A NaN bouchonX means no float is in the water.
 */
using System;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    private sealed partial class Banc
    {
        public void Pas(float dt, long maintenant, float bouchonX, float bouchonY)
        {
            // The loop walks a copy of Poissons, so the collection can change during the pass, for
            // instance from the nibble callback, without breaking the loop.
            foreach (var poisson in Poissons.ToArray())
            {
                // Alpha eases toward AlphaCible. The factor is capped at 1, so a long frame snaps
                // to the target instead of overshooting it; with dt = 0.1 it closes 26% of the
                // gap.
                poisson.Alpha += (poisson.AlphaCible - poisson.Alpha) * MathF.Min(1f, dt * 2.6f);

                // A hooked fish sits just below the float with a small sinusoidal wobble and faces
                // PI plus a sway, then skips all other movement.
                if (poisson.Etat == EtatPoisson.Ferre && !float.IsNaN(bouchonX))
                {
                    var suivre = MathF.Min(1f, dt * 18f);
                    poisson.X = Lerp(poisson.X, bouchonX + MathF.Sin(maintenant / 38f) * 1.6f, suivre);
                    poisson.Y = Lerp(poisson.Y, bouchonY + 2f + MathF.Cos(maintenant / 51f) * 0.9f, suivre);
                    poisson.Angle += EcartAngle(poisson.Angle, MathF.PI + MathF.Sin(maintenant / 70f) * 0.9f) * MathF.Min(1f, dt * 14f);
                    poisson.Phase += dt * BouillonRx;
                    continue;
                }
                // A hooked fish with no float left goes back to cruising.
                if (poisson.Etat == EtatPoisson.Ferre)
                {
                    poisson.Etat = EtatPoisson.Croisiere;
                }

                if (poisson.Etat == EtatPoisson.Fuite)
                {
                    // The decay is exponential in dt, so a fleeing fish slows by the same amount
                    // per second at any frame rate.
                    var amortir = MathF.Exp(-dt * 4.5f);
                    poisson.Vx *= amortir;
                    poisson.Vy *= amortir;
                    poisson.X += poisson.Vx * dt;
                    poisson.Y += poisson.Vy * dt;
                    if (maintenant > poisson.Jusqua)
                    {
                        poisson.Etat = EtatPoisson.Croisiere;
                        poisson.Pause = maintenant + 120;
                        // Once the flight time has passed, the fish rests for 120 ms and then
                        // heads for a new target around the school's centre.
                        ChoisirCible(poisson, CentreX, CentreY, 22f, 9f);
                    }
                }
                else
                {
                    if (poisson.Etat == EtatPoisson.Curieux && !float.IsNaN(bouchonX))
                    {
                        // Un poisson n'est pas un ressort : il vient, repart tout droit comme un coup de
                        // semonce, ignore le leurre un court instant, puis revient. Le rendez-vous change à
                        // chaque retour.
                        var ecartX = poisson.X - bouchonX;
                        var ecartY = poisson.Y - bouchonY;
                        // The 0.001 floor keeps the divisions below finite when the fish sits
                        // exactly on the float.
                        var ecart = MathF.Max(0.001f, MathF.Sqrt(ecartX * ecartX + ecartY * ecartY));
                        if (poisson.Pause != 0 && maintenant > poisson.Pause)
                        {
                            poisson.Pause = 0;
                            // Targets alternate along the fish's current bearing from the float: 4
                            // units out on one leg, 10 out on the next. Vertical spread is halved.
                            var largeur = poisson.Approche ? 10 : 4;
                            poisson.Approche = !poisson.Approche;
                            // For example, a fish 3 units right of the float with Approche false
                            // gets largeur 4, so CibleX = bouchonX + 4.
                            poisson.CibleX = bouchonX + ecartX / ecart * largeur;
                            poisson.CibleY = bouchonY + 2f + ecartY / ecart * largeur * 0.5f;
                            poisson.Vitesse = 22f;
                        }

                        // A nibble fires only within 7 units of the float and at least 650 ms
                        // after the previous one from the same fish.
                        if (ecart < 7f && maintenant - poisson.DerniereGrignote > 650 && SurGrignote != null)
                        {
                            poisson.DerniereGrignote = maintenant;
                            SurGrignote.Invoke(poisson);
                        }

                        // Une dérive trop longue sans grignotade : l'eau se passe de lui.
                        if (maintenant > poisson.Jusqua)
                        {
                            poisson.Etat = EtatPoisson.Croisiere;
                        }
                    }
                    else if (poisson.Pause != 0 && maintenant > poisson.Pause)
                    {
                        // A wandering fish whose pause has run out picks its next target near the
                        // float if there is one, otherwise around the school's centre.
                        poisson.Pause = 0;
                        if (!float.IsNaN(bouchonX))
                        {
                            ChoisirCible(poisson, bouchonX, bouchonY + 2f, BouillonRy, 5f);
                        }
                        else
                        {
                            ChoisirCible(poisson, CentreX, CentreY, 22f, 9f);
                        }
                    }

                    if (poisson.Pause != 0 && maintenant <= poisson.Pause)
                    {
                        // While paused, velocity shrinks by 20% per call, so the fish keeps
                        // turning only while the speed stays above 2.
                        poisson.Vx *= 0.8f;
                        poisson.Vy *= 0.8f;
                    }
                    else
                    {
                        var vx = poisson.CibleX - poisson.X;
                        var vy = poisson.CibleY - poisson.Y;
                        var dist = MathF.Sqrt(vx * vx + vy * vy);
                        if (dist < 1.2f)
                        {
                            // On arrival within 1.2 units the fish rests, with a shorter base rest
                            // for curious fish than for the others.
                            poisson.Pause = maintenant +
                                (poisson.Etat == EtatPoisson.Curieux ? 180 + Hasard.Next(260) : 300 + Hasard.Next(900));
                            poisson.Vx = poisson.Vy = 0;
                        }
                        else
                        {
                            // The step is capped at the remaining distance, so a fish never
                            // overshoots its target.
                            var pas = MathF.Min(dist, poisson.Vitesse * dt);
                            poisson.Vx = vx / dist * poisson.Vitesse;
                            poisson.Vy = vy / dist * poisson.Vitesse;
                            poisson.X += vx / dist * pas;
                            poisson.Y += vy / dist * pas;
                        }
                    }
                }

                var vitesse = MathF.Sqrt(poisson.Vx * poisson.Vx + poisson.Vy * poisson.Vy);
                // Below a speed of 2 the heading is left alone, so a resting fish keeps its last
                // angle.
                if (vitesse > 2f)
                {
                    poisson.Angle += EcartAngle(poisson.Angle, MathF.Atan2(poisson.Vy, poisson.Vx)) * MathF.Min(1f, dt / 0.12f);
                }

                // Phase grows faster with speed, which speeds up the tail frames chosen in
                // Dessiner.
                poisson.Phase += dt * (3f + vitesse * 0.12f);
            }
        }

        public void Dessiner(float carteX, float carteY, float presence)
        {
            foreach (var poisson in Poissons)
            {
                var opacite = 0.32f * presence * Borne(poisson.Alpha);
                if (opacite <= 0.01f)
                {
                    continue;
                }

                // The tail frames cycle 0,1,0,2. For example, phase 5.7 floors to 5, 5 & 3 is 1,
                // so frame 1 is drawn.
                var image = new[] { 0, 1, 0, 2 }[(int)MathF.Floor(poisson.Phase) & 3];
                DessinerMatriceTournee(OmbresDePoisson[image], 6.5f, 2.5f, null, CouleurOmbreDePoisson, carteX + poisson.X, carteY + poisson.Y, poisson.Angle, false, opacite);
            }
        }
    }

    /// <summary>
    /// Both arrays are row-major at y * Largeur + x. Alpha reads 0 outside the mask, while Couleur
    /// clamps to the nearest edge pixel.
    /// </summary>
    private sealed class Masque
    {
        public required int Largeur;
        public required int Hauteur;
        public required byte[] Alphas;
        public required Color[] Couleurs;

        public byte Alpha(int x, int y)
        {
            if (x >= 0 && y >= 0 && x < Largeur && y < Hauteur)
            {
                return Alphas[y * Largeur + x];
            }

            return 0;
        }

        public Color Couleur(int x, int y)
        {
            return Couleurs[Math.Clamp(y, 0, Hauteur - 1) * Largeur + Math.Clamp(x, 0, Largeur - 1)];
        }
    }

    private enum EtatFlotteur { Range, Main, Vol, Eau, SurLigne, Ramene }
    private enum EtatPrise { Vol, Pendu, Panier }
    private enum FormeBois { Copeau, Eclat, Ecorce }
    private enum Genre { Bois, Sciure, Goutte, Feuille }
    private enum PhaseDePeche { Lancer, Prise, Ramener }
}
