using System;
using System.Collections.Generic;

using Intersect.Client.Core;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
	internal static partial class Marques
	{
		private static readonly object Verrou = new();
		private static readonly List<Marque> Toutes = [];
		private static readonly Dictionary<Guid, Marque> Fendues = [];

		private static Framework.Graphics.IGameTexture Fabriquer(int largeur, int hauteur, byte[] image)
		{
			var moteur = Graphics.Renderer;
			// Each texture gets a new name from the counter; with no renderer the result is null.
			return moteur?.CreateTextureFromPixels($"heritage/marque/{++_fabriquees}", largeur, hauteur, image);
		}

		/// <summary>
		/// The colour is built from 0xRRVVBB with the mark's alpha in front.
		/// </summary>
		private static Color Ton(int rvb, int alpha) => new Color(alpha, (rvb >> 16) & 0xFF, (rvb >> 8) & 0xFF, rvb & 0xFF);

		/// <summary>
		/// Dessine les creux des marques sur le sol du monde, entre les couches du bas et le
		/// personnage.
		/// </summary>
		internal static void DessinerAuSol()
		{
			Decor.JouerLesChocsDus();
			if (Toutes.Count == 0)
			{
				return;
			}

			var maintenant = Timing.Global.Milliseconds;
			if (Suivre(maintenant) is 0)
			{
				return;
			}

			var vue = Graphics.WorldViewport;
			lock (Verrou)
			{
				foreach (var marque in Toutes)
				{
					if (marque.Matiere is not MatiereDArret.Rocheuse || !marque.Tranchee || !MapInstance.TryGet(marque.Carte, out var carte) || carte is null)
					{
						continue;
					}

					DessinerLeCreux(marque, carte.X, carte.Y, Opacite(marque, maintenant), vue);
				}
			}
		}

		private static void DessinerLeCreux(
			Marque marque,
			float carteX,
			float carteY,
			float opacite,
			FloatRect vue
		)
		{
			var (originX, originY) = Pose(marque, carteX, carteY);
			var drawn = ZoneDesLezardes(originX, originY);
			if (opacite <= 0 || !vue.IntersectsWith(drawn))
			{
				return;
			}

			var alpha = (int)MathF.Round(opacite * 255);
			if (marque.Creuse is { } creuse)
			{
				// Creusee et decoupee sur la roche : le creux n'existe que la ou la forme a
				// percute une falaise. La texture decoupee garde deux pixels de marge.
				var place = Creux(originX, originY, marque.SilhouetteLargeur, marque.SilhouetteHauteur);
				// The source rectangle adds the two-pixel margin, matching the size built by
				// CreuxPeint.
				var rect = new FloatRect(0, 0, place.Width + 2, place.Height + 2);
				Graphics.DrawGameTexture(
					creuse,
					rect,
					new FloatRect(place.X, place.Y, rect.Width, rect.Height),
					new Color(alpha, 255, 255, 255),
					null,
					GameBlendModes.Add
				);
			}
			else if (marque.Silhouette is { } silhouette)
			{
				// Les trois tons du creux : le clair decale de deux pixels, l'ombre d'un, le
				// fond par-dessus.
				var source = new FloatRect(0, 0, marque.SilhouetteLargeur, marque.SilhouetteHauteur);
				var creux = Creux(originX, originY, marque.SilhouetteLargeur, marque.SilhouetteHauteur);
				// Drawn light first, then shadow, then base, so each later tone lies over the
				// earlier ones.
				PoserLaSilhouette(silhouette, source, creux, 2, Clair, alpha);
				PoserLaSilhouette(silhouette, source, creux, 1, Ombre, alpha);
				PoserLaSilhouette(silhouette, source, creux, 0, Fond, alpha);
			}

			// La trace par-dessus le creux, jamais au-dessus du personnage.
			if (marque.Peinte is { } peinte)
			{
				Graphics.DrawGameTexture(
					peinte,
					new FloatRect(0, 0, LezardesCotePx, LezardesCotePx),
					drawn,
					new Color(alpha, 255, 255, 255),
					null,
					GameBlendModes.Add
				);
			}
		}

		/// <summary>
		/// Pose la silhouette en un des trois tons du creux, decalee et coloree du ton (3
		/// appels par marque par image).
		/// </summary>
		/// <param name="silhouette">Le masque, dont l'alpha decide la pose.</param>
		/// <param name="source">Le masque entier.</param>
		/// <param name="creux">Le rectangle ou le poser dans le monde.</param>
		/// <param name="decale">Le decalage en pixels du monde, vers le bas et la droite.</param>
		/// <param name="rvb">Le ton au format 0xRRVVBB.</param>
		/// <param name="alpha">L'opacite de la marque.</param>
		private static void PoserLaSilhouette(
			Framework.Graphics.IGameTexture silhouette,
			FloatRect source,
			FloatRect creux,
			float decale,
			int rvb,
			int alpha
		) => Graphics.DrawGameTexture(
			silhouette,
			source,
			new FloatRect(creux.X + decale, creux.Y + decale, creux.Width, creux.Height),
			Ton(rvb, alpha),
			null,
			GameBlendModes.Add
		);

		/// <summary>
		/// Dessine la trace d'une ressource fendue par-dessus elle, dans le tri des entites.
		/// </summary>
		internal static void DessinerDansLeTri(Entity entite, bool derriere)
		{
			// Only drawn on the front pass, and only over resources.
			if (derriere || Fendues.Count is 0 || entite is not Resource ressource)
			{
				return;
			}

			lock (Verrou)
			{
				// The crack is drawn only while the resource still shows the texture it was
				// painted for; after a texture change it is skipped.
				if (!Fendues.TryGetValue(ressource.Id, out var marque) || marque.Peinte is not { } trace || marque.PeintePour != ressource.Texture)
				{
					return;
				}

				var opacite = Opacite(marque, Timing.Global.Milliseconds);
				if (opacite <= 0)
				{
					return;
				}

				Graphics.DrawGameTexture(
					trace,
					new FloatRect(0, 0, marque.PeinteSource.Width, marque.PeinteSource.Height),
					ressource.RenderDestination,
					new Color((int)MathF.Round(opacite * 255), 255, 255, 255),
					null,
					GameBlendModes.Add
				);
			}
		}

		#region Le masque de roche

		/// <summary>
		/// Le masque de roche d'une zone : un pixel est de roche quand l'opacite de sa case y
		/// atteint 235.
		/// </summary>
		/// <param name="x">Le premier pixel, a gauche.</param>
		/// <param name="y">Le premier pixel, en haut.</param>
		/// <param name="largeur">La largeur, en pixels.</param>
		/// <param name="hauteur">La hauteur, en pixels.</param>
		/// <param name="tw">La taille d'une case.</param>
		/// <param name="th">La taille d'une case.</param>
		/// <param name="tuile">L'opacite des pixels d'une case, ou null.</param>
		internal static Grille MasqueDeRoche(int x, int y, int largeur, int hauteur, int tw, int th, Func<int, int, byte[]> tuile)
		{
			var pixels = new bool[largeur * hauteur];
			var cases = new Dictionary<(int, int), byte[]>();
			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				var monde = y + ligne;
				var caseY = (int)MathF.Floor((float)monde / th);
				for (var colonne = 0; colonne < largeur; colonne++)
				{
					var monde2 = x + colonne;
					var caseX = (int)MathF.Floor((float)monde2 / tw);
					// Each case is read once per call: the dictionary keeps even a null answer, so
					// the delegate never runs twice for the same case.
					if (!cases.TryGetValue((caseX, caseY), out var pixelsDeLaCase))
					{
						pixelsDeLaCase = tuile(caseX, caseY);
						cases[(caseX, caseY)] = pixelsDeLaCase;
					}

					// The index is local to the case: row (monde - caseY*th) times tw plus column
					// (monde2 - caseX*tw). Floor keeps it positive for negative world pixels, e.g.
					// monde2 = -3 with tw = 32 gives caseX = -1 and column 29.
					pixels[ligne * largeur + colonne] =
						pixelsDeLaCase is not null &&
						pixelsDeLaCase[(monde - caseY * th) * tw + monde2 - caseX * tw] >= 235;
				}
			}

			return new Grille(x, y, largeur, hauteur, pixels);
		}

		/// <summary>
		/// La bande de sable en face d'une coupure : depuis le bord jusqu'a la roche la plus
		/// proche dans le sens du pas. Vide sans sens, sans roche dans ce sens, ou quand la
		/// roche commence au bord meme.
		/// </summary>
		/// <param name="roche">Le masque de roche de la marque.</param>
		/// <param name="versX">Le sens du pas en profondeur.</param>
		/// <param name="versY">Le sens du pas en profondeur.</param>
		/// <param name="bord">Le bord de la case, en pixels.</param>
		internal static Grille Sable(Grille roche, int versX, int versY, int bord)
		{
			var pixels = new bool[roche.Largeur * roche.Hauteur];
			if (versX is 0 && versY is 0)
			{
				return new Grille(roche.X, roche.Y, roche.Largeur, roche.Hauteur, pixels);
			}

			// Les deux sens se calculent le long d'une ligne.
			var deProfil = versX is not 0;
			var depuis = deProfil ? versX : versY;
			var du = deProfil ? roche.X : roche.Y;
			var largeur = deProfil ? roche.Largeur : roche.Hauteur;
			var hauteur = deProfil ? roche.Hauteur : roche.Largeur;

			// Along a row (deProfil) n is the column; otherwise n walks down a column and ligne
			// picks which column, so one loop serves both directions.
			int Rang(int n, int ligne) => deProfil ? ligne * roche.Largeur + n : n * roche.Largeur + ligne;
			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				int? rocheLaPlusProche = null;
				// The scan starts at the cut edge, in mask coordinates, and walks by depuis (the
				// sign of the push, so one pixel at a time); it stops at the first rock pixel or
				// at the mask's edge.
				for (var n = bord - du; n >= 0 && n < largeur; n += depuis)
				{
					if (roche.Pixels[Rang(n, ligne)])
					{
						rocheLaPlusProche = n;
						break;
					}
				}

				// Faute de roche dans ce sens, aucune bande.
				if (rocheLaPlusProche is { } fin && fin != bord - du)
				{
					for (var n = 0; n < largeur; n++)
					{
						// Sand is every pixel strictly before the nearest rock along the push:
						// with depuis = 1 and fin = 5, pixels 0 to 4; with depuis = -1, everything
						// after fin.
						pixels[Rang(n, ligne)] = (n - fin) * depuis < 0;
					}
				}
			}

			return new Grille(roche.X, roche.Y, roche.Largeur, roche.Hauteur, pixels);
		}

		/// <summary>
		/// La part de la forme hors du sable. Une forme vide compte entiere hors du sable.
		/// </summary>
		internal static float HorsDuSable(Grille forme, Grille sable, int dx, int dy)
		{
			var dans = 0;
			var reussis = 0;
			for (var ligne = 0; ligne < forme.Hauteur; ligne++)
			{
				for (var colonne = 0; colonne < forme.Largeur; colonne++)
				{
					if (!forme.Pixels[ligne * forme.Largeur + colonne])
					{
						continue;
					}

					dans++;
					if (sable.En(forme.X + colonne + dx, forme.Y + ligne + dy))
					{
						reussis++;
					}
				}
			}

			// A shape with no pixels counts as fully out of the sand, so Enfoncement accepts it at
			// step zero.
			return dans is 0 ? 1 : (float)(dans - reussis) / dans;
		}

		/// <summary>
		/// Le premier pas, en profondeur, assez loin pour que l'essentiel de la forme soit
		/// hors du sable, ou null si aucun des huit premiers pas n'y suffit.
		/// </summary>
		internal static (int X, int Y)? Enfoncement(Grille forme, Grille sable, float sensX, float sensY)
		{
			// Nine tries, from step 0 (no push) to step 8 along the direction; the offset is
			// rounded per step, so a diagonal direction of 0.7 gives 1, 1, 2, 3, 4 ... pixels.
			for (var pas = 0; pas <= 8; pas++)
			{
				var dx = (int)MathF.Round(sensX * pas);
				var dy = (int)MathF.Round(sensY * pas);
				if (HorsDuSable(forme, sable, dx, dy) >= EssentielSurLaRoche)
				{
					return (dx, dy);
				}
			}

			return null;
		}

		/// <summary>
		/// Efface les pixels de l'image tombes dans le sable et rend leur nombre.
		/// </summary>
		internal static int Decouper(byte[] image, int largeur, int hauteur, int x, int y, Grille sable)
		{
			var supprimes = 0;
			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				for (var colonne = 0; colonne < largeur; colonne++)
				{
					var pixel = (ligne * largeur + colonne) * 4;
					// Pixels already transparent are not counted, so the return value counts only
					// visible pixels removed.
					if (image[pixel + 3] is 0 || !sable.En(x + colonne, y + ligne))
					{
						continue;
					}

					image[pixel] = image[pixel + 1] = image[pixel + 2] = image[pixel + 3] = 0;
					supprimes++;
				}
			}

			return supprimes;
		}

		#endregion

		#region La silhouette

		/// <summary>
		/// Agrandit un masque d'alpha a la taille voulue, plus proches voisins pour rester
		/// net ; un pixel compte a partir de 128.
		/// </summary>
		internal static bool[] Agrandir(byte[] alphas, int sw, int sh, int largeur, int hauteur)
		{
			var pixels = new bool[largeur * hauteur];
			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				// Samples at the pixel centre, clamped to the last source row; e.g. sh = 3 and
				// hauteur = 6 pick rows 0, 0, 1, 1, 2, 2.
				var sy = Math.Min(sh - 1, (int)((ligne + 0.5f) * sh / hauteur));
				for (var colonne = 0; colonne < largeur; colonne++)
				{
					var sx = Math.Min(sw - 1, (int)((colonne + 0.5f) * sw / largeur));
					pixels[ligne * largeur + colonne] = alphas[sy * sw + sx] >= 128;
				}
			}

			return pixels;
		}

		/// <summary>
		/// Le masque en tons de creux : le fond, l'ombre decalee d'un pixel et le clair de
		/// deux, vers le bas et la droite. Deux pixels de marge en largeur et en hauteur.
		/// </summary>
		internal static byte[] CreuxPeint(bool[] forme, int largeur, int hauteur)
		{
			const int marge = 2;
			const int ombreX = 1;
			bool dedans(int x, int ligne) => x >= 0 && ligne >= 0 && x < largeur && ligne < hauteur && forme[ligne * largeur + x];

			var largeurPeinte = largeur + marge;
			var hauteurPeinte = hauteur + marge;
			// Four bytes per pixel; the painted image is two pixels larger each way to hold the
			// light offset.
			var pixels = new byte[largeurPeinte * hauteurPeinte * 4];
			for (var ligne = 0; ligne < hauteurPeinte; ligne++)
			{
				for (var colonne = 0; colonne < largeurPeinte; colonne++)
				{
					// The order sets priority: the shape itself wins, then the shadow one pixel
					// down-right, then the light two pixels away, so each tone only shows where
					// the previous ones do not reach.
					var ton = dedans(colonne, ligne) ? Fond
						: dedans(colonne - ombreX, ligne - ombreX) ? Ombre
						: dedans(colonne - marge, ligne - marge) ? Clair
						: -1;
					if (ton >= 0)
					{
						Remplir(pixels, largeurPeinte, hauteurPeinte, colonne, ligne, 1, 1, ton, null);
					}
				}
			}

			return pixels;
		}

		/// <summary>
		/// Une forme ovale de 9 sur 13 pixels de rayon : la forme de secours d'une marque
		/// sans silhouette.
		/// </summary>
		internal static Grille Ovale(float cx, float cy)
		{
			const double rx = 9;
			const double ry = 13;
			var x = (int)Math.Floor(cx - rx);
			var y = (int)Math.Floor(cy - ry);
			// The +1 keeps the last pixel column or row that Ceiling reaches; e.g. cx = 10.5 gives
			// x = 1, width 20 - 1 + 1 = 20.
			var largeur = (int)Math.Ceiling(cx + rx) - x + 1;
			var hauteur = (int)Math.Ceiling(cy + ry) - y + 1;
			var pixels = new bool[largeur * hauteur];
			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				for (var colonne = 0; colonne < largeur; colonne++)
				{
					var dx = (x + colonne + 0.5 - cx) / rx;
					var dy = (y + ligne + 0.5 - cy) / ry;
					pixels[ligne * largeur + colonne] = dx * dx + dy * dy <= 1;
				}
			}

			return new Grille(x, y, largeur, hauteur, pixels);
		}

		/// <summary>
		/// La case ou la marque achoppe, six pixels en avant de son depart.
		/// </summary>
		internal static (int X, int Y) CaseQuiArrete(Marque marque)
		{
			var options = Options.Instance.Map;
			return (
				(int)MathF.Floor((marque.X0 + marque.SensX * 6) / options.TileWidth),
				(int)MathF.Floor((marque.Y0 + marque.SensY * 6) / options.TileHeight)
			);
		}

		/// <summary>
		/// La carte qui tient la case, en coordonnees de carte. Null hors de la grille des
		/// cartes chargees, et la case reste telle quelle.
		/// </summary>
		private static MapInstance CarteDeLaCase(MapInstance carte, ref int tx, ref int ty)
		{
			var options = Options.Instance.Map;
			// Only one neighbouring map is reached in each direction: a case more than one map
			// width away is mapped to the adjacent map anyway and may still fall outside it, which
			// callers catch with the tx < 0 / ty < 0 tests and the layer bounds.
			var ecartX = tx < 0 ? -1 : tx >= options.MapWidth ? 1 : 0;
			var ecartY = ty < 0 ? -1 : ty >= options.MapHeight ? 1 : 0;
			if (ecartX is 0 && ecartY is 0)
			{
				return carte;
			}

			var grilleX = carte.GridX + ecartX;
			var grilleY = carte.GridY + ecartY;
			if (
				grilleX < 0 || grilleY < 0 ||
				grilleX >= Globals.MapGridWidth || grilleY >= Globals.MapGridHeight ||
				Globals.MapGrid?[grilleX, grilleY] is not { } id || id == Guid.Empty ||
				!MapInstance.TryGet(id, out var voisine) || voisine is null
			)
			{
				return null;
			}

			// The case is shifted into the neighbour's coordinates only when a neighbour is found;
			// on null the caller's values stay as given.
			tx -= ecartX * options.MapWidth;
			ty -= ecartY * options.MapHeight;
			return voisine;
		}

		/// <summary>
		/// Les couches montantes (LowerLayers sans la premiere) posees sur la case : la
		/// couche de base ne compte pas. La case peut tomber chez une voisine.
		/// </summary>
		internal static List<string> CouchesDeLaFalaise(MapInstance carte, int tx, int ty)
		{
			List<string> couches = [];
			if (CarteDeLaCase(carte, ref tx, ref ty) is not { Layers: { } calques } || tx < 0 || ty < 0)
			{
				return couches;
			}

			var lower = Options.Instance.Map.Layers.LowerLayers;
			// Starts at index 1: the first lower layer is the ground, not cliff.
			for (var index = 1; index < lower.Count; index++)
			{
				if (
					calques.TryGetValue(lower[index], out var grille) &&
					grille is not null &&
					tx < grille.GetLength(0) &&
					ty < grille.GetLength(1) &&
					grille[tx, ty].TilesetId != Guid.Empty
				)
				{
					couches.Add(lower[index]);
				}
			}

			return couches;
		}

		/// <summary>
		/// L'opacite d'une case, les couches de falaise superposees, ou null hors des cartes
		/// chargees. Quand une planche ne se lit pas, <paramref name="illisible"/> passe a
		/// vrai.
		/// </summary>
		private static byte[] OpaciteDeLaFalaise(
			MapInstance carte,
			int tx,
			int ty,
			List<string> couches,
			Dictionary<(IGameTexture, int, int, int, int), byte[]> lues,
			ref bool illisible
		)
		{
			var voisine = CarteDeLaCase(carte, ref tx, ref ty);
			if (voisine is not { Layers: { } calques } || tx < 0 || ty < 0)
			{
				return null;
			}

			const byte normale = 1;
			const byte semee = 2;
			var tw = Options.Instance.Map.TileWidth;
			var th = Options.Instance.Map.TileHeight;
			byte[] dedans = null;
			foreach (var couche in couches)
			{
				if (
					!calques.TryGetValue(couche, out var grille) ||
					grille is null ||
					tx >= grille.GetLength(0) ||
					ty >= grille.GetLength(1) ||
					grille[tx, ty].TilesetId == Guid.Empty
				)
				{
					continue;
				}

				var tuile = grille[tx, ty];
				if (tuile.TilesetTexture is not IGameTexture plancheTuile)
				{
					illisible = true;
					return null;
				}

				// Les parties autotilees sont a part de la couche : lue telle quelle, la case
				// serait trouee.
				Autotile semis = null;
				if (
					voisine.Autotiles?.Layers is { } autotilesDeLaCarte &&
					autotilesDeLaCarte.TryGetValue(couche, out var semisDeCouche) &&
					semisDeCouche is not null &&
					tx < semisDeCouche.GetLength(0) &&
					ty < semisDeCouche.GetLength(1)
				)
				{
					semis = semisDeCouche[tx, ty];
				}

				var etat = semis?.RenderState ?? normale;
				// The mask is created on the first layer that actually has a tile, so a case with
				// none returns null and counts as no rock.
				dedans ??= new byte[tw * th];
				var pose = true;
				if (etat == normale)
				{
					pose = Superposer(dedans, tw, plancheTuile, tuile.X * tw, tuile.Y * th, tw, th, 0, 0, lues);
				}
				else if (etat == semee && semis is not null)
				{
					// Les autotiles 4 et 5 se lisent une case plus haut sur la planche.
					var decalY = tuile.Autotile is 4 or 5 ? -th : 0;
					// Stops at the first quarter that cannot be read; quarters 2 and 4 go to the
					// right half, 3 and 4 to the bottom half.
					for (var quart = 1; quart <= 4 && pose; quart++)
					{
						var place = semis.QuarterTile[quart];
						pose = Superposer(
							dedans,
							tw,
							plancheTuile,
							place.X,
							place.Y + decalY,
							tw / 2,
							th / 2,
							quart is 2 or 4 ? tw / 2 : 0,
							quart is 3 or 4 ? th / 2 : 0,
							lues
						);
					}
				}

				if (!pose)
				{
					illisible = true;
					return null;
				}
			}

			return dedans;
		}

		/// <summary>
		/// Pose une case, ou un quart de case, sur le masque, en conservant l'alpha le plus
		/// fort.
		/// </summary>
		/// <returns>Faux si la planche ne se lit pas.</returns>
		private static bool Superposer(
			byte[] opacite,
			int tw,
			IGameTexture planche,
			int sx,
			int sy,
			int largeur,
			int hauteur,
			int dx,
			int dy,
			Dictionary<(IGameTexture, int, int, int, int), byte[]> lues
		)
		{
			// Reads are cached per sheet and rectangle for one mark, including failed reads, so a
			// sheet that cannot be read is not retried within the same mark.
			var cle = (planche, sx, sy, largeur, hauteur);
			if (!lues.TryGetValue(cle, out var pixels))
			{
				pixels = LireLOpacite(
					planche,
					new FloatRect(sx, sy, largeur, hauteur),
					largeur,
					hauteur
				);
				lues[cle] = pixels;
			}

			if (pixels is null)
			{
				return false;
			}

			for (var ligne = 0; ligne < hauteur; ligne++)
			{
				for (var colonne = 0; colonne < largeur; colonne++)
				{
					var dans = (dy + ligne) * tw + dx + colonne;
					// The strongest alpha wins, so stacked layers make a case at least as opaque
					// as its most opaque layer.
					opacite[dans] = Math.Max(opacite[dans], pixels[ligne * largeur + colonne]);
				}
			}

			return true;
		}

		/// <summary>
		/// Pose la trace dans la roche de la coupure : roche connue a partir des tuiles de la
		/// carte, la forme enfoncee hors du sable, trace et creux decoupes.
		/// <c>false</c> quand aucun pas ne sort assez la forme du sable.
		/// </summary>
		private static bool PoserDansLaRoche(Marque marque, MapInstance carte, byte[] lezardes)
		{
			// Reset first so an early return leaves the mark unpushed.
			marque.EnfonceX = marque.EnfonceY = 0;
			var (butoirX, butoirY) = VersLaParoi(marque);
			var (essayeX, essayeY) = CaseQuiArrete(marque);
			// Sans paroi devant la marque, ou sans falaise dans la case qui l'arrete : rien a
			// decouper.
			if (butoirX is 0 && butoirY is 0)
			{
				return true;
			}

			var couches = CouchesDeLaFalaise(carte, essayeX, essayeY);
			if (couches.Count is 0)
			{
				return true;
			}

			var (origineX, origineY) = Pose(marque, 0, 0);
			var drawn = ZoneDesLezardes(origineX, origineY);
			Grille sol;
			if (marque.Silhouette is { } silhouette)
			{
				var largeur = (int)marque.SilhouetteLargeur;
				var hauteur = (int)marque.SilhouetteHauteur;
				var masque = Creux(origineX, origineY, largeur, hauteur);
				var largeurDuCreux = (int)masque.Width;
				var hauteurDuCreux = (int)masque.Height;
				var opacite = largeurDuCreux < 1 || hauteurDuCreux < 1
					? null
					: LireLOpacite(
						silhouette,
						new FloatRect(0, 0, largeur, hauteur),
						largeur,
						hauteur
					);
				// A silhouette whose opacity cannot be read leaves the mark without cutting, yet
				// it still counts as placed.
				if (opacite is null)
				{
					return true;
				}

				sol = new Grille((int)masque.X, (int)masque.Y, largeurDuCreux, hauteurDuCreux, Agrandir(opacite, largeur, hauteur, largeurDuCreux, hauteurDuCreux));
			}
			else
			{
				sol = Ovale(drawn.X + LezardesCotePx / 2f, drawn.Y + LezardesCotePx / 2f);
			}

			var options = Options.Instance.Map;
			var tw = options.TileWidth;
			var th = options.TileHeight;

			// Le bord de la case qui arrete la marque, du cote d'ou elle vient.
			var bord = butoirX > 0 ? essayeX * tw
				: butoirX < 0 ? essayeX * tw + tw - 1
				: butoirY > 0 ? essayeY * th
				: essayeY * th + th - 1;

			// La zone sondee couvre la trace, la forme et sa marge, et s'etend d'une case
			// au-dela du bord.
			var gauche = (int)MathF.Min(drawn.X, sol.X) - 8;
			var haut = (int)MathF.Min(drawn.Y, sol.Y) - 8;
			// The +2 covers the two-pixel margin of the painted hollow.
			var droite = (int)MathF.Max(drawn.Right, sol.X + sol.Largeur + 2f) + 8;
			var bas = (int)MathF.Max(drawn.Bottom, sol.Y + sol.Hauteur + 2f) + 8;
			if (butoirX is not 0)
			{
				// The probed zone reaches one full case past the edge on the side the push goes,
				// so the nearest rock beyond the edge is inside the mask.
				gauche = Math.Min(gauche, bord) - (butoirX < 0 ? tw : 0);
				droite = Math.Max(droite, bord + 1) + (butoirX > 0 ? tw : 0);
			}
			else
			{
				haut = Math.Min(haut, bord) - (butoirY < 0 ? th : 0);
				bas = Math.Max(bas, bord + 1) + (butoirY > 0 ? th : 0);
			}

			var illisible = false;
			var lues = new Dictionary<(IGameTexture, int, int, int, int), byte[]>();
			var roche = MasqueDeRoche(
				gauche,
				haut,
				droite - gauche,
				bas - haut,
				tw,
				th,
				(tx, ty) => illisible ? null : OpaciteDeLaFalaise(carte, tx, ty, couches, lues, ref illisible)
			);
			// An unreadable sheet keeps the mark uncut rather than dropping it.
			if (illisible)
			{
				return true;
			}

			var sable = Sable(roche, butoirX, butoirY, bord);
			// False only here: the shape cannot be pushed far enough out of the sand within eight
			// steps.
			if (Enfoncement(sol, sable, marque.SensX, marque.SensY) is not { } pas)
			{
				return false;
			}

			marque.EnfonceX = pas.X;
			marque.EnfonceY = pas.Y;

			// La trace prend le pas du creux : trace et creux restent face a face.
			Decouper(lezardes, LezardesCotePx, LezardesCotePx, (int)drawn.X + pas.X, (int)drawn.Y + pas.Y, sable);

			if (marque.Silhouette is not null)
			{
				var peinte = CreuxPeint(sol.Pixels, sol.Largeur, sol.Hauteur);
				var largeurPeinte = sol.Largeur + 2;
				var hauteurPeinte = sol.Hauteur + 2;
				// A hollow texture is built only when the cut removed something; otherwise the
				// three-tone silhouette draw is used.
				if (Decouper(peinte, largeurPeinte, hauteurPeinte, sol.X + pas.X, sol.Y + pas.Y, sable) > 0)
				{
					marque.Creuse = Fabriquer(largeurPeinte, hauteurPeinte, peinte);
				}
			}

			return true;
		}

		#endregion

		internal sealed class Marque
		{
			public Guid Carte;
			public float X0;
			public float Y0;
			public float X1;
			public float Y1;
			public MatiereDArret Matiere;
			public long Debut;
			public long Fin;
			public float SensX;
			public float SensY;
			public bool AgeeALArrivee;
			public bool Tranchee;
			public IGameTexture Silhouette;
			public float SilhouetteLargeur;
			public float SilhouetteHauteur;
			public IGameTexture Peinte;
			public bool Vide;
			public bool Cachee;
			public int EnfonceX;
			public int EnfonceY;
			public IGameTexture Creuse;
			public Guid Ressource;
			public long ProchaineRecherche;
			public IGameTexture PeintePour;
			public FloatRect PeinteSource;
			public int Essais;
			public bool Finie;

			public bool DeProfil => MathF.Abs(SensX) > MathF.Abs(SensY);
		}

		private sealed class Alea
		{
			private uint _etat;

			public Alea(uint graine)
			{
				_etat = graine;
			}

			public double Suivant()
			{
				// Linear congruential step; uint arithmetic wraps modulo 2^32, and dividing by
				// 2^32 gives a value in [0, 1).
				_etat = _etat * 1664525u + 1013904223u;
				return _etat / 4294967296d;
			}
		}

		internal sealed partial record Grille(int X, int Y, int Largeur, int Hauteur, bool[] Pixels)
		{
			/// <summary>
			/// Outside the rectangle counts as false, so callers can test any world pixel.
			/// </summary>
			public bool En(int x, int y) =>
				x >= X && y >= Y && x < X + Largeur && y < Y + Hauteur && Pixels[(y - Y) * Largeur + x - X];
		}
	}
}
