/*
 * Draws a two-column list of the player's known techniques, with family filter chips, mastery
 * notches, evolve buttons, hotkey badges and a tooltip. Every frame Dessiner calls Lire, which
 * rebuilds the ordered list only when a hash of spells, hotbar, stats and level changes, and then
 * Composer, which filters by the chosen family and clamps the scroll. It then draws the rows,
 * recording their rectangles in _rangees and the evolve buttons in _boutons. The mouse and key
 * handlers later hit-test against those rectangles from the last drawn frame. A press on a row
 * sets _appuiSlot, and moving past a small threshold turns it into a drag that ends on release
 * over a hotbar slot. Update hides the window while CharteScreen is open, and after an evolution
 * it reopens the window once CharteScreen closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.GameObjects;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Canvas = Intersect.Client.Framework.Gwen.Control.Canvas;

namespace Intersect.Client.Interface.Game.Techniques
{
    internal sealed class FenetreTechniques : FenetreCharte
    {
        /// <summary>
        /// Top-left corner of the row grid, in the same units as Place's size.
        /// </summary>
        private const float ListeX = 16f;
        private const float ListeY = 98f;
        private const float LargeurRangee = 298f;
        private const float HauteurRangee = 34f;
        /// <summary>
        /// The row step is 3 units taller than a row (37 vs 34), which leaves a gap. The column
        /// step leaves 8 units between the two 298-wide columns, so the second column ends at 620,
        /// just left of the scroll rail at 624.
        /// </summary>
        private const float PasRangee = 37f;
        private const float PasColonne = 306f;
        private const int Colonnes = 2;
        /// <summary>
        /// Nine visible rows at a 37-unit step span 333 units, matching the 330-unit rail plus the
        /// last gap.
        /// </summary>
        private const int RangeesVisibles = 9;
        private const float Bas = 462f;
        /// <summary>
        /// Number of mastery notches drawn per technique, and the size of the shared _crans buffer.
        /// </summary>
        private const int Crans = 5;
        private readonly TechniquesWindow _ecran;
        /// <summary>
        /// Known techniques grouped in TechniqueArt.Families order, rebuilt by Lire only when the
        /// signature changes.
        /// </summary>
        private List<TechniquesWindow.Known> _connues = [];
        /// <summary>
        /// Subset of _connues that passes the current family filter; scroll math and row drawing
        /// index into this list.
        /// </summary>
        private readonly List<TechniquesWindow.Known> _montrees = [];
        /// <summary>
        /// Per-family counts, indexed in parallel with TechniqueArt.Families; a zero count hides
        /// that family's chip.
        /// </summary>
        private readonly int[] _comptes = new int[TechniqueArt.Families.Length];
        /// <summary>
        /// Row rectangles and their technique slots as drawn in the last frame; mouse, key and
        /// tooltip lookups read these.
        /// </summary>
        private readonly List<(Rectangle Rect, int Slot)> _rangees = [];
        /// <summary>
        /// Evolve button rectangles from the last frame, so that a press on one does not start a
        /// drag.
        /// </summary>
        private readonly List<Rectangle> _boutons = [];
        private readonly List<Puce> _puces = [];
        /// <summary>
        /// Reused buffer that CransDe overwrites on every call; callers that keep the values must
        /// copy them.
        /// </summary>
        private readonly float[] _crans = new float[Crans];
        private int _signature;
        /// <summary>
        /// False forces Lire to rebuild even when the hash matches the stored _signature.
        /// </summary>
        private bool _lu;
        /// <summary>
        /// Null means every family is shown.
        /// </summary>
        private TechniqueFamily? _famille;
        /// <summary>
        /// _defilement counts scrolled rows, not entries. _appuiSlot is the technique slot under
        /// the last press, or -1 when no press is active.
        /// </summary>
        private int _defilement, _appuiSlot = -1;
        private Point _appuiPosition;
        private bool _glisse, _appuiDroit;
        /// <summary>
        /// The (slot, Shift held) pair that the cached _bulle was built for; either part changing
        /// rebuilds the tooltip.
        /// </summary>
        private (int, bool) _bulleCle;
        private Bulle? _bulle;
        /// <summary>
        /// Set after an evolution starts; the window stays hidden until CharteScreen closes, then
        /// shows again.
        /// </summary>
        private bool _attendLaSequence;

        public FenetreTechniques(Canvas gameCanvas, TechniquesWindow ecran) : base(gameCanvas, nameof(FenetreTechniques))
        {
            _ecran = ecran;
        }

        /// <summary>
        /// Fixed screen rectangle; its 636 width leaves room for the 3-unit rail at x 624.
        /// </summary>
        protected override Rectangle Place => new(924, 196, 636, 476);

        /// <summary>
        /// Only a left press on a row counts as holding something, and only while the left button
        /// is still down.
        /// </summary>
        public override bool TientUnObjet =>
            _appuiSlot >= 0 &&
            !_appuiDroit &&
            Globals.InputManager.IsMouseButtonDown(MouseButton.Left);

        /// <summary>
        /// Becomes true only after the press has moved past the drag threshold in OnMouseMoved.
        /// </summary>
        public override bool ObjetEnVol => _glisse && TientUnObjet;

        /// <summary>
        /// Colours the dragged object by the held technique's family, and falls back to Soft when
        /// the held slot no longer resolves to an entry.
        /// </summary>
        public override Color CouleurEnVol => Tenue() is { Spell: { } entree } tenue
            ? TechniqueArt.FamilyColor(tenue.Family)
            : TechniqueArt.Soft;

        protected override bool SurvolSuspendu => _glisse;

        /// <summary>
        /// Shortcut keys are claimed only while the cursor is over a row, which is the same
        /// condition HandleKey checks.
        /// </summary>
        protected override bool PrendLesRaccourcis => RangeeSurvolee() != null;

        public override void Show()
        {
            // Clearing _lu makes the next draw rebuild the list even if nothing in the signature
            // changed while the window was closed.
            _lu = false;
            _defilement = 0;
            base.Show();
        }

        public override void Hide()
        {
            // Clears a pending evolution wait and any press, so neither survives the window
            // closing. Evoluer sets the wait flag after calling Hide for this reason.
            _attendLaSequence = false;
            AnnulerGlisser();
            base.Hide();
        }

        public void Update()
        {
            // While waiting on an evolution sequence, the window stays hidden and only watches for
            // CharteScreen closing, then reopens once.
            if (_attendLaSequence)
            {
                if (!CharteScreen.EstOuvert)
                {
                    _attendLaSequence = false;
                    Show();
                }

                return;
            }

            if (IsHidden)
            {
                return;
            }

            // The window yields to CharteScreen; opening it hides this window, but without the
            // wait flag it does not reopen by itself.
            if (CharteScreen.EstOuvert)
            {
                Hide();
                return;
            }

            Placer();
        }

        private void Lire(Player me)
        {
            // Fingerprints everything the list and the tooltips depend on. Empty spell or hotbar
            // entries hash as Guid.Empty or 0, so clearing a slot still changes the signature.
            var empreinte = new HashCode();
            foreach (var sort in me.Spells)
            {
                empreinte.Add(sort?.Id ?? Guid.Empty);
                empreinte.Add(sort?.Rank ?? 0);
                empreinte.Add(sort?.Experience ?? 0);
            }

            foreach (var case_ in me.Hotbar)
            {
                empreinte.Add(case_?.ItemOrSpellId ?? Guid.Empty);
            }

            foreach (var stat in me.Stat)
            {
                empreinte.Add(stat);
            }

            empreinte.Add(me.Level);
            var signature = empreinte.ToHashCode();
            if (_lu && signature == _signature)
            {
                return;
            }

            _lu = true;
            _signature = signature;
            // Drops the cached tooltip so it is rebuilt from the refreshed data.
            _bulle = null;
            var connues = TechniquesWindow.KnownTechniques();
            // Walks the family order and collects the matching entries, so techniques end up
            // grouped by family; an entry whose family is not in Families is left out.
            _connues = TechniqueArt.Families
                .SelectMany(famille => connues.Where(entree => entree.Family == famille))
                .ToList();
            Array.Clear(_comptes);
            foreach (var entree in _connues)
            {
                var index = Array.IndexOf(TechniqueArt.Families, entree.Family);
                if (index >= 0)
                {
                    _comptes[index]++;
                }
            }

            // Falls back to showing all families when the chosen family has no techniques left,
            // for example after one is forgotten. Math.Max keeps an unlisted family from indexing
            // at -1.
            if (_famille is { } famille_ &&
                _comptes[Math.Max(0, Array.IndexOf(TechniqueArt.Families, famille_))] == 0)
            {
                _famille = null;
            }
        }

        /// <summary>
        /// Must run after Lire, because it reads _connues and _famille. It also re-clamps the
        /// scroll every frame in case the list shrank.
        /// </summary>
        private void Composer()
        {
            _montrees.Clear();
            foreach (var entree in _connues)
            {
                if (_famille is { } famille && entree.Family != famille)
                {
                    continue;
                }

                _montrees.Add(entree);
            }

            // Rounds up to whole rows. For example, 19 entries give (19 + 1) / 2 = 10 rows, so the
            // scroll is clamped to 0..1.
            var lignes = (_montrees.Count + Colonnes - 1) / Colonnes;
            _defilement = Math.Clamp(_defilement, 0, Math.Max(0, lignes - RangeesVisibles));
        }

        /// <summary>
        /// Linear search by slot over the full list, not the filtered one; returns null when the
        /// slot vanished in the latest rebuild.
        /// </summary>
        private TechniquesWindow.Known? Trouver(int slot)
        {
            foreach (var entree in _connues)
            {
                if (entree.Slot == slot)
                {
                    return entree;
                }
            }

            return null;
        }

        private TechniquesWindow.Known? Tenue() => _appuiSlot < 0 ? null : Trouver(_appuiSlot);

        /// <summary>
        /// Uses the key bound to the hotkey control at this index. When none is bound it falls back
        /// to a digit: index 0 gives "1", index 8 gives "9" and index 9 gives "0".
        /// </summary>
        private static string ToucheDe(int index) => DropdownPanel.KeyOf(Control.Hotkey1 + index) ?? ((index + 1) % 10).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns every hotbar index holding this technique, in ascending order, so one technique
        /// can show several keys.
        /// </summary>
        private static List<int> CasesDe(Player me, Guid technique)
        {
            var resultat = new List<int>();
            for (var index = 0; index < me.Hotbar.Length; index++)
            {
                if (me.Hotbar[index]?.ItemOrSpellId == technique)
                {
                    resultat.Add(index);
                }
            }

            return resultat;
        }

        /// <summary>
        /// Notches below the rank are full, the notch at the rank holds the progress ratio clamped
        /// to 0..1, and later notches are empty. Rank 2 with 30 of 120 experience gives [1, 1,
        /// 0.25, 0, 0]. When ExperienceToNext is 0 or less, the current notch stays empty.
        /// </summary>
        private float[] CransDe(TechniquesWindow.Known entree)
        {
            var suivante = SpellMastery.ExperienceToNext(entree.Spell, entree.Rank);
            for (var cran = 0; cran < Crans; cran++)
            {
                _crans[cran] = cran < entree.Rank
                    ? 1f
                    : cran == entree.Rank && suivante > 0
                        ? Math.Clamp((float)entree.Experience / suivante, 0f, 1f)
                        : 0f;
            }

            return _crans;
        }

        protected override void Dessiner(Base renderer, long now)
        {
            // Hit lists are cleared before drawing, so only what this frame draws is clickable. If
            // there is no player they stay empty.
            _rangees.Clear();
            _boutons.Clear();
            DessinerCadre(renderer);
            var croix = DessinerBarre(renderer, Strings.Techniques.Title);
            var me = Globals.Me;
            if (me == null)
            {
                return;
            }

            Lire(me);
            Composer();
            DessinerCompte(renderer, croix);
            // With nothing learned, only the frame, title, count and a centred message are drawn;
            // the chips, list and footer are skipped.
            if (_connues.Count == 0)
            {
                TechniqueArt.TextCenter(
                    renderer,
                    TechniqueArt.Body,
                    Pt(14f),
                    Strings.Techniques.NoTechnique,
                    Width / 2,
                    _d.Y(250f),
                    A(TechniqueArt.Dim));
                return;
            }

            DessinerFamilles(renderer);
            DessinerListe(renderer, me);
            DessinerPied(renderer);
        }

        /// <summary>
        /// Top-layer pass. While dragging it draws only the held icon, so no tooltip or label
        /// covers the drop target.
        /// </summary>
        protected override void DessinerDessus(Base renderer, long now)
        {
            var me = Globals.Me;
            if (me == null)
            {
                return;
            }

            if (_glisse)
            {
                DessinerEnMain(renderer);
                return;
            }

            DessinerEtiquette(renderer, now);
            DessinerBulleDeLaTechnique(renderer, me);
        }

        /// <summary>
        /// Right-aligns the "learned" label against the x returned by DessinerBarre, then puts the
        /// count to its left. A count of 0 or 1 uses the singular text.
        /// </summary>
        private void DessinerCompte(Base renderer, int croix)
        {
            var ligne = _d.Y(23f);
            var droite = croix - _d.L(ListeX);
            var etiquette = (_connues.Count > 1 ? Strings.Techniques.WindowLearnedMany : Strings.Techniques.WindowLearnedOne)
                .ToString().ToUpperInvariant();
            var largeurEtiquette = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), etiquette, _d.Em(0.14f, 11f));
            TechniqueArt.Spaced(
                renderer,
                TechniqueArt.Label,
                Pt(11f),
                etiquette,
                droite - largeurEtiquette,
                ligne + _d.L(2f),
                _d.Em(0.14f, 11f),
                A(TechniqueArt.Dim));
            droite -= largeurEtiquette + _d.L(5f);
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Heavy,
                Pt(19f),
                _connues.Count.ToString(CultureInfo.InvariantCulture),
                droite,
                ligne,
                A(TechniqueArt.Text));
        }

        /// <summary>
        /// The "all" chip comes first with the total, followed by one chip per family that has
        /// techniques, in Families order. The string keys stay stable across frames.
        /// </summary>
        private void DessinerFamilles(Base renderer)
        {
            _puces.Clear();
            _puces.Add(new Puce(
                "famille:tout",
                Strings.Personnage.CategoryAll,
                _connues.Count.ToString(CultureInfo.InvariantCulture),
                _famille == null,
                () => Choisir(null),
                (tiroir, couleur) => Lisser("inv_glyphe_tout.png", tiroir, couleur)));
            for (var indice = 0; indice < TechniqueArt.Families.Length; indice++)
            {
                if (_comptes[indice] == 0)
                {
                    continue;
                }

                var famille = TechniqueArt.Families[indice];
                _puces.Add(new Puce(
                    $"famille:{(int)famille}",
                    TechniqueArt.FamilyName(famille),
                    _comptes[indice].ToString(CultureInfo.InvariantCulture),
                    _famille == famille,
                    () => Choisir(famille),
                    (tiroir, couleur) => Pictogramme(famille, tiroir, couleur),
                    TechniqueArt.FamilyColor(famille)));
            }

            DessinerPuces(renderer, _d.R(ListeX, 58f, 604f, 30f), _puces);
        }

        /// <summary>
        /// Changing the filter resets the scroll, because the old row offset may not exist in the
        /// new subset.
        /// </summary>
        private void Choisir(TechniqueFamily? famille)
        {
            _famille = famille;
            _defilement = 0;
        }

        /// <summary>
        /// Picks a 40-pixel-wide cell from the strip. The half-pixel inset keeps sampling inside
        /// that cell: with index 2 and a 400-pixel texture, u runs from 80.5/400 to 119.5/400. A
        /// missing or empty texture draws nothing.
        /// </summary>
        private void Pictogramme(TechniqueFamily famille, Rectangle rect, Color encre)
        {
            var tex = TechniqueArt.Tex("tech_familles.png");
            if (tex == null || tex.Width <= 0)
            {
                return;
            }

            var index = TechniqueArt.Glyph(famille);
            var debut = (index * 40 + 0.5f) / tex.Width;
            var fin = ((index + 1) * 40 - 0.5f) / tex.Width;
            Lisser(tex, rect, encre, debut, 0f, fin, 1f);
        }

        private void DessinerListe(Base renderer, Player me)
        {
            var souris = LocalMouse();
            var survole = Survolee;
            // Only the visible slice is drawn. With scroll 1 and 19 entries, indices run from 2 up
            // to min(19, 2 + 18) = 19, exclusive.
            var premier = _defilement * Colonnes;
            var dernier = Math.Min(_montrees.Count, premier + (RangeesVisibles * Colonnes));
            for (var index = premier; index < dernier; index++)
            {
                var entree = _montrees[index];
                // Column comes from index % 2 and the row from index / 2 minus the scroll, so
                // entry 5 at scroll 1 lands in column 1, visible row 1.
                var rect = _d.R(
                    ListeX + ((index % Colonnes) * PasColonne),
                    ListeY + (((index / Colonnes) - _defilement) * PasRangee),
                    LargeurRangee,
                    HauteurRangee);
                _rangees.Add((rect, entree.Slot));
                DessinerRangee(
                    renderer,
                    me,
                    rect,
                    entree,
                    survole && rect.Contains(souris.X, souris.Y),
                    _glisse && entree.Slot == _appuiSlot);
            }

            // The rail appears only when the rows exceed what fits.
            var lignes = (_montrees.Count + Colonnes - 1) / Colonnes;
            if (lignes <= RangeesVisibles)
            {
                return;
            }

            var rail = _d.R(624f, ListeY, 3f, 330f);
            TechniqueArt.Fill(renderer, rail, A(TechniqueArt.Line, 0.6f));
            // Thumb height is proportional to the visible share, but never shorter than its
            // minimum. With a 330-pixel rail and 10 rows it is 297 tall, leaves a 33-pixel travel,
            // and sits 33 pixels down at scroll 1.
            var pouce = Math.Max(_d.L(24f), rail.Height * RangeesVisibles / lignes);
            var plage = rail.Height - pouce;
            TechniqueArt.Fill(
                renderer,
                new Rectangle(
                    rail.X,
                    rail.Y + (plage * _defilement / Math.Max(1, lignes - RangeesVisibles)),
                    rail.Width,
                    pouce),
                A(TechniqueArt.Line2));
        }

        private void DessinerRangee(
            Base renderer,
            Player me,
            Rectangle rect,
            TechniquesWindow.Known entree,
            bool chaud,
            bool tenue)
        {
            var sort = entree.Spell;
            var couleur = TechniqueArt.FamilyColor(entree.Family);
            // Precedence for the background and outline is: evolvable (gold), then hovered, then
            // plain. A row being dragged is drawn at 40% opacity.
            var evolue = TechniquesWindow.CanEvolve(entree, out var palier_);
            var attenuation = tenue ? 0.4f : 1f;
            if (evolue)
            {
                Degrade(
                    renderer,
                    rect,
                    A(TechniqueArt.Mix(TechniqueArt.Gold, new Color(255, 15, 22, 38), 0.16f)),
                    A(new Color(255, 11, 16, 27)),
                    6);
            }
            else if (chaud)
            {
                Degrade(renderer, rect, A(new Color(255, 24, 35, 58)), A(new Color(255, 11, 16, 27)), 6);
            }
            else
            {
                Degrade(renderer, rect, A(new Color(255, 15, 22, 38)), A(new Color(255, 10, 14, 24)), 6);
            }

            TechniqueArt.Outline(renderer, rect, A(evolue ? TechniqueArt.Gold : chaud ? new Color(255, 90, 108, 148) : TechniqueArt.Line));
            TechniqueArt.Fill(
                renderer,
                new Rectangle(rect.X, rect.Y, Math.Max(2, _d.L(2f)), rect.Height),
                A(evolue ? TechniqueArt.Gold : couleur, chaud || evolue ? 1f : 0.6f));

            var gauche = rect.X + _d.L(6f);
            var icone = TailleIcone(32);
            var texture = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Spell, sort.Icon);
            if (texture != null)
            {
                // The icon shrinks to fit short rows. The full-size path draws through GalvoriaHud
                // and the shrunk path draws through Lisser.
                var diametre = Math.Min(icone, rect.Height - Math.Max(2, _d.L(4f)));
                var cadre = new Rectangle(
                    gauche + ((icone - diametre) / 2),
                    rect.Y + ((rect.Height - diametre) / 2),
                    diametre,
                    diametre);
                if (diametre == icone)
                {
                    EntityPanel.GalvoriaHud.Draw(renderer, texture, cadre.X, cadre.Y, diametre, diametre, A(TechniqueArt.White, attenuation));
                }
                else
                {
                    Lisser(texture, cadre, A(TechniqueArt.White, attenuation));
                }
            }

            // Up to two hotkey badges are packed from the right edge. The loop draws the second
            // hotbar index first, so the badges read left to right in ascending order.
            var centre = rect.Y + (rect.Height / 2);
            var droite = rect.Right - _d.L(7f);
            var cases = CasesDe(me, sort.Id);
            for (var rang = Math.Min(cases.Count, 2) - 1; rang >= 0; rang--)
            {
                var touche = ToucheDe(cases[rang]);
                droite -= LargeurTouche(renderer, touche);
                Touche(renderer, touche, droite, centre);
                droite -= _d.L(4f);
            }

            // The evolve button goes left of the badges and moves the right limit left for the
            // name.
            if (evolue)
            {
                droite = DessinerEvoluer(renderer, entree, droite, centre);
            }

            var debutNom = gauche + icone + _d.L(10f);
            // The name gets whatever width remains, never less than 40 units, and is cut to one
            // wrapped line; the full name is used if wrapping returns nothing.
            var largeurNom = Math.Max(_d.L(40f), droite - _d.L(4f) - debutNom);
            var lignesNom = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(17f), sort.Name, largeurNom, 1);
            var nom = lignesNom.Count > 0 ? lignesNom[0] : sort.Name;
            // Without mastery, the name is centred vertically. With mastery, it moves up and the
            // notch gauge sits below it.
            if (!SpellMastery.HasMastery(sort))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), nom, debutNom, centre, A(TechniqueArt.Text, attenuation));
                return;
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), nom, debutNom, rect.Y + _d.L(13f), A(TechniqueArt.Text, attenuation));
            Jauge(
                renderer,
                debutNom,
                rect.Y + _d.L(25.5f),
                _d.L(16f),
                Math.Max(3, _d.L(4f)),
                CransDe(entree),
                TechniqueArt.Alpha(couleur, attenuation));
        }

        /// <summary>
        /// Draws the button with its right edge at droite and returns the new right limit 4 units
        /// to its left. It is also added to _boutons so a press on it does not start a drag.
        /// </summary>
        private int DessinerEvoluer(Base renderer, TechniquesWindow.Known entree, int droite, int centre)
        {
            var etiquette = Strings.Techniques.EvolveShort.ToString().ToUpperInvariant();
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(14f), etiquette).X + _d.L(18f);
            var hauteur = _d.L(22f);
            var cadre = new Rectangle(droite - largeur, centre - (hauteur / 2), largeur, hauteur);
            var cle = $"evoluer:{entree.Slot}";
            var chaud = IsHot(cle);
            TechniqueArt.FillVertical(
                renderer,
                cadre,
                A(chaud ? TechniqueArt.White : new Color(255, 255, 241, 192)),
                A(new Color(255, 255, 138, 26)));
            var emprise = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(14f), etiquette);
            TechniqueArt.Italic(
                renderer,
                TechniqueArt.Display,
                Pt(14f),
                etiquette,
                cadre.X + ((cadre.Width - emprise.X) / 2),
                cadre.Y + ((cadre.Height - emprise.Y) / 2),
                A(new Color(255, 20, 10, 2)));
            _boutons.Add(cadre);
            // Copies the slot into a local so the click action keeps this row's slot.
            var slot = entree.Slot;
            AddHit(cadre, cle, () => Evoluer(slot));
            return cadre.X - _d.L(4f);
        }

        /// <summary>
        /// Footer hint line. Each call returns its drawn width, which advances gauche, and the key
        /// range shown spans the first and tenth hotkeys. The Shift details hint is packed from the
        /// right edge at x 620.
        /// </summary>
        private void DessinerPied(Base renderer)
        {
            var ligne = _d.Y(453f);
            var gauche = _d.X(ListeX);
            gauche += Touche(renderer, Strings.Techniques.KeyDrag, gauche, ligne) + _d.L(6f);
            gauche += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Techniques.HintDrag, gauche, ligne, A(TechniqueArt.Dim)) + _d.L(6f);
            gauche += Touche(renderer, ToucheDe(0), gauche, ligne) + _d.L(5f);
            gauche += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Techniques.HintTo, gauche, ligne, A(TechniqueArt.Dim)) + _d.L(5f);
            gauche += Touche(renderer, ToucheDe(9), gauche, ligne) + _d.L(6f);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Techniques.HintPoint, gauche, ligne, A(TechniqueArt.Dim));
            var droite = _d.X(620f);
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12f), Strings.Inventaire.HintDetails, droite, ligne, A(TechniqueArt.Dim)) + _d.L(6f);
            Touche(renderer, Strings.Inventaire.KeyShift, droite - LargeurTouche(renderer, Strings.Inventaire.KeyShift), ligne);
        }

        private void DessinerEnMain(Base renderer)
        {
            // Does nothing when the held slot no longer resolves to a technique.
            if (Tenue() is not { Spell: { } entree } tenue)
            {
                return;
            }

            var souris = LocalMouse();
            var icone = TailleIcone(32);
            var texture = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Spell, entree.Icon);
            if (texture != null)
            {
                EntityPanel.GalvoriaHud.Draw(renderer, texture, souris.X - (icone / 2), souris.Y - (icone / 2), icone, icone, TechniqueArt.Alpha(TechniqueArt.White, 0.92f));
            }

            var nom = entree.Name.ToUpperInvariant();
            var espace = _d.Em(0.08f, 11f);
            var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), nom, espace) + _d.L(16f);
            // Name tag centred under the icon, which itself is centred on the cursor.
            var tiroir = new Rectangle(
                souris.X - (largeur / 2),
                souris.Y + (icone / 2) + _d.L(4f),
                largeur,
                _d.L(20f));
            TechniqueArt.Fill(renderer, tiroir, new Color(235, 10, 14, 24));
            TechniqueArt.Outline(renderer, tiroir, TechniqueArt.FamilyColor(tenue.Family));
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), nom, tiroir.X + _d.L(8f), tiroir.Y + (tiroir.Height / 2), espace, TechniqueArt.Text);
        }

        private void DessinerBulleDeLaTechnique(Base renderer, Player me)
        {
            // Uses the row rectangle recorded last frame. The slot came from _rangees, so the
            // search finds it.
            if (RangeeSurvolee() is not { } slot || Trouver(slot) is not { } entree)
            {
                return;
            }

            var cadre = default(Rectangle);
            foreach (var (rect, index) in _rangees)
            {
                if (index == slot)
                {
                    cadre = rect;
                    break;
                }
            }

            // Holding Shift switches to the detailed tooltip. The tooltip is rebuilt only when the
            // slot or Shift state changes, or when Lire has cleared it.
            var cle = (slot, Globals.InputManager.IsKeyDown(Keys.Shift));
            if (_bulle == null || _bulleCle != cle)
            {
                _bulleCle = cle;
                _bulle = BulleDe(me, entree, cle.Item2);
            }

            DessinerBulle(renderer, _bulle, cadre);
        }

        private Bulle BulleDe(Player me, TechniquesWindow.Known entree, bool details)
        {
            // Converts milliseconds to seconds for display; 1500 becomes 1.5 before formatting.
            string Secondes(double millisecondes) => Strings.Techniques.ValueSeconds.ToString(TechniqueArt.Number(millisecondes / 1000d));
            var sort = entree.Spell;
            var couleur = TechniqueArt.FamilyColor(entree.Family);
            var maitrise = SpellMastery.HasMastery(sort);
            var bulle = new Bulle
            {
                Icone = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Spell, sort.Icon),
                Nom = sort.Name,
                Couleur = couleur,
                CouleurNom = couleur,
                Sorte = maitrise
                    ? Strings.Techniques.KindRank.ToString(TechniqueArt.FamilyName(entree.Family), TechniqueArt.Roman(entree.Rank))
                    : TechniqueArt.FamilyName(entree.Family),
            };
            void Ligne(string nom, string valeur) => bulle.Lignes.Add(new LigneBulle(nom, valeur, 0L));

            // The damage row shows the hit count only when the damage is split over more than one
            // hit.
            var degats = TechniquesWindow.DamageOf(sort, entree.Rank);
            if (degats is { } partage)
            {
                var total = partage.Total.ToString(CultureInfo.InvariantCulture);
                Ligne(Strings.Techniques.RowDamage, partage.Hits > 1 ? Strings.Techniques.ValueHits.ToString(total, partage.Hits) : total);
            }

            // Transformations show the entry cost and a per-second drain, scaled by the rank's
            // leak factor, instead of a Ki cost. Other techniques show Ki only when the cost is
            // above zero.
            if (TechniquesWindow.IsTransformation(sort))
            {
                var transformation = Options.Instance.Transformation;
                Ligne(Strings.Techniques.LineEntry, Strings.Techniques.ValueEntry.ToString(TechniqueArt.Number(transformation.KiCostPercent)));
                Ligne(Strings.Techniques.LineLeak, Strings.Techniques.ValueLeak.ToString(TechniqueArt.Number(transformation.KiDrainPercentPerSecond * SpellMastery.LeakFactor(sort, entree.Rank))));
            }
            else
            {
                var cout = SpellMastery.VitalCost(sort, Vital.Mana, entree.Rank);
                if (cout > 0)
                {
                    Ligne(Strings.Techniques.RowKi, cout.ToString(CultureInfo.InvariantCulture));
                }
            }

            var prononciation = SpellMastery.CastDuration(sort, entree.Rank);
            // Durations under 50 ms are treated as none and left out; the same cut-off applies to
            // cooldown and effect duration.
            if (prononciation >= 50)
            {
                Ligne(Strings.Techniques.LineCast, Secondes(prononciation));
            }

            var reprise = SpellMastery.Cooldown(sort, entree.Rank);
            if (reprise >= 50)
            {
                Ligne(Strings.Techniques.LineCooldown, Secondes(reprise));
            }

            if (!TechniquesWindow.IsTransformation(sort))
            {
                var effet = SpellMastery.EffectDuration(sort, entree.Rank);
                if (effet >= 50)
                {
                    Ligne(Strings.Techniques.LineDuration, Secondes(effet));
                }
            }

            if (maitrise)
            {
                var suivante = SpellMastery.ExperienceToNext(sort, entree.Rank);
                // Copied because CransDe returns the shared buffer that the next row or tooltip
                // overwrites.
                bulle.Crans = CransDe(entree).ToArray();
                // A technique with nothing left to earn shows the full-mastery label instead of an
                // experience count.
                if (suivante > 0)
                {
                    bulle.Jauge = Strings.Techniques.Mastery;
                    bulle.Compte = $"{entree.Experience} / {suivante}";
                }
                else
                {
                    bulle.Jauge = Strings.Techniques.MasteryFull;
                    bulle.JaugePleine = true;
                }
            }

            // The evolve section needs both the CanEvolve result and a target, because palier's
            // name is read below.
            var evolue = TechniquesWindow.CanEvolve(entree, out var palier) && palier != null;
            if (evolue)
            {
                bulle.Annonce = Strings.Techniques.Ready;
                bulle.Paliers.Add((Strings.Techniques.ReadyBecomes.ToString(palier!.Name), TechniqueArt.Soft));
                bulle.Paliers.Add(($"{Strings.Techniques.ConditionRank} · {Strings.Techniques.ConditionLevel.ToString(sort.Mastery.EvolutionLevel)}", TechniqueArt.Green));
            }

            var cases = CasesDe(me, sort.Id);
            if (cases.Count == 0)
            {
                bulle.Verdict.Add((Strings.Techniques.NotOnBar, TechniqueArt.Soft));
            }
            else
            {
                // Joins keys with commas and puts the "and" form before the last one. For indices
                // [0, 1, 2] it gives "1", then "1, 2", then KeysAnd("1, 2", "3").
                var touches = ToucheDe(cases[0]);
                for (var rang = 1; rang < cases.Count; rang++)
                {
                    touches = rang == cases.Count - 1
                        ? Strings.Techniques.KeysAnd.ToString(touches, ToucheDe(cases[rang]))
                        : $"{touches}, {ToucheDe(cases[rang])}";
                }

                bulle.Verdict.Add(((cases.Count > 1 ? Strings.Techniques.OnBarMany : Strings.Techniques.OnBarOne).ToString(touches), TechniqueArt.Text));
            }

            // Extra details show only while Shift is held; the forget hint appears only for
            // techniques that Oublier can remove.
            if (details)
            {
                bulle.Description = string.IsNullOrWhiteSpace(sort.Description) ? null : sort.Description.Trim();
                var chemin = TechniquesWindow.StepsOf(sort);
                if (chemin.Count > 0)
                {
                    bulle.Notes.Add(Strings.Techniques.EachRankLine.ToString(string.Join(", ", chemin)));
                }

                if (maitrise)
                {
                    bulle.Notes.Add(SpellMastery.IsOffensive(sort) ? Strings.Techniques.RisesOnHit : Strings.Techniques.RisesOnUse);
                }

                if (!sort.Bound)
                {
                    bulle.Notes.Add(Strings.Techniques.HelpForget);
                }
            }

            var contenu = (evolue ? Strings.Techniques.HelpEvolve : Strings.Techniques.HelpDrag).ToString();
            // Without Shift, the help line also tells the player how to open the details.
            bulle.Aides.Add(details ? contenu : $"{contenu} · {Strings.Inventaire.HelpDetails}");

            return bulle;
        }

        /// <summary>
        /// First recorded row containing the point, using rectangles from the last drawn frame.
        /// </summary>
        private int? RangeeSous(Point local)
        {
            foreach (var (rect, slot) in _rangees)
            {
                if (rect.Contains(local.X, local.Y))
                {
                    return slot;
                }
            }

            return null;
        }

        private int? RangeeSurvolee() => Survolee ? RangeeSous(LocalMouse()) : null;

        private bool SurUnBouton(Point local)
        {
            foreach (var rect in _boutons)
            {
                if (rect.Contains(local.X, local.Y))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets every part of the press and drag state together; -1 means no row is pressed.
        /// </summary>
        private void AnnulerGlisser()
        {
            _appuiSlot = -1;
            _appuiDroit = false;
            _glisse = false;
        }

        private void Lacher()
        {
            // The slot is saved before clearing, because AnnulerGlisser wipes _appuiSlot.
            var origine = _appuiSlot;
            AnnulerGlisser();
            var local = LocalMouse();
            var surLaFenetre = local.X >= 0 && local.Y >= 0 && local.X < Width && local.Y < Height;
            // A drop inside this window does nothing. A drop outside passes the hotbar index under
            // the cursor and the held technique slot to AddToHotbar.
            if (!surLaFenetre && origine >= 0 && Globals.Me is { } me && FenetreCharte.RaccourciSousLeCurseur() is { } raccourci)
            {
                me.AddToHotbar(raccourci, 1, origine);
                Audio.AddGameSound("menu_click.wav", false);
            }
        }

        private static void Oublier(TechniquesWindow.Known entree)
        {
            // Bound techniques are never forgotten from this window.
            if (!entree.Spell.Bound)
            {
                Globals.Me?.TryForgetSpell(entree.Slot);
            }
        }

        private void Evoluer(int slot)
        {
            // Only a started evolution hides the window. The wait flag is set after Hide, because
            // Hide clears it.
            if (_ecran.JouerEvolution(slot))
            {
                Hide();
                _attendLaSequence = true;
            }
        }

        protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
        {
            base.OnMouseDown(mouseButton, mousePosition, userAction);
            // Any earlier press state is dropped first. Presses off a row, or on an evolve button,
            // leave nothing pending, so the button's own click still goes through.
            AnnulerGlisser();
            var local = CanvasPosToLocal(mousePosition);
            if (RangeeSous(local) is not { } slot || SurUnBouton(local))
            {
                return;
            }

            _appuiSlot = slot;
            _appuiPosition = local;
            // The right button is read from the input state, not from mouseButton, to decide
            // whether this press means forget rather than drag.
            _appuiDroit = Globals.InputManager.IsMouseButtonDown(MouseButton.Right);
        }

        protected override void OnMouseMoved(int x, int y, int dx, int dy)
        {
            base.OnMouseMoved(x, y, dx, dy);
            if (_glisse || _appuiSlot < 0 || _appuiDroit)
            {
                return;
            }

            var local = LocalMouse();
            // Manhattan distance threshold: moving 5 right and 4 down gives 9, which starts a drag
            // when the threshold is 8.
            if (Math.Abs(local.X - _appuiPosition.X) + Math.Abs(local.Y - _appuiPosition.Y) > _d.L(8f))
            {
                _glisse = true;
                Audio.AddGameSound("menu_hover.wav", false);
            }
        }

        protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
        {
            // Releasing a drag ends as a drop and skips the base click.
            if (_glisse)
            {
                Lacher();
                return;
            }

            if (_appuiDroit)
            {
                var slot = _appuiSlot;
                AnnulerGlisser();
                // Forgets only if the right press is released on the same row it started on.
                if (slot >= 0 && RangeeSous(CanvasPosToLocal(mousePosition)) is { } sous && sous == slot && Trouver(slot) is { } entree)
                {
                    Oublier(entree);
                }

                return;
            }

            AnnulerGlisser();
            base.OnMouseClicked(mouseButton, mousePosition, userAction);
        }

        protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
        {
            base.OnMouseUp(mouseButton, mousePosition, userAction);
            if (_glisse)
            {
                Lacher();
            }

            // The right-press state is left in place here, so only the click handler or the next
            // press clears it.
            if (!_appuiDroit)
            {
                AnnulerGlisser();
            }
        }

        protected override bool OnMouseWheeled(int delta)
        {
            // One row per wheel event whatever the delta size; a positive delta scrolls up. The
            // event is always consumed, even when there is nothing to scroll.
            var lignes = (_montrees.Count + Colonnes - 1) / Colonnes;
            _defilement = Math.Clamp(_defilement - Math.Sign(delta), 0, Math.Max(0, lignes - RangeesVisibles));
            return true;
        }

        internal override bool HandleKey(Keys modifier, Keys key)
        {
            if (Globals.Me is not { } me || RangeeSurvolee() is not { } slot)
            {
                return false;
            }

            // Takes the first control bound to this key that maps to a hotbar index, counting from
            // Hotkey1 in enum order, and assigns the hovered technique there. Keys that map to no
            // hotbar index fall through unhandled.
            foreach (var controle in Core.Controls.Controls.GetControlsFor(modifier, key))
            {
                var index = (int)controle - (int)Control.Hotkey1;
                if (index >= 0 && index < me.Hotbar.Length)
                {
                    me.AddToHotbar(index, 1, slot);
                    RetenirLaTouche(controle);
                    Audio.AddGameSound("menu_click.wav", false);
                    return true;
                }
            }

            return false;
        }
    }
}
