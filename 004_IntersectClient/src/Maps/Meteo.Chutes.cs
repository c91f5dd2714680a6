/*
 * Detects waterfalls on a map and caches them for each map instance, then draws and sounds them. A
 * fall is a run of lower-layer tiles taken from columns 12 and 13 of one named tileset. Each frame
 * its water, river, ground and air effects are drawn into CPU pixel buffers, uploaded as textures
 * and drawn with additive blending. The ground and air buffers are refreshed on alternate frames.
 * Sound volume eases toward the loudest fall near the player. Any exception in drawing or sound
 * sets _chutesEnPanne, which switches all of this off. The same file also rebuilds a map's shadows
 * on a worker task when its broken tiles change; the results are queued and turned into textures
 * between frames.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Numerics;

using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.MonoGame.Graphics;
using Intersect.Client.Networking;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
	/// <summary>
	/// Quelles lignes de la planche le cache redesine, selon ou l'on en est de la materialisation.
	/// </summary>
	internal static (int, int, int)? DefilementDeChute(string planche, int colonne, int rangee)
	{
		// After a failure the caller gets no scrolling range for any tile.
		if (_chutesEnPanne) return null;
		if (colonne is < 12 or > 13) return null;
		// The row range is inclusive at both ends, from the lip row to the foot row.
		if (rangee is < RangeeDeLaLevre or > RangeeDuPied) return null;
		// The name is compared as given, case-insensitively; LignesDeChute compares only the file
		// name of the texture.
		if (!string.Equals(planche, PlancheDesChutes, StringComparison.OrdinalIgnoreCase)) return null;
		// The row is made relative to the lip, so the lip row itself gives offset 0. The third
		// value returned is the curtain row.
		var (premiere, derniere) = Cascades.LignesQuiDefilent(rangee - RangeeDeLaLevre, MargeOmbres);
		return (premiere, derniere, RangeeDuRideau);
	}

	/// <summary>
	/// Quelles lignes du rideau sont du rideau, pour les colonnes 12 et 13 des rangées de chute.
	/// </summary>
	internal static (int, int)? LignesDeChute(IGameTexture planche, int colonne, int rangee)
	{
		// Unlike DefilementDeChute, this does not check the failure flag, so Reperer can still
		// detect falls after a failure.
		if (colonne is not (12 or 13)) return null;
		if (rangee is < RangeeDeLaLevre or > RangeeDuPied) return null;
		if (!string.Equals(Path.GetFileName(planche.Name ?? ""), PlancheDesChutes, StringComparison.OrdinalIgnoreCase)) return null;
		return Cascades.LignesDeChute(rangee - RangeeDeLaLevre, MargeOmbres);
	}

	/// <summary>
	/// Scroll offset in pixels: the floored product of time and speed, wrapped into one tile
	/// height. For example, 70.4 with 32-pixel tiles gives 70 % 32 = 6. Math.Max keeps a zero
	/// height from dividing by zero.
	/// </summary>
	internal static int GlissementDesChutes(int hauteurDeTuile)
		=> (int)(Math.Floor(HeureDesChutes() * VitesseDuRideau) % Math.Max(1, hauteurDeTuile));

	/// <summary>
	/// Les chutes d'une carte, repérées une fois pour toutes tant que la même carte est chargée.
	/// Un peu de ménage suit chaque nouveau repérage.
	/// </summary>
	private static List<ChuteVue> ChutesDe(MapInstance carte)
	{
		// A cache entry counts only if it holds this exact MapInstance object. A reloaded map with
		// the same id is a new object, so the old buffers are released and the map is scanned
		// again.
		if (ChutesParCarte.TryGetValue(carte.Id, out var chutes))
		{
			// An empty result is cached too, so a map with no falls is not scanned again; callers
			// get null and skip it.
			if (ReferenceEquals(chutes.Carte, carte)) return chutes.Chutes.Count == 0 ? null : chutes.Chutes;
			foreach (var plus in chutes.Chutes) plus.Liberer();
		}
		var lues = Reperer(carte);
		ChutesParCarte[carte.Id] = new ChutesDeCarte { Carte = carte, Chutes = lues };
		if (lues.Count > 0) ApplicationContext.Context.Value?.Logger.LogInformation("Cascades de {Carte} : {Nombre} chute(s), {Detail}", carte.Name, lues.Count,
			string.Join(" ; ", lues.Select(c => $"{c.Couche} x {c.Chute.X0}-{c.Chute.X1}, rideau {c.Chute.Rideau}, pied {c.Chute.Pied}")));
		// Old entries are evicted only here, right after a new scan.
		MenageDesChutes();
		return lues.Count == 0 ? null : lues;
	}

	private static List<ChuteVue> Reperer(MapInstance carte)
	{
		var chutes = new List<ChuteVue>();
		var tuileW = Options.Instance.Map.TileWidth;
		var tuileH = Options.Instance.Map.TileHeight;
		var largeurEnTuiles = Options.Instance.Map.MapWidth;
		var hauteurEnTuiles = Options.Instance.Map.MapHeight;
		var basses = Options.Instance.Map.Layers.LowerLayers;
		var couches = Options.Instance.Map.Layers.LowerLayers
			.Concat(Options.Instance.Map.Layers.MiddleLayers)
			.Concat(Options.Instance.Map.Layers.UpperLayers)
			.ToList();

		// Detection returns nothing unless both tile width and tile height equal MargeOmbres.
		if (carte.Layers == null || tuileW != MargeOmbres || tuileH != MargeOmbres) return chutes;
		foreach (var noms in basses)
		{
			// Layers that are missing or smaller than the configured map size are skipped, so the
			// indexing below stays in bounds.
			if (!carte.Layers.TryGetValue(noms, out var tuiles) ||
				tuiles.GetLength(0) < largeurEnTuiles || tuiles.GetLength(1) < hauteurEnTuiles) continue;
			// The callback returns the tileset row of a fall tile, or -1 for any other tile.
			// Trouver yields each fall as a tile column range (end inclusive), a lip row and a
			// foot row.
			foreach (var (x0T, x1T, lT, pT) in Cascades.Trouver(
				(x, y) => tuiles[x, y].TilesetTexture is IGameTexture planche &&
					LignesDeChute(planche, tuiles[x, y].X, tuiles[x, y].Y) != null ? tuiles[x, y].Y : -1,
				largeurEnTuiles, hauteurEnTuiles))
			{
				// Tile coordinates become pixels, and the inclusive end column gets +1. For
				// example, columns 3..4 with 32-pixel tiles give x from 96 to 160.
				var chute = new Cascades.Chute(x0T * tuileW, (x1T + 1) * tuileW, lT * tuileH, pT * tuileH);
				var couvertes = new HashSet<(int, int)>();
				// Only layers after this one in the combined lower, middle and upper order are
				// checked, because those are the layers drawn over the fall.
				foreach (var nomCouche in couches.Skip(couches.IndexOf(noms) + 1))
				{
					if (!carte.Layers.TryGetValue(nomCouche, out var cases) ||
						cases.GetLength(0) < largeurEnTuiles || cases.GetLength(1) < hauteurEnTuiles) continue;
					for (var y = lT; y < pT; y++)
					{
						for (var x = x0T; x <= x1T; x++)
						{
							// A cell with an empty tileset id or negative source coordinates holds
							// no tile, so it does not cover the fall.
							if (cases[x, y].TilesetId == Guid.Empty ||
								cases[x, y].X < 0 || cases[x, y].Y < 0) continue;
							// Rows run from the lip up to but not including the foot. The glowing
							// threads later skip cells recorded here.
							couvertes.Add((x, y)); 
						}
					}
				}
				// Half-width of the ground buffer. The buffer is centred on the fall, starts 48
				// pixels above the foam line, and is capped at 1024 wide and 512 high.
				var more = (int)Math.Ceiling(chute.Mesure(256));
				var centreX = (chute.X0 + chute.X1) / 2;
				// The air buffer starts at the curtain or at LampadairePiedY above the foam,
				// whichever is higher on screen. It reaches 56 pixels below the foam.
				var coupure = Math.Min(chute.Rideau, chute.Ecume - LampadairePiedY);
				chutes.Add(new ChuteVue
				{
					Chute = chute,
					Couche = noms,
					CasesCouvertes = couvertes,
					Eau = new Cascades.Tampon(chute.X0, chute.Rideau, chute.Largeur, chute.Pied - chute.Rideau),
					Riviere = new Cascades.Tampon(chute.X0, chute.Riviere, chute.Largeur, chute.Rideau - chute.Riviere),
					Sol = new Cascades.Tampon(
						centreX - more, chute.Ecume - 48,
						Math.Min(2 * more, 1024),
						Math.Min(60 + (int)Math.Ceiling(chute.Mesure(150)), 512)),
					Air = new Cascades.Tampon(
						chute.X0 - 8, coupure,
						chute.Largeur + TuilesPourLAuDela, chute.Ecume + 56 - coupure),
				});
			}
		}
		return chutes;
		
	}

	/// <summary>
	/// Les lucioles d'une chute, posées une fois pour toutes, hors de l'eau et à l'écart du rideau.
	/// </summary>
	private static void PoserLesLucioles(MapInstance carte, ChuteVue v)
	{
		// Positions are placed only once per fall. A fall that got none is tried again on later
		// calls.
		if (v.Lucioles.Length > 0) return;
		// Placement needs the analysis of this same map instance and a water mask with exactly L*H
		// entries; otherwise nothing is placed this time.
		if (!Analyses.TryGetValue(carte.Id, out var a) || !ReferenceEquals(a.Carte, carte)) return;
		if (a.Eau.Length != a.L * a.H) return;
		var c = v.Chute;
		var posees = new List<(float, float)>();
		var voulues = c.Nombre(18);
		// Up to 400 tries. Tirage is seeded with the try index and the map id's hash, so the same
		// map gets the same positions.
		for (var essai = 0; essai < 400 && posees.Count < voulues; essai++)
		{
			var x = (int)((c.X0 + c.X1) / 2.0 + (Cascades.Tirage(essai, carte.Id.GetHashCode()) - 0.5) * c.Mesure(420));
			var y = (int)(c.Ecume - 240 + Cascades.Tirage(essai, 977) * 560);
			// Candidates must lie at least 8 pixels inside the analysed area.
			if (x < 8 || y < 8 || x >= a.L - 8 || y >= a.H - 8) continue;
			if (a.Eau[y * a.L + x] != 0) continue;                 // pas sur l'eau
			// This keeps a box clear around the fall, 12 pixels beyond each side and from the lip
			// to 8 pixels below the foam.
			if (x >= c.X0 - 12 && x < c.X1 + 12 && y >= c.Levre && y < c.Ecume + 8) continue; 
			posees.Add((x, y));
		}
		v.Lucioles = posees.ToArray();
	}

	/// <summary>
	/// On ne garde pas toutes les chutes repérées depuis le début.
	/// </summary>
	private static void MenageDesChutes()
	{
		// Eviction starts only when more than 12 maps are cached and the player is on a map.
		if (ChutesParCarte.Count <= 12 ||
			Globals.Me?.MapInstance is not MapInstance ici) return;

		// The loop walks a snapshot, so entries can be removed while it runs. Entries within two
		// grid cells of the player are kept only if their instance is still the loaded one.
		foreach (var (id, chutes) in ChutesParCarte.ToArray())
		{
			// On garde ce qui est proche et encore chargé tel quel.
			if (Math.Abs(chutes.Carte.GridX - ici.GridX) <= 2 &&
				Math.Abs(chutes.Carte.GridY - ici.GridY) <= 2 &&
				MapInstance.TryGet(id, out var encore) && ReferenceEquals(encore, chutes.Carte)) continue;
			foreach (var chute in chutes.Chutes) chute.Liberer();
			ChutesParCarte.Remove(id);
		}
	}

	private static bool ChuteALEcran(MapInstance carte, Cascades.Tampon tampon)
	{
		// Visible when the buffer's rectangle, shifted by the map's world position, touches the
		// world viewport; the edges count as touching.
		var vue = Core.Graphics.WorldViewport;

		return carte.X + tampon.X + tampon.L >= vue.Left
			&& carte.X + tampon.X <= vue.Right
			&& carte.Y + tampon.Y + tampon.H >= vue.Top
			&& carte.Y + tampon.Y <= vue.Bottom;
	}

	/// <summary>
	/// Une texture manquante se fait toujours ; sinon l'air et le sol se refont chacun une image
	/// sur deux, tour à tour.
	/// </summary>
	private static bool ARefaire(IGameTexture texture, int tour)
		=> texture == null || (_imageDesChutes & 1) == tour;

	private static void Envoyer(Cascades.Tampon tampon, ref IGameTexture texture, string nom)
	{
		// Without a MonoRenderer nothing is uploaded, and the texture stays as it was.
		if (Core.Graphics.Renderer is not MonoRenderer renderer) return;
		// The existing texture's pixels are replaced in place when that works. Otherwise the old
		// texture is disposed and a new one is created under the given name. The ref parameter
		// updates the caller's field.
		if (texture == null || !MonoRenderer.RemplacerPixels(texture, tampon.Rgba))
		{
			texture?.Dispose();
			texture = renderer.CreerTexturePixels(nom, tampon.L, tampon.H, tampon.Rgba);
		}
	}

	private static void Poser(MapInstance carte, Cascades.Tampon tampon, IGameTexture texture)
	{
		// Drawn at full white, full opacity and additive blend, so empty pixels add nothing.
		if (texture != null) Texture(texture, carte.X + tampon.X, carte.Y + tampon.Y,
			tampon.L, tampon.H, 255, 255, 255, 1f, GameBlendModes.Add);
	}

	private static void PoserTampon(MapInstance carte, Cascades.Tampon tampon, ref IGameTexture texture, string nom)
	{
		Envoyer(tampon, ref texture, nom);
		Poser(carte, tampon, texture);
	}

	/// <summary>
	/// L'eau relevée par l'analyse de la carte ; nulle part si l'analyse manque ou ne va plus.
	/// </summary>
	private static Func<int, int, bool> EauDe(MapInstance carte)
		=> Analyses.TryGetValue(carte.Id, out var a) && ReferenceEquals(a.Carte, carte) && a.Eau.Length == a.L * a.H
			? (x, y) => x >= 0 && y >= 0 && x < a.L && y < a.H && a.Eau[y * a.L + x] != 0
			: (_, _) => false;

	/// <summary>
	/// Appelée quand le rendu d'une chute échoue.
	/// </summary>
	private static void PanneDesChutes(Exception exception)
	{
		// The flag is set once and nothing here clears it; every drawing and sound method returns
		// early while it is set.
		if (_chutesEnPanne) return;
		_chutesEnPanne = true;
		ApplicationContext.Context.Value?.Logger.LogError(exception, "Cascades coupees apres un incident");
		try
		{
			CouperSonDesChutes();
			foreach (var carte in ChutesParCarte.Values)
				foreach (var chute in carte.Chutes) chute.Liberer();
			ChutesParCarte.Clear();
		}
		catch { /* le moteur ne doit pas être fragilisé par sa propre sortie */ }
	}

	internal static void DessinerChutesDeLaCouche(MapInstance carte, string couche)
	{
		// Skipped indoors, before Pret() reports ready, and after a failure.
		if (_chutesEnPanne || !Pret() || _zone == GenreZone.Interieur) return;
		try
		{
			var chutes = ChutesDe(carte);
			if (chutes == null) return;
			var maintenant = HeureDesChutes();
			var lampes = Math.Clamp(_etal.Lampes, 0f, 1f);
			// Above 98% lamp level the curtain is not drawn at all. Below that its strength is
			// 0.62*(1-lamps), so lamps at 0.5 give 0.31.
			if (lampes > .98f) return;
			foreach (var v in chutes)
			{
				// Only falls detected on the layer now being drawn are handled; the others wait
				// for their own layer's call.
				if (v.Couche != couche || !ChuteALEcran(carte, v.Eau)) continue;
				v.Eau.Vider();
				Cascades.Filets(v.Eau, v.Chute, maintenant, 0.62 * (1f - lampes));
				// The name holds the map id, X0 and the foot, so each fall keeps its own texture.
				PoserTampon(carte, v.Eau, ref v.TexEau,
					$"cascade/eau/{carte.Id}/{v.Chute.X0}/{v.Chute.Pied}");
			}
		}
		catch (Exception exception) { PanneDesChutes(exception); }
	}

	private static void DessinerChutesAuSol()
	{
		if (_chutesEnPanne) return;
		try
		{
			// This counter drives ARefaire. The ground is refreshed on even counts and the air on
			// odd counts.
			_imageDesChutes++;
			var maintenant = HeureDesChutes();
			foreach (var carte in _visibles)
			{
				var chutes = ChutesDe(carte);
				if (chutes == null) continue;
				foreach (var v in chutes)
				{
					var eau = EauDe(carte);
					
					// The river is refreshed every frame it is visible; only the ground
					// alternates.
					if (ChuteALEcran(carte, v.Riviere))
					{
						v.Riviere.Vider();
						Cascades.Courant(v.Riviere, v.Chute, maintenant, eau);
						PoserTampon(carte, v.Riviere, ref v.TexRiviere,
							$"cascade/riviere/{carte.Id}/{v.Chute.X0}/{v.Chute.Pied}");
					}

					if (!ChuteALEcran(carte, v.Sol)) continue;
					if (ARefaire(v.TexSol, 0))
					{
						v.Sol.Vider();
						Cascades.Ondes(v.Sol, v.Chute, maintenant, eau);
						Cascades.Panache(v.Sol, v.Chute, maintenant);
						Cascades.Embruns(v.Sol, v.Chute, maintenant, eau);
						Envoyer(v.Sol, ref v.TexSol, $"cascade/sol/{carte.Id}/{v.Chute.X0}/{v.Chute.Pied}");
					}
					// The last uploaded ground texture is drawn every frame, even on frames when
					// it is not refreshed.
					Poser(carte, v.Sol, v.TexSol);
				}
			}
		}
		catch (Exception exception) { PanneDesChutes(exception); }
	}

	private static void DessinerChutesApresNuit(in Etalonnage e)
	{
		if (_chutesEnPanne) return;
		try
		{
			var maintenant = HeureDesChutes();
			var lampes = Math.Clamp(e.Lampes, 0f, 1f);
			// Combined precipitation is clamped to 1. The rainbow fades with lamps and with any
			// weather: sun 1, lamps 0.2 and no weather give 0.8.
			var autre = Math.Clamp(_p.Pluie + _p.Orage + _p.Neige + _p.Sable, 0f, 1f);
			var arc = Math.Clamp(e.Soleil, 0f, 1f) * (1f - lampes) * (1f - autre);
			// Fireflies need lamp light and weaken with each kind of precipitation.
			var luciole = lampes * (1f - _p.Pluie) * (1f - _p.Sable) * (1f - _p.Orage) * (1f - _p.Neige);
			foreach (var carte in _visibles)
			{
				var chutes = ChutesDe(carte);
				if (chutes == null) continue;
				foreach (var v in chutes)
				{
					if (ChuteALEcran(carte, v.Air))
					{
						if (ARefaire(v.TexAir, 1))
						{
							v.Air.Vider();
							// Glowing threads are drawn only above 2% lamp level. Shifting by 5
							// divides a pixel coordinate by 32, giving the cell compared against
							// CasesCouvertes.
							if (lampes > .02f)
								Cascades.Filets(v.Air, v.Chute, maintenant, 0.5 * lampes,
									aPart: (x, y) => !v.CasesCouvertes.Contains((x >> 5, y >> 5)));
							Cascades.Brume(v.Air, v.Chute, maintenant, lampes);
							Cascades.ArcEnCiel(v.Air, v.Chute, maintenant, arc);
							Envoyer(v.Air, ref v.TexAir, $"cascade/air/{carte.Id}/{v.Chute.X0}/{v.Chute.Pied}");
						}
						Poser(carte, v.Air, v.TexAir);
					}
					// Fireflies are drawn only above 5% strength and only when the halo texture
					// exists.
					if (luciole <= .05f || _texHalo == null) continue;
					PoserLesLucioles(carte, v);
					for (var n = 0; n < v.Lucioles.Length; n++)
					{
						// Each firefly moves around its stored map position, shifted to world
						// space, and d scales its brightness.
						var (x, y, d) = Cascades.Luciole(n, carte.X + v.Lucioles[n].Item1, carte.Y + v.Lucioles[n].Item2, maintenant);
						var eclat = (float)d * luciole;
						// An 18-pixel halo centred on the point (offset by 9), with a brighter dot
						// drawn on top.
						Texture(_texHalo, (float)x - 9, (float)y - 9, 18, 18,
							200, 255, 120, .55f * eclat, GameBlendModes.None);
						Pt((float)x, (float)y, 240, 255, 170, eclat, GameBlendModes.None);
					}
				}
			}
		}
		catch (Exception exception) { PanneDesChutes(exception); }
	}

	private static void MajSonDesChutes(float dt)
	{
		if (_chutesEnPanne) return;
		try
		{
			var cible = 0f;
			// The target stays 0 indoors, while inactive, or with no player, so the sound fades
			// out.
			if (_zone != GenreZone.Interieur && _actif &&
				Globals.Me is Player moi)
			{
				var position = moi.Origin;
				foreach (var carte in ChutesParCarte.Values)
				{
					if (!carte.Carte.IsLoaded) continue;
					foreach (var chute in carte.Chutes)
					{
						// Le son vient de l'écume, au plus près du joueur sur la largeur de la chute.
						var levre = Math.Clamp(position.X,
							carte.Carte.X + chute.Chute.X0,
							carte.Carte.X + chute.Chute.X1);
						var yEcume = carte.Carte.Y + chute.Chute.Ecume;
						var distance = MathF.Sqrt((position.X - levre) * (position.X - levre) +
							(position.Y - yEcume) * (position.Y - yEcume));
						var niveau = 1 - Math.Clamp((distance - PleinSon) / (MargeOmbres * 18.5f), 0f, 1f);
						cible = Math.Max(cible, MathF.Pow(niveau, 1.6f));
					}
				}
			}

			// Exponential easing with time constant 450. For example, dt 16 moves the level about
			// 3.5% of the way toward the target.
			_niveauDesChutes += (cible - _niveauDesChutes) * (1 - MathF.Exp(-dt / 450f));
			var volume = (int)MathF.Round(_niveauDesChutes * 62);
			if (volume > 0)
			{
				_silenceDesChutes = 0f;
				// A new loop is made when none is loaded. If it fails to load or register, it is
				// stopped and dropped, and the next call tries again.
				if (_sonDesChutes is not { Loaded: true })
				{
					BoucleDeChute son = new();
					if (!son.Loaded || !Core.Audio.AjouterSonMeteo(son))
					{
						son.Stop();
						son = null;
					}
					_sonDesChutes = son;
				}
				if (_sonDesChutes != null) _sonDesChutes.Volume = volume;
			}
			else if (_sonDesChutes is { Loaded: true })
			{
				_sonDesChutes.Volume = 0;
				// At zero volume the loop is kept for 2500 units of dt and then stopped.
				_silenceDesChutes += dt;
				if (_silenceDesChutes > 2500)
				{
					_sonDesChutes.Stop();
					_sonDesChutes = null;
				}
			}
		}
		catch (Exception exception) { PanneDesChutes(exception); }
	}

	private static void CouperSonDesChutes()
	{
		_sonDesChutes?.Stop();
		_sonDesChutes = null;
		// Resetting the level makes the sound start from silence the next time.
		_niveauDesChutes = 0f;
	}

	/// <summary>
	/// Refait les ombres d'une carte quand ce qui y est cassé change, au plus une fois par créneau.
	/// </summary>
	private static void SuivreLaCasse(Analyse a)
	{
		// Nothing happens until the ground texture exists or while a rebuild is already running.
		if (a.TexSolLibre == null || a.OmbresEnCours) return;
		var signature = Casse.SignatureDesTombes(a.Carte);
		var maintenant = Timing.Global.Milliseconds;
		// Nothing is rebuilt when the signature is unchanged or less than CreneauEclairMs has
		// passed since the last rebuild.
		if (signature == a.SignatureCasse || maintenant - a.OmbresRefaitesA < CreneauEclairMs) return;
		try { RefaireLesOmbres(a, signature, maintenant); }
		catch (Exception exception)
		{
			a.OmbresEnCours = false;
			a.SignatureCasse = signature;   // inutile de retenter chaque image à cause du même incident
			ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Ombres de la carte {Carte} : casse non suivie", a.Carte.Id);
		}
	}

	/// <summary>
	/// Refait la casse et les ombres d'une carte déjà analysée. Ce qu'il faut lire des planches est
	/// relevé ici ; le calcul part sur un autre fil, sur une <see cref="Analyse"/> à part, et la pose
	/// se fait entre deux images par <see cref="PoserLesOmbresRefaites"/>.
	/// </summary>
	private static void RefaireLesOmbres(Analyse a, int signature, long maintenant)
	{
		var carte = a.Carte;
		// The map's tile textures and autotile layers must be ready; otherwise nothing is done and
		// a later frame tries again.
		if (!carte.PrepareLocalMapTextures() || carte.Autotiles?.Layers == null) return;
		var (jusqueLa, dessins) = Casse.DessinsDesTombes(carte);
		var tw = Options.Instance.Map.TileWidth;
		var th = Options.Instance.Map.TileHeight;
		var largeur = Options.Instance.Map.MapWidth;
		var hauteur = Options.Instance.Map.MapHeight;
		var basses = Options.Instance.Map.Layers.LowerLayers;
		var couches = new List<string>();
		// The last lower layer is read only when there is more than one lower layer.
		if (basses.Count > 1) couches.Add(basses[^1]);
		couches.AddRange(Options.Instance.Map.Layers.MiddleLayers);
		couches.AddRange(Options.Instance.Map.Layers.UpperLayers);
		var solTenant = TuilesDeSol(carte, largeur, hauteur);
		var aLire = new List<(IGameTexture, int, int, int, int, bool, bool)>();
		foreach (var nom in couches)
		{
			var auDernierPlan = basses.Count > 1 && nom == basses[^1];
			if (!carte.Layers.TryGetValue(nom, out var tuiles) ||
				!carte.Autotiles.Layers.TryGetValue(nom, out var autotuiles)) continue;
			for (var x = 0; x < largeur; x++)
			{
				for (var y = 0; y < hauteur; y++)
				{
					var tuile = tuiles[x, y];
					// Tiles are skipped when they have no texture, lie outside their tileset, come
					// from an atlas, have an autotile RenderState other than 1, or are listed as
					// destroyed.
					if (tuile.TilesetTexture is not IGameTexture planche ||
						tuile.X < 0 || tuile.Y < 0 ||
						tuile.X * tw >= planche.Width || tuile.Y * th >= planche.Height ||
						planche.AtlasReference != null ||
						autotuiles[x, y].RenderState != 1 ||
						jusqueLa.Contains((nom, x, y)))
					{
						continue;
					}
					// Each entry holds the texture, source pixel, destination pixel, a not-terrain
					// flag, and whether the tile lies on the last lower layer over ground-holding
					// tiles.
					aLire.Add((planche, tuile.X * tw, tuile.Y * th, x * tw, y * th,
						!TuileDeTerrain(planche, tuile.X, tuile.Y), auDernierPlan && solTenant != null && solTenant[x + y * largeur]));
				}
			}
		}
		// The worker gets its own Analyse, sharing size and water mask, so the live one is not
		// written from another thread.
		var calcul = new Analyse { Carte = carte, L = a.L, H = a.H, Eau = a.Eau };
		// Marked before the task starts, so SuivreLaCasse does not start a second rebuild.
		a.OmbresEnCours = true;
		_ = Task.Run(() =>
		{
			var (ombresL, ombresH, rgbaSol, rgbaOmbres) = CalculerOmbres(calcul, aLire, dessins);
			// The result is queued with the live analysis and the signature it was made for.
			OmbresRefaites.Enqueue((a, calcul, signature));
		});
	}

	/// <summary>
	/// Les ombres refaites sur le fil de calcul, mises en textures à la place des anciennes,
	/// entre deux images.
	/// </summary>
	private static void PoserLesOmbresRefaites()
	{
		// Runs between frames on the drawing side and drains every finished rebuild.
		while (OmbresRefaites.TryDequeue(out var fini))
		{
			var (archive, calcul, signature) = fini;
			// These fields are set even when the result is dropped below, so the same signature is
			// not rebuilt again.
			archive.OmbresEnCours = false;
			archive.OmbresRefaitesA = Timing.Global.Milliseconds;
			archive.SignatureCasse = signature;
			// The result is dropped if it has no ground pixels, if the map's analysis was replaced
			// or removed, or without a MonoRenderer.
			if (calcul.RgbaSolLibre == null || !Analyses.TryGetValue(archive.Carte.Id, out var encore) ||
				!ReferenceEquals(encore, archive) || Core.Graphics.Renderer is not MonoRenderer renderer) continue;
			// The counter gives each new texture a name that no earlier texture used.
			var nom = $"meteo/{archive.Carte.Id}/casse/{++_ombresRefaitesNumero}";
			var solLibre = renderer.CreerTexturePixels($"{nom}/sol-libre", calcul.OmbresL, calcul.OmbresH, calcul.RgbaSolLibre);
			var ombres = calcul.RgbaOmbres != null
				? renderer.CreerTexturePixels($"{nom}/ombres", calcul.OmbresL, calcul.OmbresH, calcul.RgbaOmbres) : null;
			// The new textures exist before the old ones are disposed.
			archive.TexSolLibre?.Dispose();
			archive.TexOmbres?.Dispose();
			archive.TexSolLibre = solLibre;
			archive.TexOmbres = ombres;
			archive.OmbresL = calcul.OmbresL;
			archive.OmbresH = calcul.OmbresH;
		}
	}

	/// <summary>
	/// Every setting left out defaults to 0.
	/// </summary>
	private static Reglages R(float nuages = 0, float pluie = 0, float orage = 0, float brume = 0, float brumeEau = 0,
		float sable = 0, float vent = 0, float chaleur = 0, float rayons = 0, float neige = 0, float froid = 0)
		=> new Reglages { Nuages = nuages, Pluie = pluie, Orage = orage, Brume = brume, BrumeEau = brumeEau,
			Sable = sable, Vent = vent, Chaleur = chaleur, Rayons = rayons, Neige = neige, Froid = froid };

	/// <summary>
	/// Only desert and interior zones get their own climate; every other zone counts as outdoors.
	/// </summary>
	private static Climat ClimatDe(GenreZone zone) =>
		zone switch
		{
			GenreZone.Desert => Climat.Desert,
			GenreZone.Interieur => Climat.Interieur,
			_ => Climat.Dehors,
		};
	/// <summary>
	/// Overrides the tint name for fog on islands and for sun or cloud in forests; otherwise the
	/// weather name is used as the tint.
	/// </summary>
	private static string TeinteDuLieu(GenreZone zone, string temps) =>
		(zone, temps) switch
		{
			(GenreZone.Ile, "brouillard") => "brumemer",
			(GenreZone.Foret, "soleil") => "eclaircie",
			(GenreZone.Foret, "nuageux") => "couvert",
			_ => temps,
		};

	/// <summary>
	/// Only outdoor climates get rain; desert and interior zones do not.
	/// </summary>
	private static bool Pluvieuse(GenreZone zone) => ClimatDe(zone) == Climat.Dehors;

	/// <summary>
	/// Read-only views of the current weather state for other code.
	/// </summary>
	internal static Reglages P => _p;
	internal static float Heure => Time.HeureDuJour;
	internal static float Mouille => _mouille;
	internal static float Enneigement => _enneigement;
	internal static GenreZone ZoneActuelle => _zone;
	internal static double TempsMs => _t;

}
