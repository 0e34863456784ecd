// Stand-in for the QuestPDF layout engine and PDF renderer (the package is not served here).
// It offers only the members PelroLix.Reports calls. The fluent calls record a tree of elements;
// GeneratePdf then writes its text, images and SVG logos in order onto PDF pages through PDFsharp:
// column items top to bottom, row items and table rows side by side, a new page when the content
// area is full, the header and footer on every page, text in the fonts registered through
// FontManager (handed to PDFsharp by an IFontResolver). Dynamic images (charts) are generated at
// layout time with the pixel size and DPI of their slot. SVGs are drawn plainly: only their
// <rect> and <text> elements, scaled into the slot.
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements.Table;
using QuestPDF.Engine;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing here reads this value, so PDFs are generated whether or not it is set, while
        /// QuestPDF itself throws when asked to generate a document without a configured license.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }
    public enum Unit { Centimetre }
    public enum FontWeight { Normal = 400, Bold = 700 }
    public enum ImageCompressionQuality { Best }

    public readonly record struct Color(uint Argb)
    {
        public static Color FromHex(string hex)
        {
            var h = hex.TrimStart('#');
            var v = Convert.ToUInt32(h, 16);
            // The digits are read as one number, and six or fewer get an opaque alpha added.
            // Three- or four-digit shorthand such as #EEE therefore becomes 0xFF000EEE here, where
            // QuestPDF expands each digit.
            return new Color(h.Length <= 6 ? 0xFF000000u | v : v);
        }
    }

    /// <summary>Immutable text style; unset fields are taken from the surrounding style.</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal FontWeight? FontWeightValue { get; init; }
        internal Color? FontColorValue { get; init; }

        public static TextStyle Default { get; } = new();

        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family,
            Size = Size ?? parent.Size,
            FontWeightValue = FontWeightValue ?? parent.FontWeightValue,
            FontColorValue = FontColorValue ?? parent.FontColorValue
        };
    }

    public interface IContainer { }
    public interface IDocumentContainer { }
    public interface IComponent { void Compose(IContainer container); }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
        DocumentMetadata GetMetadata();
        DocumentSettings GetSettings();
    }

    public class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
    }

    public class DocumentSettings
    {
        public static DocumentSettings Default => new();
    }

    public readonly record struct ImageSize(int Width, int Height);

    /// <summary>What a dynamic image callback gets: its slot in pixels and the DPI used.</summary>
    public sealed class GenerateDynamicImageDescriptor
    {
        public ImageSize ImageSize { get; init; }
        public int Dpi { get; init; }
    }

    public sealed class SvgImage
    {
        internal string Content { get; private init; } = "";
        public static SvgImage FromText(string svg) => new() { Content = svg };
    }
}

namespace QuestPDF.Elements.Table
{
    public interface ITableCellContainer : IContainer { }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f); // 210 x 297 mm (ISO 216)

        public static PageSize Landscape(this PageSize size) =>
            new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class Colors
    {
        public static class Grey { public static readonly Color Lighten3 = Color.FromHex("#EEEEEE"); }
        public static class Red { public static readonly Color Medium = Color.FromHex("#F44336"); }
        public static class Green { public static readonly Color Darken1 = Color.FromHex("#43A047"); }
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        /// <summary>Registers a TrueType/OpenType font under the family name found in its name table.</summary>
        public static void RegisterFont(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            FontStore.Register(ms.ToArray());
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float Top, Bottom, Left, Right;
        internal TextStyle DefaultStyle = TextStyle.Default;
        internal readonly Container HeaderC = new(), ContentC = new(), FooterC = new();

        static float Points(float value, Unit unit) => value * 72f / 2.54f; // Centimetre, the only unit

        public void Size(PageSize size) => PageSize = size;
        public void MarginTop(float value, Unit unit) => Top = Points(value, unit);
        public void MarginBottom(float value, Unit unit) => Bottom = Points(value, unit);
        public void MarginHorizontal(float value, Unit unit) => Left = Right = Points(value, unit);
        public void DefaultTextStyle(TextStyle style) => DefaultStyle = style;
        public IContainer Header() => HeaderC;
        public IContainer Content() => ContentC;
        public IContainer Footer() => FooterC;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement E = new();
        public void Spacing(float value) => E.Spacing = value;
        public IContainer Item() { var c = new Container(); E.Items.Add(c); return c; }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement E = new();
        public void Spacing(float value) => E.Spacing = value;
        public IContainer RelativeItem(float size = 1) => Add(null, size);
        public IContainer ConstantItem(float size) => Add(size, 0);
        IContainer Add(float? constant, float relative) { var c = new Container(); E.Items.Add((c, constant, relative)); return c; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float? Constant, float Relative)> Columns = new();
        public void ConstantColumn(float width) => Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => Columns.Add((null, size));
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement E = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var d = new TableColumnsDefinitionDescriptor(); handler(d); E.Columns.AddRange(d.Columns);
        }
        public ITableCellContainer Cell() { var c = new Container(); E.Cells.Add(c); return c; }
    }

    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;
        internal TextSpanDescriptor(TextSpan span) => Span = span;
    }

    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        readonly TextElement _element;
        internal TextBlockDescriptor(TextElement element) : base(element.Spans[0]) => _element = element;
        public TextBlockDescriptor AlignCenter() { _element.Align = 1; return this; }
        public TextBlockDescriptor AlignRight() { _element.Align = 2; return this; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement E = new();
        public TextSpanDescriptor Span(string? text) { var span = new TextSpan(text ?? ""); E.Spans.Add(span); return new(span); }
    }

    public sealed class ImageDescriptor
    {
        // Images are always fitted into their area, keeping their aspect ratio.
        public ImageDescriptor FitArea() => this;
    }

    public sealed class DynamicImageDescriptor
    {
        readonly DynamicImageElement _element;
        internal DynamicImageDescriptor(DynamicImageElement element) => _element = element;
        public DynamicImageDescriptor WithRasterDpi(int dpi) { _element.Dpi = dpi; return this; }
        // PNG bytes are embedded losslessly, so the requested quality needs no further work.
        public DynamicImageDescriptor WithCompressionQuality(ImageCompressionQuality quality) => this;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle Weight(this TextStyle style, FontWeight weight) => style with { FontWeightValue = weight };

        public static T Style<T>(this T descriptor, TextStyle style) where T : TextSpanDescriptor
        { descriptor.Span.Style = style.Over(descriptor.Span.Style); return descriptor; }

        public static T FontColor<T>(this T descriptor, Color color) where T : TextSpanDescriptor
        { descriptor.Span.Style = descriptor.Span.Style with { FontColorValue = color }; return descriptor; }
    }

    public static class ContainerExtensions
    {
        static Container Next(IContainer c, Action<Container> set) { var next = new Container(); set(next); return Set(c, next); }

        public static IContainer Padding(this IContainer c, float v) => Next(c, n => n.L = n.T = n.R = n.B = v);
        public static IContainer PaddingLeft(this IContainer c, float v) => Next(c, n => n.L = v);
        public static IContainer PaddingTop(this IContainer c, float v) => Next(c, n => n.T = v);
        public static IContainer PaddingBottom(this IContainer c, float v) => Next(c, n => n.B = v);
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Next(c, n => n.L = n.R = v);
        public static IContainer PaddingVertical(this IContainer c, float v) => Next(c, n => n.T = n.B = v);
        public static IContainer Height(this IContainer c, float v) => Next(c, n => n.FixedHeight = v);
        public static IContainer AlignCenter(this IContainer c) => Next(c, n => n.Align = 1);
        public static IContainer AlignRight(this IContainer c) => Next(c, n => n.Align = 2);
        public static IContainer ShowEntire(this IContainer c) => Next(c, n => n.Entire = true);
        public static IContainer BorderHorizontal(this IContainer c, float v) => Next(c, n => n.Border = v);

        /// <summary>Sets the colour of the border drawn by this container.</summary>
        public static IContainer BorderColor(this IContainer c, Color color) { ((Container)c).BorderColor = color; return c; }

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static void Component(this IContainer c, IComponent component) => component.Compose(c);

        static T Set<T>(IContainer c, T element) where T : Element { ((Container)c).Child = element; return element; }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Set(c, d.E); }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Set(c, d.E); }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Set(c, d.E); }
        public static void Text(this IContainer c, Action<TextDescriptor> handler) { var d = new TextDescriptor(); handler(d); Set(c, d.E); }

        public static TextBlockDescriptor Text(this IContainer c, string? text) =>
            new(Set(c, new TextElement { Spans = { new TextSpan(text ?? "") } }));

        public static ImageDescriptor Image(this IContainer c, byte[] image) { Set(c, new ImageElement(image)); return new(); }
        public static ImageDescriptor Svg(this IContainer c, SvgImage svg) { Set(c, new SvgElement(svg.Content)); return new(); }

        public static DynamicImageDescriptor Image(this IContainer c, Func<GenerateDynamicImageDescriptor, byte[]?> source) =>
            new(Set(c, new DynamicImageElement(source)));
    }

    public static class DocumentExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor(); handler(page); ((DocumentContainer)document).Pages.Add(page);
            return document;
        }

        /// <summary>Composes the document and writes it as PDF into the stream.</summary>
        public static void GeneratePdf(this IDocument document, Stream stream)
        {
            var container = new DocumentContainer();
            document.Compose(container);
            // Only the metadata is taken from the document. GetSettings is never called, so
            // options that QuestPDF reads from DocumentSettings, such as compression or the raster
            // DPI, have no effect here.
            var metadata = document.GetMetadata();
            FontStore.Install();

            using var pdf = new PdfDocument();
            pdf.Info.Title = metadata.Title ?? "";
            pdf.Info.Author = metadata.Author ?? "";
            pdf.Info.Subject = metadata.Subject ?? "";
            foreach (var page in container.Pages)
            {
                var ctx = new Ctx(pdf, page);
                ctx.NewPage();
                ctx.Flow(page.ContentC, page.Left, page.PageSize.Width - page.Left - page.Right);
                ctx.G.Dispose();
            }
            pdf.Save(stream, false);
        }
    }
}

namespace QuestPDF.Engine
{
    using QuestPDF.Fluent;

    internal sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = new();
    }

    /// <summary>Fonts registered through FontManager, served to PDFsharp.</summary>
    internal sealed class FontStore : IFontResolver
    {
        record Face(string Family, bool Bold, byte[] Data) { public string Key => Family + (Bold ? "#b" : "#r"); }

        static readonly List<Face> Faces = new();
        static bool _installed;

        internal static string DefaultFamily => Faces.Count > 0 ? Faces[0].Family : "Arial";

        internal static void Register(byte[] data)
        {
            var (family, bold) = Describe(data);
            lock (Faces)
                if (!Faces.Any(f => f.Family == family && f.Bold == bold))
                    Faces.Add(new Face(family, bold, data));
        }

        internal static void Install()
        {
            lock (Faces)
            {
                if (_installed) return;
                GlobalFontSettings.FontResolver = new FontStore();
                _installed = true;
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var candidates = Faces.Where(f => f.Family.Equals(familyName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0) candidates = Faces.ToList();
            if (candidates.Count == 0) return null;
            var face = candidates.FirstOrDefault(f => f.Bold == isBold) ?? candidates[0];
            return new FontResolverInfo(face.Key, isBold && !face.Bold, false);
        }

        public byte[]? GetFont(string faceName) => Faces.FirstOrDefault(f => f.Key == faceName)?.Data;

        /// <summary>Reads the family name (name ID 1) and the weight class (OS/2) of a font file.</summary>
        static (string Family, bool Bold) Describe(byte[] d)
        {
            int U16(int o) => (d[o] << 8) | d[o + 1];
            int U32(int o) => (U16(o) << 16) | U16(o + 2);
            string family = "Unknown";
            int weight = 400;
            for (int i = 0; i < U16(4); i++)
            {
                int rec = 12 + 16 * i, off = U32(rec + 8);
                var tag = Encoding.ASCII.GetString(d, rec, 4);
                if (tag == "OS/2") weight = U16(off + 4);
                if (tag != "name") continue;
                int strings = off + U16(off + 4);
                for (int j = 0; j < U16(off + 2); j++)
                {
                    int r = off + 6 + 12 * j;
                    if (U16(r + 6) != 1) continue;
                    int platform = U16(r), len = U16(r + 8), so = strings + U16(r + 10);
                    if (platform == 3 || platform == 0) { family = Encoding.BigEndianUnicode.GetString(d, so, len); break; }
                    if (platform == 1) family = Encoding.ASCII.GetString(d, so, len);
                }
            }
            return (family, weight >= 600);
        }
    }

    /// <summary>Drawing state of one page descriptor: the current PDF page and the flow position.</summary>
    internal sealed class Ctx(PdfDocument pdf, PageDescriptor page)
    {
        public XGraphics G = null!;
        public float Y, Top, Bottom;
        public TextStyle DefaultStyle => page.DefaultStyle;
        public bool AtTop => Y <= Top + 0.01f;
        readonly Dictionary<(string, float, bool), XFont> _fonts = new();

        public XFont Font(string family, float size, bool bold)
        {
            if (!_fonts.TryGetValue((family, size, bold), out var font))
                _fonts[(family, size, bold)] = font = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
            return font;
        }

        public void NewPage()
        {
            G?.Dispose();
            var p = pdf.AddPage();
            p.Width = XUnit.FromPoint(page.PageSize.Width);
            p.Height = XUnit.FromPoint(page.PageSize.Height);
            G = XGraphics.FromPdfPage(p);
            float width = page.PageSize.Width - page.Left - page.Right;
            float header = page.HeaderC.Measure(this, width);
            float footer = page.FooterC.Measure(this, width);
            page.HeaderC.Draw(this, page.Left, page.Top, width, header);
            page.FooterC.Draw(this, page.Left, page.PageSize.Height - page.Bottom - footer, width, footer);
            Top = Y = page.Top + header;
            Bottom = page.PageSize.Height - page.Bottom - footer;
        }

        /// <summary>Places an element at the flow position, splitting columns and tables across pages.</summary>
        public void Flow(Element? e, float x, float w)
        {
            if (e is null) return;
            float h = e.Measure(this, w);
            if (Y + h > Bottom + 0.5f)
            {
                if (e.Splittable) { e.Flow(this, x, w); return; }
                // An unsplittable element taller than the free area moves to a fresh page, or
                // stays put if the page is already empty, and is then drawn past the bottom
                // margin. QuestPDF instead stops with a layout exception when content can never
                // fit.
                if (!AtTop) NewPage();
            }
            e.Draw(this, x, Y, w, h);
            Y += h;
        }

        public static XColor ToX(Color c) => XColor.FromArgb((int)c.Argb);
    }

    internal abstract class Element
    {
        public abstract float Measure(Ctx c, float w);
        public abstract void Draw(Ctx c, float x, float y, float w, float h);
        public virtual float NaturalWidth(Ctx c, float w, float h) => w;
        public virtual bool Splittable => false;
        public virtual void Flow(Ctx c, float x, float w) { }
    }

    /// <summary>One fluent step: padding, fixed height, alignment, border or keep-together.</summary>
    internal sealed class Container : Element, ITableCellContainer
    {
        public Element? Child;
        public float L, T, R, B, Border;
        public float? FixedHeight;
        public int Align;
        public bool Entire;
        public Color BorderColor = Color.FromHex("#000000");

        public override float Measure(Ctx c, float w) =>
            (FixedHeight ?? Child?.Measure(c, w - L - R) ?? 0) + T + B;

        public override float NaturalWidth(Ctx c, float w, float h) =>
            Child is null ? 0 : Child.NaturalWidth(c, w - L - R, h - T - B) + L + R;

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            if (Border > 0)
            {
                var pen = new XPen(Ctx.ToX(BorderColor), Border);
                c.G.DrawLine(pen, x, y, x + w, y);
                c.G.DrawLine(pen, x, y + h, x + w, y + h);
            }
            if (Child is null) return;
            float iw = w - L - R, ih = h - T - B;
            float cw = Align == 0 ? iw : Math.Min(iw, Child.NaturalWidth(c, iw, ih));
            float cx = x + L + (Align == 1 ? (iw - cw) / 2 : Align == 2 ? iw - cw : 0);
            Child.Draw(c, cx, y + T, cw, ih);
        }

        public override bool Splittable => !Entire && FixedHeight is null && Border == 0 && Child is { Splittable: true };

        /// <summary>
        /// Top padding is added only before the first part and bottom padding only after the last,
        /// so a padded element split across pages gets no padding at the break. QuestPDF applies
        /// the padding to the part shown on each page.
        /// </summary>
        public override void Flow(Ctx c, float x, float w)
        {
            c.Y += T;
            c.Flow(Child, x + L, w - L - R);
            c.Y += B;
        }
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Container> Items = new();
        public float Spacing;

        public override float Measure(Ctx c, float w) =>
            Items.Sum(i => i.Measure(c, w)) + Spacing * Math.Max(0, Items.Count - 1);

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            foreach (var item in Items)
            {
                float ih = item.Measure(c, w);
                item.Draw(c, x, y, w, ih);
                y += ih + Spacing;
            }
        }

        public override bool Splittable => true;

        public override void Flow(Ctx c, float x, float w)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (i > 0 && !c.AtTop) c.Y += Spacing;
                c.Flow(Items[i], x, w);
            }
        }
    }

    internal static class Widths
    {
        /// <summary>Constant items keep their width; relative items share what is left.</summary>
        public static float[] Of(IReadOnlyList<(float? Constant, float Relative)> items, float spacing, float w)
        {
            float rest = w - spacing * Math.Max(0, items.Count - 1) - items.Sum(i => i.Constant ?? 0);
            float total = items.Sum(i => i.Constant is null ? i.Relative : 0);
            return items.Select(i => i.Constant ?? (total > 0 ? Math.Max(0, rest) * i.Relative / total : 0)).ToArray();
        }
    }

    internal sealed class RowElement : Element
    {
        public readonly List<(Container C, float? Constant, float Relative)> Items = new();
        public float Spacing;

        float[] WidthsOf(float w) => Widths.Of(Items.Select(i => (i.Constant, i.Relative)).ToList(), Spacing, w);

        public override float Measure(Ctx c, float w)
        {
            var widths = WidthsOf(w);
            return Items.Select((item, i) => item.C.Measure(c, widths[i])).DefaultIfEmpty(0).Max();
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var widths = WidthsOf(w);
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].C.Draw(c, x, y, widths[i], h);
                x += widths[i] + Spacing;
            }
        }
    }

    internal sealed class TableElement : Element
    {
        public readonly List<(float? Constant, float Relative)> Columns = new();
        public readonly List<Container> Cells = new();

        IEnumerable<Container[]> Rows => Cells.Chunk(Math.Max(1, Columns.Count));

        static float RowHeight(Ctx c, Container[] row, float[] widths) =>
            row.Select((cell, i) => cell.Measure(c, widths[i])).DefaultIfEmpty(0).Max();

        public override float Measure(Ctx c, float w)
        {
            var widths = Widths.Of(Columns, 0, w);
            return Rows.Sum(r => RowHeight(c, r, widths));
        }

        static void DrawRow(Ctx c, Container[] row, float[] widths, float x, float y, float h)
        {
            for (int i = 0; i < row.Length; i++)
            {
                row[i].Draw(c, x, y, widths[i], h);
                x += widths[i];
            }
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var widths = Widths.Of(Columns, 0, w);
            foreach (var row in Rows)
            {
                float rh = RowHeight(c, row, widths);
                DrawRow(c, row, widths, x, y, rh);
                y += rh;
            }
        }

        public override bool Splittable => true;

        public override void Flow(Ctx c, float x, float w)
        {
            var widths = Widths.Of(Columns, 0, w);
            foreach (var row in Rows)
            {
                float rh = RowHeight(c, row, widths);
                if (c.Y + rh > c.Bottom + 0.5f && !c.AtTop) c.NewPage();
                DrawRow(c, row, widths, x, c.Y, rh);
                c.Y += rh;
            }
        }
    }

    internal sealed class TextSpan(string text)
    {
        public readonly string Text = text;
        public TextStyle Style = TextStyle.Default;
    }

    /// <summary>Spans of text, wrapped at spaces into lines of the available width.</summary>
    internal sealed class TextElement : Element
    {
        public readonly List<TextSpan> Spans = new();
        public int Align;

        record Word(string Text, XFont Font, XBrush Brush, float Width, float Size);
        record Line(List<Word> Words, float Width, float Height, float Size);

        List<Line> Layout(Ctx c, float w)
        {
            var lines = new List<Line>();
            var current = new List<Word>();
            float x = 0, size = 0;
            void Break()
            {
                float width = current.Sum(t => t.Width) - (current.Count > 0 && current[^1].Text.EndsWith(' ')
                    ? (float)c.G.MeasureString(" ", current[^1].Font).Width : 0);
                size = current.Count > 0 ? current.Max(t => t.Size) : size;
                lines.Add(new Line(current, width, size * 1.25f, size));
                current = new List<Word>();
                x = 0;
            }
            foreach (var span in Spans)
            {
                var style = span.Style.Over(c.DefaultStyle);
                size = style.Size ?? 12;
                var font = c.Font(style.Family ?? FontStore.DefaultFamily, size, style.FontWeightValue >= FontWeight.Bold);
                var brush = new XSolidBrush(Ctx.ToX(style.FontColorValue ?? Color.FromHex("#000000")));
                foreach (var piece in Regex.Split(span.Text, "(?<= )|(?=\n)"))
                {
                    if (piece.StartsWith('\n')) { Break(); if (piece.Length == 1) continue; }
                    var text = piece.TrimStart('\n');
                    if (text.Length == 0) continue;
                    float tw = (float)c.G.MeasureString(text, font).Width;
                    float visible = (float)c.G.MeasureString(text.TrimEnd(), font).Width;
                    if (current.Count > 0 && x + visible > w) Break();
                    current.Add(new Word(text, font, brush, tw, size));
                    x += tw;
                }
            }
            if (current.Count > 0 || lines.Count == 0) Break();
            return lines;
        }

        public override float Measure(Ctx c, float w) => Layout(c, w).Sum(l => l.Height);

        public override float NaturalWidth(Ctx c, float w, float h) => Layout(c, w).Max(l => l.Width);

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            foreach (var line in Layout(c, w))
            {
                float lx = x + (Align == 1 ? (w - line.Width) / 2 : Align == 2 ? w - line.Width : 0);
                float baseline = y + line.Size;
                foreach (var word in line.Words)
                {
                    c.G.DrawString(word.Text, word.Font, word.Brush, lx, baseline, XStringFormats.BaseLineLeft);
                    lx += word.Width;
                }
                y += line.Height;
            }
        }
    }

    /// <summary>A raster image (PNG/JPEG) fitted into its area, keeping its aspect ratio.</summary>
    internal sealed class ImageElement(byte[] data) : Element
    {
        XImage? _image;
        XImage Image => _image ??= XImage.FromStream(new MemoryStream(data));
        float Ratio => (float)(Image.PixelWidth / (double)Math.Max(1, Image.PixelHeight));

        public override float Measure(Ctx c, float w) => w / Ratio;
        public override float NaturalWidth(Ctx c, float w, float h) => Math.Min(w, h * Ratio);

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            float fw = NaturalWidth(c, w, h);
            c.G.DrawImage(Image, x, y, fw, fw / Ratio);
        }
    }

    /// <summary>An image generated when laid out, at the pixel size of its area at the set DPI.</summary>
    internal sealed class DynamicImageElement(Func<GenerateDynamicImageDescriptor, byte[]?> source) : Element
    {
        /// <summary>
        /// This stays 0 unless WithRasterDpi is called, and the callback is then asked for a 0 by 0
        /// pixel image. QuestPDF falls back to the document's raster DPI in that case.
        /// </summary>
        public int Dpi;

        /// <summary>No height of its own: it fills the height its container sets.</summary>
        public override float Measure(Ctx c, float w) => 0;

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var bytes = source(new GenerateDynamicImageDescriptor
            {
                Dpi = Dpi,
                ImageSize = new ImageSize((int)Math.Round(w * Dpi / 72f), (int)Math.Round(h * Dpi / 72f))
            });
            if (bytes is null) return;
            using var image = XImage.FromStream(new MemoryStream(bytes));
            c.G.DrawImage(image, x, y, w, h);
        }
    }

    /// <summary>A plain SVG: its viewBox scaled into the area; only rect and text elements are drawn.</summary>
    internal sealed class SvgElement(string svg) : Element
    {
        readonly XElement _root = XElement.Parse(svg);

        float[] ViewBox => (_root.Attribute("viewBox")?.Value
            ?? $"0 0 {_root.Attribute("width")?.Value ?? "100"} {_root.Attribute("height")?.Value ?? "100"}")
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();

        static float Num(string s) => float.Parse(Regex.Match(s, @"-?[\d.]+").Value, System.Globalization.CultureInfo.InvariantCulture);

        float Attr(XElement e, string name, float fallback = 0) =>
            e.Attribute(name) is { } a ? Num(a.Value) : fallback;

        static XColor Fill(XElement e) => e.Attribute("fill")?.Value is { } f && f.StartsWith('#')
            ? Ctx.ToX(Color.FromHex(f)) : XColors.Black;

        public override float Measure(Ctx c, float w) => w * ViewBox[3] / ViewBox[2];
        public override float NaturalWidth(Ctx c, float w, float h) => Math.Min(w, h * ViewBox[2] / ViewBox[3]);

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var vb = ViewBox;
            float s = Math.Min(w / vb[2], h / vb[3]);
            foreach (var e in _root.Descendants())
            {
                float ex = x + (Attr(e, "x") - vb[0]) * s, ey = y + (Attr(e, "y") - vb[1]) * s;
                if (e.Name.LocalName == "rect" && e.Attribute("fill")?.Value != "none")
                    c.G.DrawRectangle(new XSolidBrush(Fill(e)), ex, ey, Attr(e, "width") * s, Attr(e, "height") * s);
                if (e.Name.LocalName != "text") continue;
                var font = c.Font(FontStore.DefaultFamily, Attr(e, "font-size", 16) * s, e.Attribute("font-weight")?.Value == "bold");
                var anchor = e.Attribute("text-anchor")?.Value;
                float tw = (float)c.G.MeasureString(e.Value, font).Width;
                float tx = anchor == "middle" ? ex - tw / 2 : anchor == "end" ? ex - tw : ex;
                c.G.DrawString(e.Value, font, new XSolidBrush(Fill(e)), tx, ey, XStringFormats.BaseLineLeft);
            }
        }
    }
}
