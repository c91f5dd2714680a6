/*
 * Draws and drives the inventory window's three tabs: bag, stats and appearance. Each frame Update
 * hides the window while CharteScreen is open, otherwise repositions the search box and stat
 * fields. Dessiner then clears the per-frame hit lists, reads the bag, draws the header and tab
 * strip, and draws the active tab's content; DessinerDessus paints overlays on top. Pending stat
 * points live in _attente, indexed by Stat and filled through one CasePoints text field per shown
 * stat, whose typed text is clamped by CaseTapee. Tab changes and Hide both cancel drags and blur
 * those fields before the state switches.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Gwen;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.Framework.Core.GameObjects.PlayerClass;

namespace Intersect.Client.Interface.Game.Inventaire
{
	internal sealed partial class FenetreInventaire : FenetreCharte
	{
		/// <summary>
		/// Rectangles with a key and a tooltip factory; cleared at the start of every Dessiner and
		/// refilled while drawing.
		/// </summary>
		private readonly List<(Rectangle, string, Func<Bulle>)> _zonesBulles = new List<(Rectangle, string, Func<Bulle>)>();
		private int _pas = 1;
		/// <summary>
		/// Pending points per stat, indexed by (int)Stat and sized to the number of Stat values, so
		/// every stat has a slot even if it has no field.
		/// </summary>
		private readonly int[] _attente = new int[Enum.GetValues<Stat>().Length];
		private readonly List<(Rectangle, Stat)> _boutonsPlus = new List<(Rectangle, Stat)>();
		private readonly List<CasePoints> _casesPoints = new List<CasePoints>();
		private readonly List<Entree> _objets = new List<Entree>();
		/// <summary>
		/// Maps a grid index to the entry shown there; CaseEssayee uses it to check whether a
		/// hovered cell holds equipment.
		/// </summary>
		private readonly Dictionary<int, Entree> _parCase = new Dictionary<int, Entree>();
		private readonly List<int> _vides = new List<int>();
		private readonly List<int> _montrees = new List<int>();
		private readonly int[] _comptes = new int[Enum.GetValues<Categorie>().Length];
		private readonly List<(PanoplieDescriptor Panoplie, int Portees, int Taille)> _panopliesPortees = new List<(PanoplieDescriptor Panoplie, int Portees, int Taille)>();
		private bool _vueSale = true;
		/// <summary>
		/// Index of the pressed bag entry, or -1 when nothing is pressed; _appuiEmplacement below
		/// uses the same convention.
		/// </summary>
		private int _appuiSac = -1;
		private int _appuiEmplacement = -1;
		/// <summary>
		/// Equipment slot of the last item refused by RefuserSiTropBas, or -1.
		/// </summary>
		private int _refusEmplacement = -1;
		private readonly List<(Rectangle, int)> _hexagones = new List<(Rectangle, int)>();
		/// <summary>
		/// Index of the hovered bag cell holding equipment, or -1; recomputed every Dessiner.
		/// </summary>
		private int _essai = -1;
		private int _eclatEmplacement = -1;
		private int _eclatCase = -1;
		private int _filtreEmplacement = -1;
		private string _requete = string.Empty;
		/// <summary>
		/// Cell rectangles drawn this frame with their grid index, cleared each Dessiner and used
		/// for hit tests afterwards.
		/// </summary>
		private readonly List<(Rectangle, int)> _cases = new List<(Rectangle, int)>();
		private readonly List<(Rectangle, PanoplieDescriptor)> _lignesPanoplies = new List<(Rectangle, PanoplieDescriptor)>();
		private readonly List<Puce> _puces = new List<Puce>();

		public FenetreInventaire(Canvas gameCanvas) : base(gameCanvas, "FenetreInventaire")
		{
			ConstruireRecherche();
			ConstruireCasesPoints();
		}

		protected override Rectangle Place
		{
			// Fixed layout rectangle; DessinerTete places the close button from Place.Width, so
			// the header follows this width.
			get { return new Rectangle(900, 146, 680, 544); }
		}

		protected override string SonOuverture
		{
			get { return FichierSon("ouvrir"); }
		}

		internal Onglet OngletActif
		{
			get { return _onglet; }
		}

		public override bool TientUnObjet
		{
			get
			{
				// Holding needs both a press index and the left button still down, so releasing
				// the button ends holding even before the indices are reset.
				return (_appuiSac >= 0 || _appuiEmplacement >= 0) && Globals.InputManager.IsMouseButtonDown(MouseButton.Left);
			}
		}

		public override bool ObjetEnVol
		{
			get { return _glisse && TientUnObjet; }
		}

		protected override bool SurvolSuspendu
		{
			get { return _glisse; }
		}

		/// <summary>
		/// Toggles: asking again for the tab already shown closes the window; any other request
		/// opens it or switches tab.
		/// </summary>
		public void Basculer(Onglet onglet)
		{
			if (IsVisible() && _onglet == onglet)
			{
				Hide();
				return;
			}
			Ouvrir(onglet);
		}

		public void Ouvrir(Onglet onglet)
		{
			// From hidden the tab is set directly and shown, bypassing ChangerOnglet, so no tab
			// sound plays and no drag cleanup runs.
			if (!IsVisible())
			{
				_onglet = onglet;
				Show();
				return;
			}
			ChangerOnglet(onglet);
		}

		private void ChangerOnglet(Onglet onglet)
		{
			// Re-selecting the active tab does nothing, so clicking it plays no sound.
			if (onglet == _onglet) { return; }
			AnnulerGlisser();
			LacherLesCases();
			// Search is closed whenever the target is a tab other than the bag.
			if (onglet != Onglet.Sac)
			{
				FermerRecherche();
			}
			_onglet = onglet;
			_bulle = null;
			_essaiTitre = null;
			_essaiOrnement = null;
			Son("onglet");
		}

		public override void Show()
		{
			_lu = false;
			_equipementLu = null;
			// The filter resets only when opening from hidden; calling Show on a visible window
			// keeps it.
			if (IsHidden)
			{
				_filtreEmplacement = -1;
			}
			base.Show();
		}

		public override void Hide()
		{
			// A Hide arriving within 150 ms of CaseEchappee stamping _echapA is swallowed once:
			// the stamp is cleared and the window stays open.
			if (_echapA > 0L && global::Intersect.Framework.Core.Timing.Global.MillisecondsUtc - _echapA < 150L)
			{
				_echapA = 0L;
				return;
			}
			// The close sound plays only if the window was visible, so hiding an already hidden
			// window is silent.
			if (IsVisible())
			{
				Son("fermer");
			}
			AnnulerGlisser();
			LacherLesCases();
			FermerRecherche();
			AnnulerPoints();
			_essaiTitre = null;
			_essaiOrnement = null;
			base.Hide();
		}

		public void Update()
		{
			if (IsHidden) { return; }
			// The window is forced closed whenever CharteScreen is open, checked every update.
			if (CharteScreen.EstOuvert)
			{
				Hide();
				return;
			}
			Placer();
			PlacerRecherche();
			PlacerCasesPoints();
			SuivreLesPoints();
		}

		protected override void Dessiner(Framework.Gwen.Renderer.Base renderer, long now)
		{
			// Hit lists are cleared before the player check, so no stale rectangles remain even
			// when only the frame is drawn.
			_cases.Clear();
			_hexagones.Clear();
			_lignesPanoplies.Clear();
			_zonesBulles.Clear();
			DessinerCadre(renderer);
			var me = Globals.Me;
			if (me == null) { return; }
			LireLeSac(me);
			ComposerLaVue();
			// SuivreLEquipement runs only while _apportsLus is false.
			if (!_apportsLus)
			{
				SuivreLEquipement(me);
			}
			DessinerTete(renderer, me, now);
			DessinerOnglets(renderer, me);
			switch (_onglet)
			{
				case Onglet.Caracteristiques:
					DessinerCaracteristiques(renderer, me, now);
					break;
				case Onglet.Apparence:
					DessinerApparence(renderer, me);
					break;
				// The default branch covers the bag tab.
				default:
					DessinerOutils(renderer);
					DessinerGrille(renderer, me, now);
					DessinerBasDuSac(renderer, me);
					break;
			}
			// Computed after the grid is drawn because it needs this frame's _cases;
			// DessinerGuerrier draws after it.
			_essai = CaseEssayee();
			DessinerGuerrier(renderer, me, now);
			SonnerLeSurvol();
		}

		/// <summary>
		/// Returns the index of the hovered cell only on the bag tab with the mouse over the window
		/// and an Equipment entry in it. The first rectangle containing the mouse decides, so an
		/// empty or non-equipment cell gives -1.
		/// </summary>
		private int CaseEssayee()
		{
			if (_onglet != Onglet.Sac || !Survolee) { return -1; }
			var souris = LocalMouse();
			foreach (var (rect, index) in _cases)
			{
				if (rect.Contains(souris.X, souris.Y))
				{
					return _parCase.TryGetValue(index, out var entree) && entree.Objet.ItemType == ItemType.Equipment ? index : -1;
				}
			}
			return -1;
		}

		protected override void DessinerDessus(Framework.Gwen.Renderer.Base renderer, long now)
		{
			var me = Globals.Me;
			if (me == null) { return; }
			DessinerAvis(renderer, now);
			// While dragging, only the held item is drawn on top; labels and bag tooltips are
			// skipped.
			if (_glisse)
			{
				DessinerObjetTenu(renderer, me);
				return;
			}
			DessinerEtiquette(renderer, now);
			DessinerBulleDuSac(renderer, me);
		}

		private void DessinerTete(Framework.Gwen.Renderer.Base renderer, Player me, long now)
		{
			// Vertical centre of the 50-unit header band, whose bottom edge gets the separator
			// line below.
			var milieu = _d.Y(25f);
			TechniqueArt.Fill(renderer, new Rectangle(1, _d.Y(50f), Width - 2, 1), A(TechniqueArt.White, 0.04f));

			var nom = (me.Name ?? string.Empty).ToUpperInvariant();
			var taille = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(28f), nom);
			var x = _d.X(22f);
			TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(28f), nom, x, milieu - taille.Y / 2, new TechniqueArt.Stops(TechniqueArt.White, 0.35f, new Color(255, 255, 194, 122), 0.8f, TechniqueArt.Ki), _fade, true);
			x += taille.X + _d.L(14f);

			var classe = ClassDescriptor.TryGet(me.Class, out var descripteur) ? Traduction.Contenu(descripteur.Name) : string.Empty;
			// Falls back to the level-only line when the class is unknown or its translated name
			// is empty.
			var ligne = (string.IsNullOrEmpty(classe) ? Strings.Inventaire.LevelOnly.ToString(me.Level) : Strings.Inventaire.ClassAndLevel.ToString(classe, me.Level)).ToUpperInvariant();
			TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), ligne, x, milieu + _d.L(3f), _d.Em(0.18f, 11f), A(TechniqueArt.Dim));

			// The close button is 30 units square, 41 units from the right edge, with a 14-unit
			// icon centred in it.
			var croix = _d.R(Place.Width - 41, 10f, 30f, 30f);
			var chaud = IsHot("fermer");
			if (chaud)
			{
				TechniqueArt.Outline(renderer, croix, A(TechniqueArt.Line2), 1);
			}
			var cote = _d.L(14f);
			Lisser("tech_croix.png", new Rectangle(croix.X + (croix.Width - cote) / 2, croix.Y + (croix.Height - cote) / 2, cote, cote), A(chaud ? TechniqueArt.White : TechniqueArt.Soft));
			AddHit(croix, "fermer", Hide, string.Empty);

			// The purse is laid out right to left, starting from the close button's left edge.
			DessinerBourse(renderer, me, croix.X, now);
		}

		private void DessinerBourse(Framework.Gwen.Renderer.Base renderer, Player me, int croix, long now)
		{
			var milieu = _d.Y(25f);
			var x = croix - _d.L(14f);
			// The value subtracted moves x leftwards past the amount so the coin is drawn before
			// it.
			x -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19f), GalvoriaHud.Amount(me.Zeni), x, milieu, A(TechniqueArt.Gold));
			x -= _d.L(6f);

			var piece = Globals.ContentManager.GetTexture(TextureType.Item, "zeni_anime.png");
			if (piece != null && piece.Width > 0 && piece.Height > 0)
			{
				var temps = now % 1900L;
				// In a 1900 ms cycle frame 0 holds for 1615 ms, then frames 1, 2 and 3 last 95 ms
				// each; for example now % 1900 = 1750 gives frame 2.
				var image = temps < 1615L ? 0 : temps < 1710L ? 1 : temps < 1805L ? 2 : 3;
				var pas = piece.Height;
				var cote = _d.L(20f);
				// The texture is a horizontal strip of square frames as wide as it is tall; UVs
				// are inset half a texel. For height 32 and width 128, frame 1 spans u 32.5/128 to
				// 63.5/128.
				Lisser(piece, new Rectangle(x - cote, milieu - cote / 2, cote, cote), A(TechniqueArt.White), (image * pas + 0.5f) / piece.Width, 0f, ((image + 1) * pas - 0.5f) / piece.Width, 1f);
			}
		}

		private void DessinerOnglets(Framework.Gwen.Renderer.Base renderer, Player me)
		{
			var haut = _d.Y(50f);
			var bas = _d.Y(86f);
			TechniqueArt.Fill(renderer, new Rectangle(_d.X(GuerrierX), bas - 1, _d.L(Place.Width - 32), 1), A(TechniqueArt.White, 0.07f));

			var x = _d.X(GuerrierX);
			var espace = _d.Em(0.16f, 12f);
			var onglets = new (Onglet Onglet, string Titre, Control? Touche)[]
			{
				(Onglet.Sac, Strings.Inventaire.TabBag.ToString(), Control.OpenInventory),
				(Onglet.Caracteristiques, Strings.Inventaire.TabStats.ToString(), Control.OpenCharacterInfo),
				(Onglet.Apparence, Strings.Inventaire.TabLook.ToString(), null),
			};
			// Free points are StatPoints minus pending ones, floored at zero.
			var libres = Math.Max(0, me.StatPoints - PointsEnAttente);
			var charge = me.LireLaCharge();

			foreach (var (onglet, titre, touche) in onglets)
			{
				var texte = titre.ToUpperInvariant();
				var raccourci = touche.HasValue ? ToucheCourte(touche.Value) : string.Empty;
				var largeurTexte = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12f), texte, espace);
				// The width adds 14 units of padding, the text, 8 plus the key hint, 8 plus the
				// badge, then 14 more padding; the drawing below advances the cursor by the same
				// amounts.
				var largeur = _d.L(14f) + largeurTexte;
				if (raccourci.Length > 0)
				{
					largeur += _d.L(8f) + LargeurTouche(renderer, raccourci);
				}

				var surcharge = onglet == Onglet.Sac && charge.Surcharge;
				// Only the stats tab shows free points and only the bag tab shows the overload
				// percentage, so one tab never needs both badges.
				var pastille = onglet == Onglet.Caracteristiques && libres > 0
					? libres.ToString(System.Globalization.CultureInfo.InvariantCulture)
					: surcharge ? $"{charge.Pourcent} %" : null;
				var largeurPastille = pastille != null ? TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(13f), pastille).X + _d.L(14f) : 0;
				if (pastille != null)
				{
					largeur += _d.L(8f) + largeurPastille;
				}
				largeur += _d.L(14f);

				var zone = new Rectangle(x, haut, largeur, bas - haut);
				var cle = $"onglet:{(int)onglet}";
				var actif = onglet == _onglet;
				var chaud = IsHot(cle);

				if (actif)
				{
					TechniqueArt.FillVertical(renderer, zone, A(new Color(0, 255, 122, 26)), A(new Color(255, 255, 122, 26), 0.16f));
					var trait = new Rectangle(zone.X + _d.L(6f), bas - 2, zone.Width - _d.L(12f), 2);
					TechniqueArt.FillHorizontal(renderer, trait, A(TechniqueArt.Ki, 0.2f), A(new Color(255, 255, 194, 122)), A(TechniqueArt.Ki, 0.2f));
					TechniqueArt.GlowRect(renderer, new Rectangle(trait.X, trait.Y - _d.L(3f), trait.Width, _d.L(8f)), A(TechniqueArt.Ki, 0.45f), true, "tech_lueur.png");
				}

				var milieu = haut + (bas - haut) / 2;
				var curseur = zone.X + _d.L(14f);
				TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), texte, curseur, milieu, espace, A(actif ? TechniqueArt.White : chaud ? TechniqueArt.Text : TechniqueArt.Dim));
				curseur += largeurTexte;

				if (raccourci.Length > 0)
				{
					curseur += _d.L(8f);
					curseur += Touche(renderer, raccourci, curseur, milieu);
				}

				if (pastille != null)
				{
					curseur += _d.L(8f);
					var fond = new Rectangle(curseur, milieu - _d.L(9f), largeurPastille, _d.L(18f));
					if (surcharge)
					{
						TechniqueArt.Fill(renderer, fond, A(new Color(255, 74, 18, 32)));
						TechniqueArt.Outline(renderer, fond, A(new Color(255, 255, 100, 116)), 1);
						TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(13f), pastille, fond.X + fond.Width / 2, milieu, A(new Color(255, 255, 214, 218)));
					}
					else
					{
						TechniqueArt.FillVertical(renderer, fond, A(new Color(255, 255, 224, 138)), A(new Color(255, 255, 176, 46)));
						TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(13f), pastille, fond.X + fond.Width / 2, milieu, A(new Color(255, 26, 18, 6)));
					}
				}

				var choix = onglet;
				// The hit calls ChangerOnglet, which ignores clicks on the already active tab.
				AddHit(zone, cle, () => ChangerOnglet(choix), string.Empty);
				// Tabs run left to right with a 4-unit gap.
				x += largeur + _d.L(4f);
			}
		}

		/// <summary>
		/// Returns the bound key name trimmed and upper-cased, or empty when it is blank or longer
		/// than five characters, so long names get no hint.
		/// </summary>
		private static string ToucheCourte(Control controle)
		{
			var touche = DropdownPanel.KeyOf(controle);
			if (string.IsNullOrWhiteSpace(touche))
			{
				return string.Empty;
			}
			touche = touche.Trim().ToUpperInvariant();
			if (touche.Length <= 5)
			{
				return touche;
			}
			return string.Empty;
		}

		private bool RefuserSiTropBas(Player me, Entree entree)
		{
			// A level equal to the requirement passes; otherwise the slot and time are recorded, a
			// message and a refusal sound follow, and true is returned.
			if (entree.NiveauRequis <= me.Level)
			{
				return false;
			}
			_refusEmplacement = entree.Objet.EquipmentSlot;
			_refusA = global::Intersect.Framework.Core.Timing.Global.MillisecondsUtc;
			Annoncer(Strings.Inventaire.CannotWear.ToString(Strings.Inventaire.LevelRequired.ToString(entree.NiveauRequis), entree.Objet.Name));
			Son("refus");
			return true;
		}

		private void Annoncer(string texte)
		{
			// The message and its timestamp are stored together, so setting a new message restarts
			// its timing.
			_avis = texte;
			_avisA = global::Intersect.Framework.Core.Timing.Global.MillisecondsUtc;
		}

		private void ConstruireCasesPoints()
		{
			// One field per stat in PersonnageScreen.StatsMontrees; its position in _casesPoints
			// is the rank RectCase uses, not the Stat value.
			foreach (var stat in PersonnageScreen.StatsMontrees)
			{
				var champ = new CasePoints(this, stat)
				{
					Font = TechniqueArt.Heavy,
					FontSize = 12,
					ShouldDrawBackground = false,
					MaximumLength = 4,
					IsHidden = true,
					TextAlign = global::Intersect.Client.Framework.Gwen.Pos.Center,
					SelectAllOnFocus = true,
				};
				champ.SetTextColor(TechniqueArt.Gold, ComponentState.Normal);
				// Every text change goes to CaseTapee; Ecrire suppresses its own writes through
				// _majCase.
				champ.TextChanged += (_, _) => CaseTapee(champ);

				Interface.FocusComponents.Add(champ);
				_casesPoints.Add(champ);
			}
		}

		private Rectangle RectCase(int rang)
		{
			// Fields are stacked 50 units apart at x 580, 28 units high; rank 2 sits at y 154 +
			// 100 + 9 = 263.
			return _d.R(580f, 154f + rang * 50 + 9f, PasCase, 28f);
		}

		private void PlacerCasesPoints()
		{
			// Outside the stats tab, or without a player, each field is blurred and hidden.
			var montrees = _onglet == Onglet.Caracteristiques && Globals.Me != null;
			for (var rang = 0 ; rang < _casesPoints.Count ; rang++)
			{
				var champ = _casesPoints[rang];
				if (!montrees)
				{
					if (champ.HasFocus)
					{
						champ.Blur();
					}
					if (!champ.IsHidden)
					{
						champ.IsHidden = true;
					}
				}
				else
				{
					if (champ.IsHidden)
					{
						champ.IsHidden = false;
					}
					var rect = RectCase(rang);
					var police = Pt(GuerrierX);
					if (champ.FontSize != police)
					{
						champ.FontSize = police;
					}
					// Properties are set only when they differ, so unchanged fields are not
					// touched every frame.
					if (champ.X != rect.X || champ.Y != rect.Y || champ.Width != rect.Width || champ.Height != rect.Height)
					{
						champ.SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
					}

					var envoye = _attente[(int)champ.Stat];

					// A focused field keeps what the user is typing; otherwise it shows its
					// pending value, blank for zero.
					if (!champ.HasFocus)
					{
						var texte = envoye > 0 ? envoye.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
						if (champ.Text != texte)
						{
							Ecrire(champ, texte);
						}
					}

					// A field takes the mouse only if it already holds points or free points
					// remain.
					var active = envoye > 0 || (Globals.Me.StatPoints - PointsEnAttente) > 0;
					if (champ.MouseInputEnabled != active)
					{
						champ.MouseInputEnabled = active;
					}
				}
			}
		}

		/// <summary>
		/// Out-of-range ranks are ignored. Inactive fields fade to 0.45; the outline is gold when
		/// focused and half-gold when points are pending, and an unfocused empty field shows a grey
		/// 0.
		/// </summary>
		private void DessinerCase(Framework.Gwen.Renderer.Base renderer, int rang, bool active)
		{
			if (rang < 0 || rang >= _casesPoints.Count) { return; }
			var champ = _casesPoints[rang];
			var rect = RectCase(rang);
			var focus = champ.HasFocus;
			var envoye = _attente[(int)champ.Stat];
			var fade = active ? 1f : 0.45f;

			if (focus) { TechniqueArt.GlowRect(renderer, new Rectangle(rect.X - _d.L(6f), rect.Y - _d.L(6f), rect.Width + _d.L(12f), rect.Height + _d.L(12f)), A(TechniqueArt.Gold, 0.25f), false, "tech_lueur.png"); }
			TechniqueArt.Fill(renderer, rect, A(new Color(255, 7, 10, 18), fade));
			TechniqueArt.Outline(renderer, rect, A(focus ? TechniqueArt.Gold : envoye > 0 ? TechniqueArt.Alpha(TechniqueArt.Gold, 0.6f) : TechniqueArt.Line2, fade), 1);

			if (!focus && envoye == 0) { TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(GuerrierX), 0.ToString(System.Globalization.CultureInfo.InvariantCulture), rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(new Color(255, 62, 74, 100), fade)); }
		}

		// Met le composant à un texte sans que le changement soit traité comme une frappe (CaseTapee).
		private void Ecrire(CasePoints champ, string texte)
		{
			// The flag makes CaseTapee ignore this write, and finally clears it even if setting
			// the text throws; the cursor is moved to the end.
			_majCase = true;
			try
			{
				champ.Text = texte;
				champ.CursorPos = texte.Length;
				champ.CursorEnd = texte.Length;
			}
			finally { _majCase = false; }
		}

		// Une case est tapée : on n'en garde que des chiffres et on borne l'attente aux points
		// non affectés et au maximum de la stat.
		private void CaseTapee(CasePoints champ)
		{
			if (_majCase) { return; }
			var me = Globals.Me;
			if (me == null) { return; }

			var rang = (int)champ.Stat;
			// The limit is the points not held by other stats, capped by the room left up to
			// MaxStat. With 10 points, 6 pending of which this stat holds 2, and a stat at 95 of
			// 100: min(10 - 4, 5) = 5, so typing 9 stores 5.
			var deAutres = PointsEnAttente - _attente[rang];
			var max = Math.Max(0, Math.Min(me.StatPoints - deAutres, Options.Instance.Player.MaxStat - me.Stat[rang]));

			var chiffres = new string((champ.Text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
			// Only ASCII digits are kept; no digits means 0, and a digit string that fails to
			// parse as int is taken as the maximum.
			var valeur = chiffres.Length == 0 ? 0 : int.TryParse(chiffres, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var lu) ? lu : max;
			var borne = Math.Min(valeur, max);
			_attente[rang] = borne;

			// On ne retape la case que si la borne l'a changée.
			var texte = chiffres.Length == 0 ? string.Empty : borne.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// With no digits the text stays empty instead of showing 0.
			if (champ.Text != texte)
			{
				Ecrire(champ, texte);
			}
		}

		private void CaseEnMain(CasePoints champ)
		{
			// Snapshot taken when a field gains focus; one value is shared by all fields.
			_avantSaisie = _attente[(int)champ.Stat];
		}

		private void CaseLachee(CasePoints champ)
		{
			var borne = _attente[(int)champ.Stat];
			// A sound plays only if the value changed since the snapshot, which then follows the
			// new value.
			if (borne != _avantSaisie)
			{
				Son("point");
			}
			_avantSaisie = borne;
		}

		private void CaseEchappee(CasePoints champ)
		{
			// Restores the snapshot without triggering CaseTapee, then stamps _echapA for Hide's
			// 150 ms check.
			_attente[(int)champ.Stat] = _avantSaisie;
			Ecrire(champ, _avantSaisie > 0 ? _avantSaisie.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
			_echapA = global::Intersect.Framework.Core.Timing.Global.MillisecondsUtc;
		}

		private void LacherLesCases()
		{
			// Blurs whichever field has focus; tab changes and Hide call this before switching
			// state.
			foreach (var champ in _casesPoints)
			{
				if (champ.HasFocus) { champ.Blur(); }
			}
		}
	}
}
