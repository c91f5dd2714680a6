/*
 * Keeps a fixed-capacity array of fading ghost copies of an entity's latest frame, with _laissees
 * counting the used slots. Laisser copies a frame from DerniereImage into a new entry at the end.
 * Dessiner paints each live entry and compacts away expired ones. Since removals shift the rest
 * down, index 0 always holds the oldest entry.
 */
using System.Runtime.CompilerServices;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Color = Intersect.Color;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
	internal static partial class Fantomes
	{
		private struct Laissee
		{
			public Guid Corps;
			public IGameTexture Planche;
			public FloatRect Source;
			public FloatRect Destination;
			public IGameTexture? Silhouette;
			public Color Couleur;
			public float Force;
			public long Nee;
			public int VieMs;
		}

		private static readonly Dictionary<Guid, (IGameTexture Planche, FloatRect Source, FloatRect Destination, long Nee)> Images = [];
		private static readonly Laissee[] LesLaissees = new Laissee[LaisseesMax];

		internal static bool Laisser(
			Guid id, int vieMs, float force, Color couleur, float ecartMin, long maintenant
		)
		{
			var options = Options.Instance.Combat.Heritage.Allure;
			// `!(force > 0f)` also rejects NaN; any failed check leaves no ghost and returns
			// false.
			if (!options.Actif || !options.Fantomes || vieMs <= 0 || !(force > 0f) || couleur == null ||
				!DerniereImage(id, out var planche, out var source, out var destination) || planche == null)
			{
				return false;
			}

			var superpositions = 0;
			var plusRécente = -1;
			var index = -1;
			// Among live entries of this id, the first match is the oldest and the last the
			// newest; expired entries are only removed by Dessiner.
			for (var i = 0; i < _laissees; i++)
			{
				ref var derriere = ref LesLaissees[i];
				if (derriere.Corps != id || Age(in derriere, maintenant) >= derriere.VieMs)
				{
					continue;
				}

				++superpositions;
				index = i;
				if (plusRécente < 0)
				{
					plusRécente = i;
				}
			}

			if (index >= 0)
			{
				var dx = LesLaissees[index].Destination.X - destination.X;
				var dy = LesLaissees[index].Destination.Y - destination.Y;
				// A ghost closer than ecartMin to the newest one is refused: ecartMin 6 with
				// offsets (3,4) gives distance 5.
				if (MathF.Sqrt(dx * dx + dy * dy) < ecartMin)
				{
					return false;
				}
			}

			// From three live ghosts of this id on, the oldest of them is dropped.
			if (superpositions >= 3)
			{
				Retirer(plusRécente);
			}

			// Quand les rangs sont saturés, on retire le plus ancien.
			if (_laissees == LaisseesMax)
			{
				Retirer(0);
			}

			LesLaissees[_laissees++] = new()
			{
				Corps = id,
				Planche = planche,
				Source = source,
				Destination = destination,
				Couleur = couleur,
				Force = Math.Min(force, 1f),
				Nee = maintenant,
				VieMs = vieMs
			};
			return true;
		}

		private static long Age(in Laissee image, long maintenant)
			=> Math.Max(0, maintenant - image.Nee);

		private static void Retirer(int index)
		{
			// Shifting keeps insertion order; the freed last slot is reset so it holds no texture
			// reference.
			Array.Copy(LesLaissees, index + 1, LesLaissees, index, _laissees - index - 1);
			LesLaissees[--_laissees] = default;
		}

		internal static void Dessiner(long maintenant)
		{
			var actives = 0;
			for (var i = 0; i < _laissees; i++)
			{
				ref var image = ref LesLaissees[i];
				var age = Age(in image, maintenant);
				if (age >= image.VieMs)
				{
					continue;
				}

				// image is a ref into the array, so the mask is cached in the entry; a null mask
				// is retried next draw.
				var masque = image.Silhouette ??=
					Masque != null ? Masque.Invoke(image.Planche, image.Source) : KiCharge.MaskOf(image.Planche, image.Source, 0);
				if (masque is { } silhouette)
				{
					// Force 0.8, VieMs 400, age 100 gives alpha 0.6, drawn with A = 153.
					var alpha = image.Force * (1f - age / (float)image.VieMs);
					Heritage.Effets.Peindre(
						silhouette,
						new FloatRect(0, 0, silhouette.Width, silhouette.Height),
						image.Destination,
						new Color((int)(alpha * 255), image.Couleur.R, image.Couleur.G, image.Couleur.B)
					);
				}

				// Live entries slide down in order; the tail cleared after the loop drops expired
				// ones.
				if (actives != i)
				{
					LesLaissees[actives] = image;
				}

				++actives;
			}

			Array.Clear(LesLaissees, actives, _laissees - actives);
			_laissees = actives;
		}

		internal static void OublierLesLaissees()
		{
			Array.Clear(LesLaissees, 0, _laissees);
			_laissees = 0;
		}

		internal static void Oublier()
		{
			Images.Clear();
			_rang = 0;
			OublierLesLaissees();
		}
	}
}
