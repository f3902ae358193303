/*
 * Installs one process-wide font resolver for PDFsharp and maps every requested family to one of
 * four faces: Sans or Mono, each regular or bold. GetFont turns a face name into TrueType bytes.
 * It tries the Windows font folder first and the DejaVu folder second, and throws if neither file
 * exists. Use must run before any XFont is built with these family names.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace Torvetia.Core.Pdf
{
    /// <summary>Шрифтовете на PDF-ите (с кирилица): Arial/Courier New от Windows, иначе DejaVu.</summary>
    internal sealed class PdfFonts : IFontResolver
    {
        public const string Sans = "Sans";
        public const string Mono = "Mono";

        private static readonly object Gate = new object();

        public static void Use()
        {
            // The lock and the type check make repeated or concurrent calls keep the resolver
            // already set instead of installing another one.
            lock (Gate)
                if (!(GlobalFontSettings.FontResolver is PdfFonts)) GlobalFontSettings.FontResolver = new PdfFonts();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Italic is ignored and any family other than Mono falls to Sans, so "Arial" bold
            // gives "Sans-Bold" and "Mono" bold italic gives "Mono-Bold".
            return new FontResolverInfo((familyName == Mono ? Mono : Sans) + (isBold ? "-Bold" : ""));
        }

        public byte[] GetFont(string faceName)
        {
            string win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            const string dejavu = "/usr/share/fonts/truetype/dejavu";
            string[] files;
            switch (faceName)
            {
                case Mono: files = new[] { Path.Combine(win, "cour.ttf"), dejavu + "/DejaVuSansMono.ttf" }; break;
                case Mono + "-Bold": files = new[] { Path.Combine(win, "courbd.ttf"), dejavu + "/DejaVuSansMono-Bold.ttf" }; break;
                case Sans + "-Bold": files = new[] { Path.Combine(win, "arialbd.ttf"), dejavu + "/DejaVuSans-Bold.ttf" }; break;
                // The default branch serves "Sans" and any unexpected face name.
                default: files = new[] { Path.Combine(win, "arial.ttf"), dejavu + "/DejaVuSans.ttf" }; break;
            }
            // Array order is the preference: the Windows font wins whenever that file exists.
            var file = files.FirstOrDefault(File.Exists);
            if (file == null) throw new FileNotFoundException("Няма шрифт за PDF: " + string.Join(", ", files));
            return File.ReadAllBytes(file);
        }
    }
}
