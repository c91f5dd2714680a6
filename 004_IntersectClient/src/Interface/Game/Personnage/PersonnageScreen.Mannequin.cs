/*
 * Draws the character sheet scene: an octagonal floor slab filled row by row, the player's
 * standing sprite with equipped paperdolls and auras layered over it, two rotate arrows, the
 * equipment slot tiles and a row of collected balls. The arrows change _tour, which picks the
 * entry of Tour used as the sheet row on later draws. Slot tiles record their boxes in
 * _casesEmplacements and register click actions through AddHit. Only a slot that currently holds
 * an item can be selected.
 */
using System;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>
/// Fiche du Survivant : personnage sur sa dalle, emplacements d'équipement et boules du chapitre.
/// </summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>
    /// The eight vertices sit 45 degrees apart, starting at 22.5 degrees, and their Y offset is
    /// scaled by 0.32 so the slab looks flattened. For example, with rayon 112 the octagon reaches
    /// about 103.5 either side horizontally (112 × cos 22.5°) but only about 33 vertically (112 ×
    /// 0.924 × 0.32).
    /// </summary>
    private void DessinerDalle(Renderer renderer)
    {
        int papillon = _d.X(SceneCentreX);
        int depart = _d.Y(498f);
        int rayon = _d.L(112f);
        const float speed = 0.32f;
        var corners = new (float X, float Y)[8];
        for (var index = 0; index < 8; index++)
        {
            var angle = 22.5f * MathF.PI / 180f + index * MathF.PI / 4f;
            corners[index] = (papillon + MathF.Cos(angle) * rayon, depart + MathF.Sin(angle) * rayon * speed);
        }
        // The floor and ceiling of the vertex Y range make sure every row the polygon touches gets
        // scanned.
        var top = (int)MathF.Floor(corners.Min(point => point.Y));
        var bottom = (int)MathF.Ceiling(corners.Max(point => point.Y));
        var edit = GalvoriaHud.WithAlpha(new Color(255, 255, 160, 70), 0.55f * _fade);
        // Sol en dégradé, bords latéraux clairs.
        for (int select = top; select < bottom; select++)
        {
            // Each row is sampled at its pixel centre, and rows where Traverse finds no width are
            // skipped.
            if (!Traverse(corners, select + 0.5f, out var c, out var d)) continue;
            // progress runs from 0 at the top toward 1 at the bottom, and Math.Max avoids dividing
            // by zero on a flat slab.
            var progress = (select + 0.5f - top) / Math.Max(1, bottom - top);
            // The blend factor is 0 at 45% of the height, where the row is closest to the first
            // color. It grows to 0.72 at the top and 0.88 at the bottom, so the floor shades off
            // toward both edges.
            var sol = GalvoriaHud.Lerp(new Color(255, 90, 94, 104), new Color(255, 46, 50, 60), MathF.Abs(progress - 0.45f) * 1.6f);
            HudShapes.Span(renderer, c, d, select, 1, A(sol), false);
            // Two-unit strips at both ends of each row form the bright side edges.
            HudShapes.Span(renderer, c, c + 2f, select, 1, edit, false);
            HudShapes.Span(renderer, d - 2f, d, select, 1, edit, false);
        }
        // corners[5] and corners[6] sit at 247.5° and 292.5°, the two vertices with the smallest
        // Y, so this strip is the top edge. corners[2] and corners[1] at 112.5° and 67.5° give the
        // bottom edge on the next line.
        HudShapes.Span(renderer, corners[5].X, corners[6].X, top, 2, edit, false);
        HudShapes.Span(renderer, corners[2].X, corners[1].X, bottom - 2, 2, edit, false);
        TechniqueArt.Image(renderer, "tech_ombre.png",
            new Rectangle(papillon - _d.L(42f), depart - _d.L(9f), _d.L(84f), _d.L(18f)),
            A(TechniqueArt.Black, 0.45f));
    }

    /// <summary>Bornes horizontales du polygone à une ligne exacte. Les arêtes horizontales sont ignorées.</summary>
    internal static bool Traverse((float X, float Y)[] points, float y, out float gauche, out float droite)
    {
        // The extreme starting values let the first crossing set both bounds. If no edge crosses
        // y, the final test fails.
        gauche = float.MaxValue;
        droite = float.MinValue;
        for (var index = 0; index < points.Length; index++)
        {
            var a = points[index];
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too.
            var b = points[(index + 1) % points.Length];
            // Endpoints count as crossings. Edges lying wholly above or below y are skipped, and
            // so are near-horizontal edges, whose division would blow up.
            if (y < a.Y && y < b.Y || y > a.Y && y > b.Y || MathF.Abs(a.Y - b.Y) < 0.0001f) continue;
            // Linear interpolation along the edge: for a = (0,0), b = (10,4) and y = 2, x = 5.
            var x = a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
            gauche = Math.Min(gauche, x);
            droite = Math.Max(droite, x);
        }
        // A row that only grazes a single vertex gives gauche == droite and returns false, so no
        // zero-width row is drawn.
        return droite > gauche;
    }

    private void DessinerPersonnage(Renderer renderer, Player me, long now)
    {
        // zoom is 6 times _d.S, rounded and never below 1, and Tour[_tour] chooses the sheet row
        // to show.
        DessinerPersonnage(renderer, me, now, _d.X(SceneCentreX), _d.Y(SceneSol), Math.Max(1, (int)MathF.Round(6f * _d.S)), Tour[_tour], _fade);
    }

    internal static void DessinerPersonnage(Renderer renderer, Player me, long now, int centreX, int sol, int zoom, int rangee, float fondu)
    {
        if (me.Texture is null) return;
        // Nothing is drawn without a texture or a non-empty standing body frame.
        if (SpriteSheets.StandingBody(me.Sprite, me.Texture.Name, rangee) is not { IsEmpty: false } corps) return;
        // The column count is the sheet width divided by the frame width, floored at 1.
        var colonnes = Math.Max(1, corps.Texture.Width / Math.Max(1, corps.Frame.Width));
        // Une feuille « _idle » s'anime ; sinon on montre sa première image.
        var nom = System.IO.Path.GetFileNameWithoutExtension(corps.Texture.Name ?? string.Empty);
        var idle = nom.EndsWith("_idle", StringComparison.OrdinalIgnoreCase);
        var cadence = Math.Max(1, Options.Instance.Sprites.IdleFrameDuration);
        // The frame index cycles through the columns. With 4 columns and cadence 100, now = 1350
        // gives 1350 % 400 = 150, and 150 / 100 = 1.
        var image = idle ? (int)(now % ((long)colonnes * cadence) / cadence) : 0;
        // Transformé, le personnage ne montre ses paperdolls que si la transformation les garde.
        var garde = string.IsNullOrWhiteSpace(me.TransformedSprite) || Transformation.KeepsPaperdolls(me);
        // Rangée de la feuille vers la direction d'ordre des paperdolls.
        var direction = rangee switch { 1 => 2, 2 => 3, 3 => 0, _ => 1 };
        // The clamp makes an out-of-range direction fall back to the nearest configured draw
        // order.
        var rangees = Options.Instance.Equipment.Paperdoll.Directions[Math.Clamp(direction, 0, Options.Instance.Equipment.Paperdoll.Directions.Length - 1)];
        var slots = Options.Instance.Equipment.Slots;

        // The body is centred on centreX with its feet on sol. gauche and haut anchor the aura
        // callbacks.
        var gauche = centreX - corps.Frame.Width * zoom / 2;
        var haut = sol - corps.Frame.Height * zoom;
        // Les auras de fond passent derrière la silhouette.
        DessinerAuras(renderer, me, corps.Frame.Width, corps.Frame.Height, gauche, haut, zoom, false, fondu);
        // The list order is the paint order: layers listed before "Player" end up behind the body,
        // and later ones in front.
        foreach (var painted in rangees)
        {
            if (painted == "Player")
            {
                DessinerCase(renderer, corps, image, colonnes, centreX, sol, zoom, me.Color ?? TechniqueArt.White, fondu);
                continue;
            }
            // Entries that name no configured slot get -1 and are skipped, as are all layers when
            // the transformation hides paperdolls.
            var slot = slots.IndexOf(painted);
            if (!garde || slot < 0) continue;
            var article = ObjetPorte(me, slot, out _);
            if (article is null) continue;
            // The gender's paperdoll is chosen first, then adjusted by class and by form.
            var feuille = Paperdolls.ForForm(me, Paperdolls.ForClass(me.Gender == Gender.Male ? article.MalePaperdoll : article.FemalePaperdoll, me.Class));
            if (string.IsNullOrWhiteSpace(feuille)) continue;
            // A layer sheet named from the paperdoll plus a suffix derived from the body sheet
            // name is tried first. If it exists, it is drawn on the body's grid.
            var sprites = Globals.ContentManager.GetTexture(TextureType.Paperdoll,
                $"{System.IO.Path.GetFileNameWithoutExtension(feuille)}-{Paperdolls.PlancheDesEnveloppes(nom)}.png");
            if (sprites?.Width > 0 && sprites.Height > 0)
            {
                DessinerEnveloppe(renderer, sprites, corps, image, colonnes, centreX, sol, zoom, article.Color, fondu);
                continue;
            }
            // Otherwise the paperdoll is resolved as a standing outfit matched to the body pose.
            if (SpriteSheets.StandingOutfit(me.Sprite, feuille, corps, rangee) is not { IsEmpty: false } porte) continue;
            var colonnesPortees = Math.Max(1, porte.Texture.Width / Math.Max(1, porte.Frame.Width));
            // The outfit follows the body's animation only if both sheets have the same column
            // count. Otherwise it shows its first frame.
            DessinerCase(renderer, porte, colonnesPortees == colonnes ? image : 0, colonnesPortees, centreX, sol, zoom, article.Color, fondu);
        }
        // Front auras are drawn last, over the body and every paperdoll.
        DessinerAuras(renderer, me, corps.Frame.Width, corps.Frame.Height, gauche, haut, zoom, true, fondu);
    }

    private static void DessinerAuras(Renderer renderer, Player me, int largeur, int hauteur, int gauche, int haut, int zoom, bool devant, float fondu)
    {
        // The callback gets destinations in frame-local units, which are scaled by zoom and offset
        // by gauche and haut. The UVs are inset by 0.01 texel to keep sampling inside the source
        // cell.
        BoulesDeCristal.DessinerApercu(me, new FloatRect(0f, 0f, largeur, hauteur), devant, zoom,
            (atlas, source, destination, teinte) => GalvoriaHud.Draw(renderer, atlas, gauche + (int)MathF.Round(destination.X * zoom), haut + (int)MathF.Round(destination.Y * zoom), (int)MathF.Round(destination.Width * zoom), (int)MathF.Round(destination.Height * zoom), TechniqueArt.Alpha(teinte, fondu), (source.X + .01f) / atlas.Width, (source.Y + .01f) / atlas.Height, (source.X + source.Width - .01f) / atlas.Width, (source.Y + source.Height - .01f) / atlas.Height));
    }

    private static void DessinerEnveloppe(Renderer renderer, IGameTexture calque, Intersect.Client.Entities.SpriteSheets.Pose corps, int image, int colonnes, int centreX, int sol, int zoom, Color teinte, float fondu)
    {
        // The layer sheet is read as having the same columns and rows as the body sheet, but with
        // cells that may be larger. marge and base2 are half of that extra width and height.
        var (corpsX, corpsY, w, h) = corps.Frame;
        var lignes = Math.Max(1, corps.Texture.Height / Math.Max(1, h));
        var largeurCalque = (float)calque.Width / colonnes;
        var hauteurCalque = (float)calque.Height / lignes;
        var marge = (largeurCalque - w) / 2f;
        var base2 = (hauteurCalque - h) / 2f;
        // With a 32×48 body cell and a 48×64 layer cell, marge and base2 are 8 and the visible
        // height is 56. The layer starts 8 cells' worth above the body and its bottom lands
        // exactly on sol, so the band below the feet is cropped.
        var hauteurVisible = hauteurCalque - base2;
        // The column is the body frame's own column plus the animation frame, and the row comes
        // from the body frame's Y.
        var colonne = corpsX / Math.Max(1, w) + image % Math.Max(1, colonnes);
        var ligne = corpsY / Math.Max(1, h);
        var left = colonne * largeurCalque;
        var top = ligne * hauteurCalque;
        GalvoriaHud.Draw(renderer, calque,
            (int)MathF.Round(centreX - w * zoom / 2f - marge * zoom), (int)MathF.Round(sol - h * zoom - base2 * zoom),
            (int)MathF.Round(largeurCalque * zoom), (int)MathF.Round(hauteurVisible * zoom),
            TechniqueArt.Alpha(teinte, fondu),
            (left + 0.01f) / calque.Width, (top + 0.01f) / calque.Height, (left + largeurCalque - 0.01f) / calque.Width, (top + hauteurVisible - 0.01f) / calque.Height);
    }

    private static void DessinerCase(Renderer renderer, Intersect.Client.Entities.SpriteSheets.Pose pose, int image, int colonnes, int centreX, int sol, int zoom, Color teinte, float fondu)
    {
        var (corpsX, corpsY, w, h) = pose.Frame;
        // The animation frame shifts the source rectangle right by whole frame widths from the
        // pose origin.
        var left = corpsX + image % Math.Max(1, colonnes) * w;
        var texture = pose.Texture;
        // La case se pose centrée sur l'axe, pieds au sol.
        GalvoriaHud.Draw(renderer, texture, centreX - w * zoom / 2, sol - h * zoom, w * zoom, h * zoom, TechniqueArt.Alpha(teinte, fondu),
            (left + 0.01f) / texture.Width, (corpsY + 0.01f) / texture.Height, (left + w - 0.01f) / texture.Width, (corpsY + h - 0.01f) / texture.Height);
    }

    // (id d'action, gauche, flèche, pas) — un pas de 3 revient d'une direction en arrière.
    private void DessinerFleches(Renderer renderer)
    {
        foreach (var (id, x, arrow, step) in new (string Id, float X, string Arrow, int Step)[] { ("tourner:g", 182f, "←", 3), ("tourner:d", 336f, "→", 1) })
        {
            var box = _d.R(x, 482f, 34f, 34f);
            var hot = IsHot(id);
            TechniqueArt.Image(renderer, "tech_hexa.png", box, A(new Color(230, 12, 17, 28)));
            TechniqueArt.Image(renderer, "tech_hexa_bord.png", box, A(hot ? TechniqueArt.Ki : TechniqueArt.Line2));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(16f), arrow, box.X + box.Width / 2, box.Y + box.Height / 2 - _d.L(1f),
                A(hot ? TechniqueArt.White : TechniqueArt.Soft));
            // The modulo keeps _tour inside Tour. With four entries, a step of 3 from 0 gives 3.
            AddHit(box, id, () => { _tour = (_tour + step) % Tour.Length; });
        }
    }

    private void DessinerEmplacements(Renderer renderer, Player me, long now)
    {
        var entree = ObjetChoisi(me, out var origine, out _);
        // fuseau is the slot that a dragged equipment item belongs to. It stays -1 otherwise, so
        // no slot pulses.
        var source = _glisse ? ObjetGlisse(me) : null;
        var fuseau = source is { ItemType: ItemType.Equipment } ? source.EquipmentSlot : -1;
        // Pulsation de 0,9 s pour l'emplacement visé par l'objet glissé.
        var pulse = 0.5f + 0.5f * MathF.Sin((now % 900L) / 900f * MathF.PI * 2f);
        var slots = Options.Instance.Equipment.Slots;
        for (var fente = 0; fente < slots.Count; fente++)
        {
            var id = Normaliser(slots[fente]);
            // Slots with no placement entry are neither drawn nor clickable.
            if (!PlacesEmplacements.TryGetValue(id, out var coin)) continue;
            var box = _d.R(coin.X + 4f, coin.Y, 76f, 84f);
            // The box and slot index are stored so other code can find which slot lies under a
            // point.
            _casesEmplacements.Add((box, fente));
            var objet = ObjetPorte(me, fente, out var inventaire);
            var rarete = objet is null ? 0 : JetDObjet.Rarete(objet, ProprietesDe(me, inventaire));
            var couleur = objet is null ? TechniqueArt.Line2 : CouleurRarete(rarete);
            // A tile counts as selected if the slot itself is selected. When nothing is being
            // dragged, it also counts if the selected bag item is equipment for this slot.
            var selection = _selectionEmplacement == fente || (!_glisse && entree is { ItemType: ItemType.Equipment } && _selectionSac >= 0 && entree.EquipmentSlot == fente);
            var hot = IsHot($"emplacement:{fente}");
            if (selection || hot)
            {
                // Selection glows at 0.45 and hover at 0.25.
                TechniqueArt.Glow(renderer, box.X + box.Width / 2f, box.Y + box.Height / 2f, _d.L(54f), A(couleur, selection ? .45f : .25f), true);
            }
            if (fuseau == fente)
            {
                // The gold glow's alpha swings between 0.30 and 0.70 with the pulse.
                TechniqueArt.Glow(renderer, box.X + box.Width / 2f, box.Y + box.Height / 2f, _d.L(60f), A(TechniqueArt.Gold, .30f + .40f * pulse), true);
            }
            var texture = objet is null ? null : Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
            DrawHexEmblem(renderer, box, texture, -1, couleur, .62f);
            if (objet is null)
            {
                var pastille = _d.L(30f);
                TechniqueArt.Image(renderer, $"inv_emplacement_{id}.png", new Rectangle(box.X + (box.Width - pastille) / 2, box.Y + (box.Height - pastille) / 2, pastille, pastille), A(TechniqueArt.White, .30f));
            }
            // Nom de l'emplacement sous sa case.
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12f), slots[fente].ToUpperInvariant(), box.X + box.Width / 2, box.Bottom + _d.L(12f), _d.Em(0.18f, 12f), A(selection ? TechniqueArt.Text : TechniqueArt.Dim));
            // The loop variable is copied because a for-loop variable is shared by every lambda
            // that captures it.
            var index = fente;
            // The check runs again at click time, so clicking an empty slot does nothing.
            AddHit(box, $"emplacement:{fente}", () => { if (ObjetPorte(me, index, out _) is not null) SelectionnerEmplacement(index); });
        }
    }

    private void DessinerBoules(Renderer renderer, long now)
    {
        // Le nombre de boules vient des options du serveur.
        var count = Math.Max(0, Options.Instance.Player.DragonBallCount);
        // Nothing is drawn when the option is zero or negative.
        if (count == 0) return;
        var owned = Globals.DragonBalls;
        // Balls are 26 wide with 10 between them. For 7 balls the row is 7 × 26 + 6 × 10 = 242
        // wide, starting 121 left of the centre.
        var totalWidth = count * 26f + (count - 1) * 10f;
        var left = SceneCentreX - totalWidth / 2f;
        for (var index = 0; index < count; index++)
        {
            // An owned array shorter than the count leaves the remaining balls shown as not owned.
            var haved = index < owned.Length && owned[index];
            // Owned balls bob by up to 1.5 over a 2.4 cycle, each offset by 0.9 radians so they
            // move out of step.
            var lift = haved ? MathF.Sin((now % 2400L) / 2400f * MathF.PI * 2f + index * .9f) * 1.5f : 0f;
            // Une image par numéro, sinon celle de la première boule.
            var suffix = haved ? "_owned" : string.Empty;
            var texture = Globals.ContentManager.GetTexture(TextureType.Image, $"dragonball{index + 1}{suffix}.png")
                ?? Globals.ContentManager.GetTexture(TextureType.Image, $"dragonball1{suffix}.png");
            var box = _d.R(left + index * 36f, 624f + lift, 26f, 26f);
            if (haved)
            {
                TechniqueArt.Glow(renderer, box.X + box.Width / 2f, box.Y + box.Height / 2f, _d.L(18f), A(new Color(255, 255, 170, 60), .35f), true);
            }
            GalvoriaHud.Draw(renderer, texture, box.X, box.Y, box.Width, box.Height, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
        }
    }
}
