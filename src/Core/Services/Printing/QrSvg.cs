/*
 * Encodes text as a QR code, using the UTF-8 character set and error correction level M, and
 * returns the modules as row arrays where true is dark.
 */
using System.Collections.Generic;
using ZXing;
using ZXing.QrCode.Internal;

namespace Torvetia.Core.Services.Printing
{
    /// <summary>QR код (UTF-8, корекция M).</summary>
    public static class QrSvg
    {
        /// <summary>Модулите по редове: [ред][колона], true — тъмен.</summary>
        public static bool[][] Matrix(string text)
        {
            var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" } };
            // Null text is encoded as an empty string.
            var m = Encoder.encode(text ?? "", ErrorCorrectionLevel.M, hints).Matrix;
            var rows = new bool[m.Height][];
            for (int y = 0; y < m.Height; y++)
            {
                rows[y] = new bool[m.Width];
                // The ZXing matrix is indexed [x, y], so it is transposed into [row][column]. A
                // value of 1 means dark.
                for (int x = 0; x < m.Width; x++) rows[y][x] = m[x, y] == 1;
            }
            return rows;
        }
    }
}
