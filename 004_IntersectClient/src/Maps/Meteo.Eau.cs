using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Maps;

/// <summary>
/// L'eau du monde : où elle est (le masque des analyses), et ce qui s'y passe d'une image à l'autre : les
/// ondes, les gerbes, les gouttes projetées, les poissons qui nagent et sautent.
/// </summary>
public static partial class Meteo
{
    /// <summary>Chute d'une goutte projetée, en pixels par seconde au carré.</summary>
    private const float PesanteurDesGouttes = 260f;

    /// <summary>Durée de vie d'une gerbe : sept couches de 55 ms.</summary>
    private const float VieDUneGerbe = 385f;

    /// <summary>Vrai si le point du monde est sur l'eau d'une carte analysée.</summary>
    private static bool EauMonde(float x, float y) =>
        AnalyseEn(x, y, out var carte) is { } a && a.Eau[((int)MathF.Floor(y) - carte!.Y) * a.L + (int)MathF.Floor(x) - carte.X] == 1;

    /// <summary>
    /// L'analyse de la carte qui contient le point du monde, et la carte ; nulle hors des cartes analysées ou
    /// quand l'analyse n'a pas de masque d'eau entier.
    /// </summary>
    private static Analyse? AnalyseEn(float x, float y, out MapInstance? carte)
    {
        var (px, py) = ((int)MathF.Floor(x), (int)MathF.Floor(y));
        if (_analyseEau is { } derniere && _carteEau is { } sienne && Contient(derniere, sienne, px, py) &&
            Analyses.TryGetValue(sienne.Id, out var encore) && ReferenceEquals(encore, derniere))
        {
            carte = sienne;
            return derniere;
        }

        foreach (var a in Analyses.Values)
        {
            if (Contient(a, a.Carte, px, py))
            {
                (_carteEau, _analyseEau) = (a.Carte, a);
                carte = a.Carte;
                return a;
            }
        }

        carte = null;
        return null;
    }

    private static bool Contient(Analyse a, MapInstance carte, int x, int y) =>
        a.L > 0 && a.Eau.Length == a.L * a.H && !carte.IsDisposed &&
        x >= carte.X && y >= carte.Y && x < carte.X + a.L && y < carte.Y + a.H;

    /// <summary>Une montée rapide qui ralentit à l'arrivée (cubique), de 0 à 1.</summary>
    private static float Sortie(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        var reste = 1f - t;
        return 1f - reste * reste * reste;
    }

    /// <summary>Une onde sur l'eau : elle s'élargit jusqu'à <paramref name="rayon"/> en <paramref name="vie"/> ms, après <paramref name="retard"/> ms d'attente (négatif).</summary>
    private static void AjouterOnde(float x, float y, float vie, float rayon, float force, float retard)
    {
        if (_nbOndesEau >= OndesEau.Length)
        {
            return;
        }

        OndesEau[_nbOndesEau++] = new OndeEau { X = x, Y = y, Age = Math.Min(0f, retard), Vie = vie, Rayon = rayon, Force = force };
    }

    /// <summary>Une gerbe qui jaillit de l'eau, haute de <paramref name="taille"/>.</summary>
    private static void AjouterGerbe(float x, float y, float taille)
    {
        if (_nbGerbesEau >= GerbesEau.Length)
        {
            return;
        }

        GerbesEau[_nbGerbesEau++] = new GerbeEau { X = x, Y = y, Age = 0f, Taille = taille };
    }

    /// <summary><paramref name="nombre"/> gouttes lancées en l'air depuis (x, y), d'autant plus haut et loin que la force est grande.</summary>
    private static void ProjeterGouttes(float x, float y, int nombre, float force)
    {
        for (var i = 0; i < nombre && _nbGouttesEau < GouttesEau.Length; i++)
        {
            var angle = H01() * MathF.Tau;
            var vitesse = (12f + H01() * 38f) * force;
            GouttesEau[_nbGouttesEau++] = new GoutteEau
            {
                X = x,
                Y = y,
                H = 1f,
                Vx = MathF.Cos(angle) * vitesse,
                Vy = MathF.Sin(angle) * vitesse * 0.5f,
                Vh = (40f + H01() * 70f) * force,
                // Un léger décalage pour que les gouttes ne partent pas toutes ensemble.
                Age = -H01() * 60f,
                Claire = H01() < 0.35f,
            };
        }
    }

    /// <summary>L'eau, à chaque image : ondes, gerbes et gouttes vieillissent, les poissons nagent.</summary>
    private static void MajEau(float dt)
    {
        for (var i = 0; i < _nbOndesEau; i++)
        {
            OndesEau[i].Age += dt;
            if (OndesEau[i].Age > OndesEau[i].Vie)
            {
                OndesEau[i--] = OndesEau[--_nbOndesEau];
            }
        }

        for (var i = 0; i < _nbGerbesEau; i++)
        {
            GerbesEau[i].Age += dt;
            if (GerbesEau[i].Age > VieDUneGerbe)
            {
                GerbesEau[i--] = GerbesEau[--_nbGerbesEau];
            }
        }

        var s = dt / 1000f;
        for (var i = 0; i < _nbGouttesEau; i++)
        {
            ref var goutte = ref GouttesEau[i];
            goutte.Age += dt;
            if (goutte.Age < 0f)
            {
                continue;
            }

            goutte.X += goutte.Vx * s;
            goutte.Y += goutte.Vy * s;
            goutte.H += goutte.Vh * s;
            goutte.Vh -= PesanteurDesGouttes * s;
            if (goutte.H > 0f)
            {
                continue;
            }

            // Retombée : un petit rond sur l'eau, rien sur le sol.
            if (EauMonde(goutte.X, goutte.Y))
            {
                AjouterOnde(goutte.X, goutte.Y, 500f, 3f + H01() * 2f, 0.5f, 0f);
            }

            GouttesEau[i--] = GouttesEau[--_nbGouttesEau];
        }

        MajPersonnages();
        MajKiEau();
        MajBancs(dt);
    }

    /// <summary>Oublie toute l'eau en mouvement.</summary>
    private static void ViderEau()
    {
        _nbOndesEau = _nbGerbesEau = _nbGouttesEau = 0;
        Bancs.Clear();
        DepartsKi.Clear();
        ChargesEau.Clear();
        Personnages.Clear();
        RayonsEau.Clear();
        TracesEau.Clear();
        VapeursEau.Clear();
        (_carteEau, _analyseEau) = (null, null);
    }

    /// <summary>
    /// Les bancs de poissons des cartes visibles qui ont assez d'eau : ils nagent où l'eau est profonde, et
    /// de temps en temps l'un d'eux saute.
    /// </summary>
    private static void MajBancs(float dt)
    {
        var maintenant = _t;
        foreach (var carte in _visibles)
        {
            if (Bancs.ContainsKey(carte.Id) || !Analyses.TryGetValue(carte.Id, out var a) || !ReferenceEquals(a.Carte, carte) ||
                a.PointsEau.Length < 400)
            {
                continue;
            }

            var poissons = new Poisson[3 + Hasard.Next(3)];
            for (var i = 0; i < poissons.Length; i++)
            {
                var point = a.PointsEau[Hasard.Next(a.PointsEau.Length)];
                poissons[i] = new Poisson
                {
                    X = point % a.L,
                    Y = point / a.L,
                    Angle = H01() * MathF.Tau,
                    Vitesse = 8f + H01() * 10f,
                    Virage = (H01() - 0.5f) * 0.8f,
                    Taille = 0.7f + H01() * 0.5f,
                    Queue = H01() * MathF.Tau,
                };
            }

            Bancs[carte.Id] = new Banc { Carte = carte, Poissons = poissons, ProchainSaut = maintenant + 6000 + H01() * 12000 };
        }

        foreach (var (id, banc) in Bancs.ToArray())
        {
            if (banc.Carte.IsDisposed || !Analyses.TryGetValue(id, out var a) || !ReferenceEquals(a.Carte, banc.Carte))
            {
                Bancs.Remove(id);
                continue;
            }

            foreach (var p in banc.Poissons)
            {
                MajPoisson(banc.Carte, a, p, dt);
            }

            if (maintenant < banc.ProchainSaut)
            {
                continue;
            }

            banc.ProchainSaut = maintenant + 8000 + H01() * 16000;
            var sauteur = banc.Poissons[Hasard.Next(banc.Poissons.Length)];
            if (sauteur.Saut >= 0f)
            {
                continue;
            }

            var sens = MathF.Cos(sauteur.Angle) >= 0 ? 1f : -1f;
            var (arriveeX, arriveeY) = (sauteur.X + sens * 28f, sauteur.Y + MathF.Sin(sauteur.Angle) * 8f);
            if (!EauLocale(a, arriveeX, arriveeY))
            {
                continue;
            }

            (sauteur.DepartX, sauteur.DepartY, sauteur.ArriveeX, sauteur.ArriveeY, sauteur.Saut) = (sauteur.X, sauteur.Y, arriveeX, arriveeY, 0f);
            AjouterGerbe(banc.Carte.X + sauteur.X, banc.Carte.Y + sauteur.Y, 12f);
            AjouterOnde(banc.Carte.X + sauteur.X, banc.Carte.Y + sauteur.Y, 900f, 10f, 0.8f, 0f);
        }
    }

    private static bool EauLocale(Analyse a, float x, float y)
    {
        var (px, py) = ((int)x, (int)y);
        return px >= 0 && py >= 0 && px < a.L && py < a.H && a.Eau[py * a.L + px] == 1 && a.Dist[py * a.L + px] >= 4;
    }

    private static void MajPoisson(MapInstance carte, Analyse a, Poisson p, float dt)
    {
        if (p.Saut >= 0f)
        {
            p.Saut += dt;
            if (p.Saut < DureeSaut)
            {
                return;
            }

            // Le poisson retombe où il visait, dans une gerbe.
            p.Saut = -1f;
            (p.X, p.Y) = (p.ArriveeX, p.ArriveeY);
            AjouterGerbe(carte.X + p.X, carte.Y + p.Y, 16f);
            AjouterOnde(carte.X + p.X, carte.Y + p.Y, 1100f, 14f, 1f, 0f);
            ProjeterGouttes(carte.X + p.X, carte.Y + p.Y - 2f, 6, 0.9f);
            return;
        }

        var s = dt / 1000f;
        p.Queue += dt * 0.012f;
        p.Angle += p.Virage * s;
        if (H01() < 0.01f)
        {
            p.Virage = (H01() - 0.5f) * 0.8f;
        }

        var (x, y) = (p.X + MathF.Cos(p.Angle) * p.Vitesse * s, p.Y + MathF.Sin(p.Angle) * p.Vitesse * s * 0.6f);
        if (EauLocale(a, x, y))
        {
            (p.X, p.Y) = (x, y);
        }
        else
        {
            // Au bord, le poisson fait demi-tour.
            p.Angle += MathF.PI * (0.6f + H01() * 0.8f);
        }
    }

    /// <summary>L'eau sous les personnages : les vagues des plages, les ondes, les poissons, les sillages et les reflets.</summary>
    private static void DessinerEau(FloatRect vue)
    {
        var t = (float)_t;
        foreach (var carte in _visibles)
        {
            if (Analyses.TryGetValue(carte.Id, out var a) && ReferenceEquals(a.Carte, carte) && a.AEau)
            {
                DessinerVagues(carte, a, vue, t);
            }
        }

        for (var i = 0; i < _nbOndesEau; i++)
        {
            var onde = OndesEau[i];
            if (onde.Age < 0f)
            {
                continue;
            }

            var avance = onde.Age / Math.Max(1f, onde.Vie);
            var rx = onde.Rayon * Sortie(avance);
            TracerOnde(onde.X, onde.Y, rx, rx * 0.45f, 0.5f * onde.Force * (1f - avance), vue);
        }

        foreach (var banc in Bancs.Values)
        {
            foreach (var p in banc.Poissons)
            {
                if (p.Saut >= 0f)
                {
                    continue;
                }

                // L'ombre d'un poisson sous la surface : un fuseau sombre qui ondule de la queue.
                var (cx, cy) = (banc.Carte.X + p.X, banc.Carte.Y + p.Y);
                if (!Dedans(cx, cy, vue, 10f))
                {
                    continue;
                }

                var (dx, dy) = (MathF.Cos(p.Angle), MathF.Sin(p.Angle) * 0.6f);
                var longueur = 7f * p.Taille;
                for (var k = -longueur; k <= longueur; k += 1f)
                {
                    var ondule = k < 0 ? MathF.Sin(p.Queue + k * 0.5f) * (-k / longueur) : 0f;
                    Pt(cx + dx * k - dy * ondule, cy + dy * k + dx * ondule, 20, 40, 60, 0.22f * (1f - MathF.Abs(k) / (longueur + 1f)));
                }
            }
        }

        DessinerSillages(vue);
        DessinerChargesSurLEau(vue);
        DessinerRefletsPersonnages(vue);
    }
}
