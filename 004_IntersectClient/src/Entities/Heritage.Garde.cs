/*
 * Turns GuardPacket events into spark bursts, lightning flashes, sustained beam jets, positional
 * sounds, local screen shake and a sideways stagger, all keyed by entity id. SurGarde is the entry
 * point, Suivre advances jets and pending ball bursts each tick, Dessiner draws and purges, and
 * Oublier resets every collection. A ball burst may be announced by the local NoterLaBoule or by
 * the server packet first; whichever comes second triggers the burst, and a packet left waiting
 * bursts with default tones after BouleAttenteMs. Sparks are capped at EtincellesMax by dropping
 * the oldest.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;
using Color = Intersect.Color;
using Global = Intersect.Framework.Core.Timing.Global;
using GuardSharedMath = Intersect.Framework.Core.Entities.GardeRefaite;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
	internal static partial class Garde
	{
		/// <summary>
		/// Used by Contact: for axis (1,0) the contact point is 10 px back along x and 19 px up
		/// from the entity's place.
		/// </summary>
		internal const float ContactRayonPx = 10f;
		internal const float ContactHautPx = 19f;

		internal const float EclairLongPx = 26f;
		/// <summary>
		/// A flash is opaque for 60 ms, then fades over 50 ms and is purged after 110 ms.
		/// </summary>
		internal const int EclairPleinMs = 60;
		internal const int EclairFonduMs = 50;

		internal const int TalonsVieMs = 6000;

		/// <summary>
		/// A live jet emits one DuJet lot every 30 ms; the margin keeps it alive 120 ms past the
		/// expected next beam tick.
		/// </summary>
		internal const int JetPasMs = 30;
		internal const int JetMargeMs = 120;

		internal const int FonduDuRayonMs = 150;

		/// <summary>Une boule en Allure est une action locale : l'étincelle peut précéder le paquet réseau.</summary>
		internal const int BouleNoteeMs = 400;
		/// <summary>
		/// How long a server ball hit waits for NoterLaBoule before bursting with DeLaBoule tones.
		/// </summary>
		internal const int BouleAttenteMs = 200;

		/// <summary>Pixels supplémentaires pour l'encaissement dans le sens exact du coup encaissé.</summary>
		internal const float TitubePx = 2f;

		/// <summary>Mémoire bornée des étincelles en combustion.</summary>
		internal const int EtincellesMax = 128;

		private const int DistanceDEcoute = 12;

		/// <summary>
		/// Called with file, entity and volume whenever Jouer actually starts a sound, if set.
		/// </summary>
		internal static Action<string, Entity, float>? Temoin;

		/// <summary>
		/// Genre Aucun gives null for any event; Rebuffade ignores the genre; a given boule
		/// overrides DeLaBoule; other events, Ecourte included, give null.
		/// </summary>
		internal static Tons? TonsDe(GuardEvent evenement, GenreDeCoupGarde genre, Tons? boule = null) =>
			evenement switch
			{
				_ when genre == GenreDeCoupGarde.Aucun => null,
				GuardEvent.Rebuffade => DeLaBrisee,
				GuardEvent.Coup when genre == GenreDeCoupGarde.Boule => boule ?? DeLaBoule,
				GuardEvent.Coup when genre == GenreDeCoupGarde.Rayon => DuRayon,
				GuardEvent.Coup => DuCoup,
				_ => null,
			};

		/// <summary>
		/// The fourth tone is opaque and 30 % of sombre with integer division: sombre (200,100,55)
		/// gives (60,30,16).
		/// </summary>
		internal static Tons TonsDeLaBoule(Color clair, Color moyen, Color sombre) =>
			new(
				clair,
				moyen,
				sombre,
				new Color(255, sombre.R * 3 / 10, sombre.G * 3 / 10, sombre.B * 3 / 10)
			);

		internal static Lot? LotDe(GuardEvent evenement, GenreDeCoupGarde genre) =>
			evenement switch
			{
				_ when genre == GenreDeCoupGarde.Aucun => null,
				GuardEvent.Rebuffade => DeBrisee,
				GuardEvent.Coup when genre == GenreDeCoupGarde.LourdElyrien => DuLourd,
				GuardEvent.Coup when genre == GenreDeCoupGarde.Boule => DeBoule,
				GuardEvent.Coup when genre == GenreDeCoupGarde.Rayon => DuJet,
				GuardEvent.Coup => DuLeger,
				_ => null,
			};

		/// <summary>
		/// Sparks leave backwards along the axis: Atan2(-axeY,-axeX) for axis (1,0) is π, pointing
		/// toward -x.
		/// </summary>
		internal static void Jeter(
			List<Etincelle> dans,
			float x,
			float y,
			int axeX,
			int axeY,
			in Lot lot,
			Tons tons,
			int decale,
			Random hasard,
			long maintenant
		)
		{
			var aArrière = MathF.Atan2(-axeY, -axeX);
			for (var i = 0; i < lot.Nombre; ++i)
			{
				// Les deux flancs alternent selon le rang.
				var flanc = (i + decale) % 2 == 1 ? 1f : -1f;
				// K1 has magnitude 0.8–1.8 with random sign and K2 the opposite sign, so the path
				// curls one way, then back.
				var sortie = (0.8f + (float)hasard.NextDouble()) * (hasard.NextDouble() < 0.5 ? -1f : 1f);
				dans.Add(new()
				{
					X = x,
					Y = y,
					Angle = aArrière + flanc * (lot.AngleMin + (float)hasard.NextDouble() * (lot.AngleMax - lot.AngleMin)),
					Longueur = lot.LongMin + (float)hasard.NextDouble() * (lot.LongMax - lot.LongMin),
					Vitesse = lot.VitMin + (float)hasard.NextDouble() * (lot.VitMax - lot.VitMin),
					VieMs = (int)(lot.VieMs * (0.75 + hasard.NextDouble() * 0.5)),
					K1 = sortie,
					K2 = -MathF.Sign(sortie) * (0.6f + (float)hasard.NextDouble() * 0.9f),
					Depart = maintenant,
					Tons = tons,
				});
			}
		}

		/// <summary>Sept nœuds : extrémités fixes, cinq déviations latérales aléatoires.</summary>
		internal static (float X, float Y)[] PointsDeLEclair(float x, float y, int axeX, int axeY, Random hasard)
		{
			var points = new (float X, float Y)[7];
			for (var i = 0; i <= 6; ++i)
			{
				// t runs from -0.5 to 0.5, so the bolt is EclairLongPx long, centred on (x,y),
				// across the axis; for axis (1,0) it is vertical from y-13 to y+13.
				var t = i / 6f - 0.5f;
				// Ends stay on the line; inner nodes alternate sides by 1 to 3.2 px along the
				// axis.
				var lateral = i is 0 or 6 ? 0f : (i % 2 == 1 ? 1f : -1f) * (1f + (float)hasard.NextDouble() * 2.2f);
				points[i] = (
					x - axeY * t * EclairLongPx - axeX * lateral,
					y + axeX * t * EclairLongPx - axeY * lateral
				);
			}

			return points;
		}

		internal static float Titube(float sens, long age, long duree)
		{
			// Zero outside [0, duree), so a stagger not yet started does not move the sprite.
			if (duree <= 0 || age < 0 || age >= duree)
			{
				return 0;
			}

			var progression = age / (float)duree;
			// Damped sine over 1.5 cycles: at progression 0 it is about -1.43 × sens, shrinking to
			// 0 at the end.
			return sens * (1f - progression) * MathF.Sin(progression * MathF.PI * 3f - 0.8f) * 2f;
		}

		internal static bool Montre
		{
			get => Heritage.Actif && Options.Instance.Combat.Heritage.Allure.Actif;
		}

		internal static int Nombre
		{
			// Counts live effects of all four kinds.
			get => Etincelles.Count + Eclairs.Count + Jets.Count + BoulesAttendues.Count;
		}

		internal static void SurGarde(GuardPacket paquet)
		{
			var genre = (GenreDeCoupGarde)paquet.Genre;
			if (!Montre ||
				genre == GenreDeCoupGarde.Aucun ||
				paquet.Event == GuardEvent.Aucun ||
				!Globals.Entities.TryGetValue(paquet.EntityId, out var corps) ||
				corps == null)
			{
				return;
			}

			var maintenant = Global.Milliseconds;
			// The attacker may be absent; AxeDuCoup then falls back to the body's facing.
			Globals.Entities.TryGetValue(paquet.AttackerId, out var attaquant);
			var (axeX, axeY) = AxeDuCoup(attaquant, corps);
			var (x, y) = Contact(corps, axeX, axeY);
			var (sonChoc, volume, bouclé) = GuardSharedMath.Son(Options.Instance.Combat.Garde, paquet.Event, genre);
			// Set only when Presser starts a new jet, so an ongoing beam shakes the screen once.
			var bouclée = false;

			switch (paquet.Event)
			{
			case GuardEvent.Ecourte:
				Eclairs.Add(new(PointsDeLEclair(x, y, axeX, axeY, Hasard), maintenant));
				Jouer(corps, sonChoc, volume, false);
				break;

			case GuardEvent.Rebuffade:
				Lancer(x, y, axeX, axeY, DeBrisee, DeLaBrisee, maintenant);
				Jouer(corps, sonChoc, volume, false);
				// A guard break ends any beam jet on the body, so Suivre starts fading it.
				CouperLeJet(corps.Id);
				// Only players staggered longer than 180 ms; the sway starts 180 ms after impact,
				// using axeX, or 1 for a vertical hit.
				if (corps is Player && paquet.DurationMs > 180)
				{
					// ±2 px peu après l'impact, effacement linéaire jusqu'à la fin de la durée.
					Titubes[corps.Id] = (axeX != 0 ? axeX : 1, maintenant + 180L, maintenant + paquet.DurationMs);
				}

				break;

			case GuardEvent.Coup:
				if (genre == GenreDeCoupGarde.Rayon)
				{
					bouclée = Presser(corps, paquet.AttackerId, sonChoc, volume, maintenant);
				}
				else if (genre == GenreDeCoupGarde.Boule)
				{
					BouleSurLaGarde(corps.Id, paquet.AttackerId, x, y, axeX, axeY, maintenant);
					Jouer(corps, sonChoc, volume, false);
				}
				else
				{
					Lancer(x, y, axeX, axeY, genre == GenreDeCoupGarde.LourdElyrien ? DuLourd : DuLeger, DuCoup, maintenant);
					Jouer(corps, sonChoc, volume, false);
				}

				break;
			}

			if (paquet.Event == GuardEvent.Coup && corps is Player)
			{
				// Resetting GuardHitAt makes `maintenant - GuardHitAt` large, so EncaisseEnGarde
				// stops treating this as a recent guard hit.
				corps.GuardHitAt = 0;
				if (ReferenceEquals(corps, Globals.Me))
				{
					// Shake is for the local player only; strength and duration depend on the hit
					// genre.
					switch (genre)
					{
					case GenreDeCoupGarde.LourdElyrien:
						CombatFeedback.StartShake(2.5f, 140, axeX, axeY);
						break;

					case GenreDeCoupGarde.Boule:
						CombatFeedback.StartShake(2f, 130, axeX, axeY);
						break;

					case GenreDeCoupGarde.Rayon:
						if (bouclée)
						{
							CombatFeedback.StartShake(2.5f, 180, axeX, axeY);
						}

						break;
					}
				}
			}
		}

		internal static bool EncaisseEnGarde(Entity cible, long maintenant)
		{
			// Holds for a player blocking, guard-broken, or guard-hit within RefusSonEcartMs; then
			// HitWhiteUntil and HitShakeAt are zeroed.
			if (!Montre ||
				cible is not Player ||
				!(cible.IsBlocking || maintenant < cible.GuardBreakUntil || maintenant - cible.GuardHitAt <= RefusSonEcartMs))
			{
				return false;
			}

			cible.HitWhiteUntil = 0;
			cible.HitShakeAt = 0;
			return true;
		}

		internal static bool NoterLaBoule(Entity touche, Color clair, Color moyen, Color sombre, long maintenant)
		{
			// Returns true whenever the target is blocking, whether the burst fires now or is
			// stored.
			if (!Montre || touche == null || !touche.IsBlocking)
			{
				return false;
			}

			var tons = TonsDeLaBoule(clair, moyen, sombre);
			// A server hit already waiting for this target is consumed first and bursts with these
			// tones.
			for (var i = 0; i < BoulesAttendues.Count; i++)
			{
				if (BoulesAttendues[i].Cible == touche.Id)
				{
					var attente = BoulesAttendues[i];
					BoulesAttendues.RemoveAt(i);
					LancerSurLeCorps(attente.Cible, attente.Attaquant, DeBoule, tons, maintenant);
					return true;
				}
			}

			// Otherwise the tones are kept for BouleSurLaGarde, replacing any older note for this
			// id.
			BoulesNotees[touche.Id] = (tons, maintenant);
			return true;
		}

		internal static void Talons(Entity corps, NatureDeGlissade nature, float dx, float dy, long dureeMs)
		{
			// Only player direction slides moving at least 1 px; the duration is clamped to 1–2000
			// ms, so 5000 becomes 2000.
			if (!Montre || nature != NatureDeGlissade.Direction || corps is not Player || dx * dx + dy * dy < 1f)
			{
				return;
			}

			var origine = corps.Origin;
			Heritage.Effets.Talons(origine.X, origine.Y + 1f, dx, dy, (int)Math.Clamp(dureeMs, 1L, 2000L), TalonsVieMs);
		}

		internal static FloatRect Tituber(Entity entite, FloatRect rect, long maintenant)
		{
			if (!Montre || Titubes.Count == 0 || !Titubes.TryGetValue(entite.Id, out var titube))
			{
				return rect;
			}

			// The entry is dropped at its end, or once started if the entity is no longer
			// guard-stunned.
			if (maintenant >= titube.Fin || (maintenant > titube.Depart && !entite.IsGuardStunned))
			{
				Titubes.Remove(entite.Id);
				return rect;
			}

			var decalage = Titube(titube.Sens, maintenant - titube.Depart, titube.Fin - titube.Depart);
			// Only X moves, rounded to whole pixels.
			return decalage == 0 ? rect : new(MathF.Round(rect.X + decalage), rect.Y, rect.Width, rect.Height);
		}

		internal static void Suivre(long maintenant)
		{
			// Iterates backwards so RemoveAt keeps indices valid.
			for (var i = Jets.Count - 1; i >= 0; --i)
			{
				var jet = Jets[i];
				if (maintenant <= jet.Fin && Globals.Entities.TryGetValue(jet.Corps, out var corps) && corps != null)
				{
					// At most four catch-up lots per call, each timed at its own step; Prochain
					// 1000 at time 1200 emits at 1000, 1030, 1060 and 1090.
					for (var rafraichissements = 0; jet.Prochain <= maintenant && rafraichissements++ < 4; jet.Prochain += JetPasMs)
					{
						Globals.Entities.TryGetValue(jet.Attaquant, out var attaquant);
						var (axeX, axeY) = AxeDuCoup(attaquant, corps);
						var (x, y) = Contact(corps, axeX, axeY);
						var nouveaux = new List<Etincelle>(DuJet.Nombre);
						Jeter(nouveaux, x, y, axeX, axeY, DuJet, DuRayon, jet.Cote++, Hasard, jet.Prochain);
						Ajouter(nouveaux);
					}

					// If still behind, later steps are skipped: in that example Prochain becomes
					// 1230.
					if (jet.Prochain <= maintenant)
					{
						jet.Prochain = maintenant + JetPasMs;
					}

					continue;
				}

				// After Fin or once the body is gone, the looping sound is faded down; the jet is
				// stopped and removed when the factor reaches 0 or no sound exists.
				var fondu = Heritage.Son.Fondu(maintenant, jet.Fin, FonduDuRayonMs);
				if (jet.Son != null && fondu > 0f)
				{
					jet.Son.Fade = jet.Volume * fondu;
				}
				else
				{
					jet.Son?.Stop();
					Jets.RemoveAt(i);
				}
			}

			// Certains paquets de coup et de boule peuvent arriver dans l'ordre inverse : l'attente reste bornée.
			for (var i = BoulesAttendues.Count - 1; i >= 0; --i)
			{
				var attente = BoulesAttendues[i];
				if (maintenant - attente.Ecoule >= BouleAttenteMs)
				{
					BoulesAttendues.RemoveAt(i);
					LancerSurLeCorps(attente.Cible, attente.Attaquant, DeBoule, DeLaBoule, maintenant);
				}
			}
		}

		internal static void Dessiner(long maintenant)
		{
			var planche = Core.Graphics.Renderer?.WhitePixel;
			// Purged before drawing so expired effects never render.
			Etincelles.RemoveAll(e => maintenant - e.Depart > e.VieMs);
			Eclairs.RemoveAll(e => maintenant - e.Depart > EclairPleinMs + EclairFonduMs);

			// All outlines are drawn in a first pass and all fills in a second, so no outline
			// covers another spark's fill.
			for (var epaisseur = 0; epaisseur < 2; epaisseur++)
			{
				foreach (var etincelle in Etincelles)
				{
					if (!Pixels(in etincelle, maintenant, Tampon, out var alpha))
					{
						continue;
					}

					foreach (var (px, py, priorite) in Tampon)
					{
						// Pixels near the head (priority above 0.55) are 2×2, the rest 1×1.
						var epaisseurPixel = priorite > 0.55f ? 2 : 1;
						if (epaisseur == 0)
						{
							Heritage.Effets.Peindre(
								planche,
								UnPixel,
								new(px - 1, py - 1, epaisseurPixel + 2, epaisseurPixel + 2),
								Teinte(etincelle.Tons.Cerne, alpha)
							);
						}
						else
						{
							// Above 0.78 the head tone, above 0.4 the middle tone, else the tail
							// tone.
							var couleur = priorite > 0.78f ? etincelle.Tons.Tete : priorite > 0.4f ? etincelle.Tons.Milieu : etincelle.Tons.Queue;
							Heritage.Effets.Peindre(
								planche,
								UnPixel,
								new(px, py, epaisseurPixel, epaisseurPixel),
								Teinte(couleur, alpha)
							);
						}
					}
				}
			}

			foreach (var eclair in Eclairs)
			{
				var age = maintenant - eclair.Depart;
				// Age 85 ms gives alpha 1 - 25/50 = 0.5.
				var alpha = age < EclairPleinMs ? 1f : Math.Clamp(1f - (age - EclairPleinMs) / (float)EclairFonduMs, 0f, 1f);
				for (var couche = 0; couche < 2; couche++)
				{
					for (var t = 0; t < eclair.Points.Length - 1; ++t)
					{
						var (ax, ay) = eclair.Points[t];
						var (bx, by) = eclair.Points[t + 1];
						// About two samples per pixel of segment length, so the stroke has no
						// gaps.
						var pas = Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) * 2f));
						for (var k = 0; k <= pas; ++k)
						{
							var x = MathF.Floor(ax + (bx - ax) * k / pas + 0.5f);
							var y = MathF.Floor(ay + (by - ay) * k / pas + 0.5f);
							if (couche == 0)
							{
								Heritage.Effets.Peindre(
									planche,
									UnPixel,
									new(x - 1, y - 1, 4, 4),
									Teinte(CerneDeLEclair, alpha)
								);
							}
							else
							{
								Heritage.Effets.Peindre(
									planche,
									UnPixel,
									new(x, y, 2, 2),
									Teinte(BlancDeLEclair, alpha)
								);
							}
						}
					}
				}
			}
		}

		internal static void Oublier()
		{
			// Looping jet sounds are stopped before the list is dropped, or they would keep
			// playing.
			foreach (var jet in Jets)
			{
				jet.Son?.Stop();
			}

			Jets.Clear();
			Etincelles.Clear();
			Eclairs.Clear();
			BoulesNotees.Clear();
			BoulesAttendues.Clear();
			Titubes.Clear();
		}

		/// <summary>La paire attaquant/attaqué détermine l'axe ; le facing sert à défaut.</summary>
		private static (int X, int Y) AxeDuCoup(Entity? attaquant, Entity corps)
		{
			// The axis points from attacker to body; a missing attacker, the body itself or a zero
			// axis fall back to facing.
			if (attaquant != null && !ReferenceEquals(attaquant, corps))
			{
				var axe = GuardSharedMath.Axe(
					corps.Origin.X - attaquant.Origin.X,
					corps.Origin.Y - attaquant.Origin.Y
				);
				if (axe.X != 0 || axe.Y != 0)
				{
					return axe;
				}
			}

			// The fallback axis is opposite to facing: facing Up yields (0,1).
			return corps.DirectionFacing switch
			{
				Direction.Up => (0, 1),
				Direction.Down => (0, -1),
				Direction.Left or Direction.UpLeft or Direction.DownLeft => (1, 0),
				_ => (-1, 0),
			};
		}

		private static (float X, float Y) Contact(Entity corps, int axeX, int axeY)
		{
			var (x, y) = Heritage.Effets.PlaceDe(corps);
			return (
				x - axeX * ContactRayonPx,
				y - ContactHautPx - axeY * 4f
			);
		}

		private static void Lancer(float x, float y, int axeX, int axeY, in Lot lot, Tons tons, long maintenant)
		{
			var nouveaux = new List<Etincelle>(lot.Nombre);
			Jeter(nouveaux, x, y, axeX, axeY, lot, tons, 0, Hasard, maintenant);
			Ajouter(nouveaux);
		}

		private static void LancerSurLeCorps(Guid corpsId, Guid attaquantId, in Lot lot, Tons tons, long maintenant)
		{
			if (!Globals.Entities.TryGetValue(corpsId, out var corps) || corps == null)
			{
				return;
			}

			Globals.Entities.TryGetValue(attaquantId, out var attaquant);
			var (axeX, axeY) = AxeDuCoup(attaquant, corps);
			var (x, y) = Contact(corps, axeX, axeY);
			Lancer(x, y, axeX, axeY, lot, tons, maintenant);
		}

		private static void Ajouter(List<Etincelle> nouveaux)
		{
			var surplus = Etincelles.Count + nouveaux.Count - EtincellesMax;
			if (surplus > 0)
			{
				// 120 sparks plus 12 new gives surplus 4, so the four oldest go; a batch larger
				// than the cap still goes in whole.
				Etincelles.RemoveRange(0, Math.Min(surplus, Etincelles.Count));
			}

			Etincelles.AddRange(nouveaux);
		}

		private static void BouleSurLaGarde(Guid corpsId, Guid attaquantId, float x, float y, int axeX, int axeY, long maintenant)
		{
			// A note is consumed either way; a note older than ChocApresLeGesteMs is discarded and
			// the hit waits instead.
			if (BoulesNotees.Remove(corpsId, out var garde) && maintenant - garde.Depart <= ChocApresLeGesteMs)
			{
				Lancer(x, y, axeX, axeY, DeBoule, garde.Tons, maintenant);
			}
			else
			{
				BoulesAttendues.Add((corpsId, attaquantId, maintenant));
			}
		}

		/// <summary>Reprend le jet de la parade sur son corps et prolonge une source déjà côté client.</summary>
		private static bool Presser(Entity corps, Guid attaquantId, string fichier, float volume, long maintenant)
		{
			// TickMs 100 gives fin = maintenant + 220.
			var fin = maintenant + Math.Max(EclairFonduMs, Options.Instance.Beam.TickMs) + JetMargeMs;
			foreach (var jet in Jets)
			{
				// An existing jet on this body is extended, retargeted and its sound restored to
				// full volume; false means no new shake.
				if (jet.Corps == corps.Id)
				{
					jet.Attaquant = attaquantId;
					jet.Fin = fin;
					if (jet.Son != null)
					{
						jet.Son.Fade = jet.Volume;
					}

					return false;
				}
			}

			// Prochain = maintenant makes the next Suivre emit a lot at once.
			Jets.Add(
				new()
				{
					Corps = corps.Id,
					Attaquant = attaquantId,
					Fin = fin,
					Prochain = maintenant,
					Son = Jouer(corps, fichier, volume, true),
					Volume = volume,
				}
			);
			return true;
		}

		private static void CouperLeJet(Guid corps)
		{
			foreach (var jet in Jets)
			{
				if (jet.Corps == corps)
				{
					// Min keeps an earlier Fin; this only shortens jets.
					jet.Fin = Math.Min(jet.Fin, Global.Milliseconds);
				}
			}
		}

		private static MapSound? Jouer(Entity autour, string fichier, float volume, bool boucle)
		{
			// An empty file name or a volume of zero or less plays nothing.
			if (string.IsNullOrEmpty(fichier) || volume <= 0f)
			{
				return null;
			}

			Temoin?.Invoke(fichier, autour, volume);
			var son = Audio.AddMapSound(
				fichier,
				autour.X,
				autour.Y,
				autour.MapId,
				boucle,
				0,
				DistanceDEcoute,
				autour
			);
			if (son != null)
			{
				son.Fade = volume;
			}

			return son;
		}

		/// <summary>
		/// Les pixels de l'étincelle à cet instant, de la tête (priorité 1) à la queue (0), dans
		/// <paramref name="tampon"/>, et son opacité ; faux quand elle est éteinte. La tête file en
		/// ralentissant, sa course s'enroule de K1 puis de K2, et la traînée raccourcit en mourant.
		/// </summary>
		private static bool Pixels(in Etincelle etincelle, long maintenant, List<(int Corde, int Depart, float Coup)> tampon, out float alpha)
		{
			tampon.Clear();
			var age = maintenant - etincelle.Depart;
			// A zero or negative VieMs is rejected before it is used as a divisor.
			if (age < 0 || age >= etincelle.VieMs || etincelle.VieMs <= 0)
			{
				alpha = 0f;
				return false;
			}

			var t = age / (float)etincelle.VieMs;
			// Flat for the first 60 % of the life, then a linear fade.
			alpha = t < 0.6f ? 1f : (1f - t) / 0.4f;
			var course = etincelle.Vitesse * etincelle.VieMs / 1000f;
			// Distance decelerates: Vitesse 100 px/s over 400 ms gives course 40 and, at t = 0.5,
			// parcouru 15 in 15 one-pixel steps.
			var parcouru = course * t * (1f - t / 2f);
			// The streak shrinks to half its length by the end of its life, never below 1 px.
			var longueur = MathF.Max(1f, etincelle.Longueur * (1f - t * 0.5f));
			var pas = Math.Max(1, (int)MathF.Ceiling(parcouru));
			var x = etincelle.X;
			var y = etincelle.Y;
			var points = new (float X, float Y)[pas + 1];
			points[0] = (x, y);
			for (var i = 1; i <= pas; i++)
			{
				// u is the fraction of the full course covered, so the curl keeps its shape as the
				// spark slows.
				var u = i / (float)pas * parcouru / MathF.Max(1f, course);
				var angle = etincelle.Angle + etincelle.K1 * u + etincelle.K2 * u * u;
				var d = parcouru / pas;
				x += MathF.Cos(angle) * d;
				y += MathF.Sin(angle) * d;
				points[i] = (x, y);
			}

			// From the head back along the path, as far as the streak is long.
			var derniere = (int.MinValue, int.MinValue);
			for (var i = pas; i >= 0 && pas - i <= longueur; i--)
			{
				var pixel = ((int)MathF.Floor(points[i].X + 0.5f), (int)MathF.Floor(points[i].Y + 0.5f));
				// Consecutive points landing on the same pixel are added once.
				if (pixel == derniere)
				{
					continue;
				}

				derniere = pixel;
				// Priority falls from 1 at the head by one part in longueur per step back.
				tampon.Add((pixel.Item1, pixel.Item2, 1f - (pas - i) / longueur));
			}

			return tampon.Count > 0;
		}

		private static Color Teinte(Color ton, float alpha) =>
			alpha >= 1f ? ton : new((int)(ton.A * Math.Clamp(alpha, 0f, 1f)), ton.R, ton.G, ton.B);
	}
}
