/*
 * Decodes a PNG held in a stream into an 8-bit RGBA byte array with its width and height, and
 * returns null when the data is not a PNG it can handle. Lire buffers the whole stream and walks
 * the chunks to collect the header, palette, transparency and concatenated image data. It then
 * inflates that data with zlib, undoes each row's filter with Defiltrer and converts every pixel
 * to RGBA through Octet, Brut16 or Echantillon. Two row buffers are swapped after each row, so the
 * just-restored row serves as the previous row for the next filter. Fully transparent pixels have
 * their colour zeroed.
 */
using System.IO.Compression;

namespace Intersect.Client.Maps;

/// <summary>
/// Un PNG lu sur le disque, octets detendus : du RVBA toujours, profondeurs ramenees a 8 bits.
/// </summary>
internal static class PngBrut
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Le PNG entier est charge avant d'etre decoupe en morceaux.
    /// </summary>
    public static (byte[] px, int L, int H)? Lire(Stream flux)
    {
        using var contenu = new MemoryStream();
        flux.CopyTo(contenu);
        // GetBuffer returns the stream's internal array, which can be longer than the data, so
        // total bounds every later read rather than brut.Length.
        var brut = contenu.GetBuffer();
        var total = (int)contenu.Length;
        if (total < 8 || !brut.AsSpan(0, 8).SequenceEqual(Signature))
        {
            return default;
        }

        var L = 0;
        var H = 0;
        var profondeur = (byte)0;
        var type = (byte)0;
        var interlace = (byte)0;
        byte[] plte = null;
        byte[] trns = null;
        using var idat = new MemoryStream();

        // Les morceaux, jusqu'a l'IEND.
        var pos = 8;
        // A chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC, so 12
        // bytes is the smallest chunk; the CRC is stepped over.
        while (pos + 12 <= total)
        {
            // A length with its top bit set comes out negative here. The next check rejects it,
            // along with any chunk that runs past the end of the data.
            var taille = (brut[pos] << 24) | (brut[pos + 1] << 16) | (brut[pos + 2] << 8) | brut[pos + 3];
            var deb = pos + 8;
            if (taille < 0 || deb + taille + 4 > total)
            {
                return default;
            }

            var type4 = string.Concat((char)brut[pos + 4], (char)brut[pos + 5], (char)brut[pos + 6], (char)brut[pos + 7]);
            switch (type4)
            {
                case "IHDR":
                    if (taille < 13)
                    {
                        // An IHDR shorter than 13 bytes leaves the width and height at 0, which
                        // the size check after the loop turns into null.
                        break;
                    }

                    L = (brut[deb] << 24) | (brut[deb + 1] << 16) | (brut[deb + 2] << 8) | brut[deb + 3];
                    H = (brut[deb + 4] << 24) | (brut[deb + 5] << 16) | (brut[deb + 6] << 8) | brut[deb + 7];
                    profondeur = brut[deb + 8];
                    type = brut[deb + 9];
                    interlace = brut[deb + 12];
                    break;
                case "PLTE":
                    plte = brut.AsSpan(deb, taille).ToArray();
                    break;
                case "tRNS":
                    trns = brut.AsSpan(deb, taille).ToArray();
                    break;
                case "IDAT":
                    // Image data may be split over several IDAT chunks, so they are appended in
                    // order into one stream before inflating.
                    idat.Write(brut, deb, taille);
                    break;
            }

            // Anything after IEND is ignored.
            if (type4 == "IEND")
            {
                break;
            }

            pos = deb + taille + 4;
        }

        // Composantes par pixel selon le type de couleur (0 gris, 2 RVB, 3 index, 4 gris + alpha,
        // 6 RVBA).
        var nc = type switch
        {
            0 => 1,
            2 => 3,
            3 => 1,
            4 => 2,
            6 => 4,
            _ => 0
        };
        // Rejects interlaced images, sides outside 1 to 16384, unknown colour types, bit depths
        // not allowed for the colour type, and indexed images with no palette or a 16-bit depth.
        if (L <= 0 || H <= 0 || L > 16384 || H > 16384 || interlace != 0 || nc == 0
            || profondeur is not (1 or 2 or 4 or 8 or 16)
            || type is (2 or 4 or 6) && profondeur < 8
            || type == 3 && (plte is null || profondeur == 16))
        {
            return default;
        }

        // Example: an 8-bit RGB image 10 pixels wide gives bitsPix 24, octLigne 30 and bpp 3. A
        // 1-bit grey image 10 wide gives octLigne (10 + 7) / 8 = 2, and bpp is raised to 1 because
        // the filters work on whole bytes.
        var bitsPix = nc * profondeur;
        var octLigne = (L * bitsPix + 7) / 8;
        var bpp = Math.Max(1, bitsPix / 8);
        // Each row is stored as one filter-type byte followed by octLigne data bytes.
        var filtrees = new byte[(long)H * (octLigne + 1)];
        idat.Position = 0;
        using (var detendu = new ZLibStream(idat, CompressionMode.Decompress))
        {
            var lu = 0;
            while (lu < filtrees.Length)
            {
                var n = detendu.Read(filtrees, lu, filtrees.Length - lu);
                // If the inflated data ends before every row is filled, the image is truncated and
                // the method returns null.
                if (n <= 0)
                {
                    return default;
                }

                lu += n;
            }
        }

        var px = new byte[(long)L * H * 4];
        // precedent starts as all zeros, which stands for the row above the first one.
        var precedent = new byte[octLigne];
        var courant = new byte[octLigne];
        // Scales grey samples below 8 bits. For a 2-bit sample, max is 3, so 3 maps to 255 and 1
        // maps to 85.
        var max = (1 << profondeur) - 1;
        for (var y = 0; y < H; y++)
        {
            var at = y * (octLigne + 1);
            var filtre = filtrees[at];
            Buffer.BlockCopy(filtrees, at + 1, courant, 0, octLigne);
            if (!Defiltrer(filtre, courant, precedent, bpp))
            {
                return default;
            }

            var dy = y * L * 4;
            for (var x = 0; x < L; x++)
            {
                byte r;
                byte gr;
                byte b;
                var a = (byte)255;
                switch (type)
                {
                    case 6:
                        r = Octet(courant, x, 0, 4, profondeur);
                        gr = Octet(courant, x, 1, 4, profondeur);
                        b = Octet(courant, x, 2, 4, profondeur);
                        a = Octet(courant, x, 3, 4, profondeur);
                        break;
                    case 2:
                        r = Octet(courant, x, 0, 3, profondeur);
                        gr = Octet(courant, x, 1, 3, profondeur);
                        b = Octet(courant, x, 2, 3, profondeur);
                        // tRNS holds one 16-bit value per channel. The pixel is compared at full
                        // depth through Brut16, not the reduced byte, and becomes transparent only
                        // on an exact match.
                        if (trns is { Length: >= 6 } && Brut16(courant, x, 0, 3, profondeur) == ((trns[0] << 8) | trns[1])
                            && Brut16(courant, x, 1, 3, profondeur) == ((trns[2] << 8) | trns[3])
                            && Brut16(courant, x, 2, 3, profondeur) == ((trns[4] << 8) | trns[5]))
                        {
                            a = 0;
                        }

                        break;
                    case 4:
                        r = gr = b = Octet(courant, x, 0, 2, profondeur);
                        a = Octet(courant, x, 1, 2, profondeur);
                        break;
                    case 0:
                        var gris = Echantillon(courant, x, profondeur);
                        r = gr = b = profondeur == 16 ? (byte)(gris >> 8) : (byte)(gris * 255 / max);
                        if (trns is { Length: >= 2 } && gris == ((trns[0] << 8) | trns[1]))
                        {
                            a = 0;
                        }

                        break;
                    default:
                        var indice = Echantillon(courant, x, profondeur);
                        // An index outside the palette yields transparent black instead of reading
                        // past the array.
                        if (indice * 3 + 2 >= plte.Length)
                        {
                            r = gr = b = 0;
                            a = 0;
                        }
                        else
                        {
                            r = plte[indice * 3];
                            gr = plte[indice * 3 + 1];
                            b = plte[indice * 3 + 2];
                            // tRNS gives one alpha per palette entry; entries beyond its length
                            // are opaque.
                            a = trns is not null && indice < trns.Length ? trns[indice] : (byte)255;
                        }

                        break;
                }

                if (a == 0)
                {
                    r = gr = b = 0;
                }

                px[dy + (x * 4)] = r;
                px[dy + (x * 4) + 1] = gr;
                px[dy + (x * 4) + 2] = b;
                px[dy + (x * 4) + 3] = a;
            }

            (courant, precedent) = (precedent, courant);
        }

        return (px, L, H);
    }

    /// <summary>
    /// Reverses a row's filter in place, using bytes of the same row that are already restored and
    /// the restored previous row. bpp is the distance back to the same byte of the left pixel. An
    /// unknown filter type returns false.
    /// </summary>
    private static bool Defiltrer(byte filtre, byte[] ligne, byte[] precedente, int bpp)
    {
        switch (filtre)
        {
            case 0: return true;
            case 1:
                // The first bpp bytes have no left neighbour, which counts as 0, so they stay
                // unchanged.
                for (var i = bpp; i < ligne.Length; i++)
                {
                    ligne[i] = (byte)(ligne[i] + ligne[i - bpp]);
                }

                return true;
            case 2:
                for (var i = 0; i < ligne.Length; i++)
                {
                    ligne[i] = (byte)(ligne[i] + precedente[i]);
                }

                return true;
            case 3:
                for (var i = 0; i < ligne.Length; i++)
                {
                    var a = i < bpp ? 0 : ligne[i - bpp];
                    // The average is rounded down before adding, and the byte cast wraps the sum
                    // modulo 256.
                    ligne[i] = (byte)(ligne[i] + ((a + precedente[i]) / 2));
                }

                return true;
            case 4:
                for (var i = 0; i < ligne.Length; i++)
                {
                    var a = i < bpp ? 0 : ligne[i - bpp];
                    var b = precedente[i];
                    var c = i < bpp ? 0 : precedente[i - bpp];
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    // Picks the neighbour closest to a + b - c, with ties going to a and then b.
                    // For a=10, b=20 and c=15, p is 15, so pa=5, pb=5 and pc=0, and c is chosen.
                    var paeth = pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
                    ligne[i] = (byte)(ligne[i] + paeth);
                }

                return true;
            default: return false;
        }
    }

    /// <summary>
    /// A 16-bit sample is two big-endian bytes; only the high byte is kept.
    /// </summary>
    private static byte Octet(byte[] ligne, int x, int canal, int canaux, int profondeur)
        => profondeur == 16 ? ligne[(x * canaux + canal) * 2] : ligne[(x * canaux + canal)];

    private static int Brut16(byte[] ligne, int x, int canal, int canaux, int profondeur)
        => profondeur == 16 ? (ligne[(x * canaux + canal) * 2] << 8) | ligne[((x * canaux + canal) * 2) + 1] : ligne[(x * canaux + canal)];

    /// <summary>
    /// Depths below 8 pack pixels from the high bits down. For depth 2 and x=5, the byte is 10/8 =
    /// 1, the shift is 8 - 2 - 2 = 4, and the mask is 3.
    /// </summary>
    private static int Echantillon(byte[] ligne, int x, int profondeur)
        => profondeur switch
        {
            8 => ligne[x],
            16 => (ligne[x * 2] << 8) | ligne[(x * 2) + 1],
            _ =>
                (ligne[x * profondeur / 8] >> (8 - profondeur - (x * profondeur) % 8)) & (1 << profondeur) - 1
        };
}
