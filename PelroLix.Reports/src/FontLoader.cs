using System.Reflection;
using QuestPDF.Drawing;

namespace PelroLix.Reports;

/// <summary>
/// Loads the report fonts: Inter (Regular, Bold) for QuestPDF and also registers them in ScottPlot’s
/// global font directory. QuestPDF reads the files from a stream, and ScottPlot needs real file
/// paths, hence both the QuestPDF registrations and the temporary files below.
/// </summary>
public static class FontLoader
{
    // Definiert den einheitlichen Schriftnamen für die Anwendung
    public const string FontInter = "Inter";

    internal static void LoadFonts()
    {
        // Registrierung bei QuestPDF (für PDF-Berichte)
        FontManager.RegisterFont(new MemoryStream(InterRegularData, false));
        FontManager.RegisterFont(new MemoryStream(InterBoldData, false));

        // Registrierung bei ScottPlot (für Grafiken im Bericht)
        // Da ScottPlot Dateipfade benötigt, schreiben wir die Daten temporär auf die Festplatte.
        RegisterScottPlotFonts();
    }

    /// <summary>
    /// Legt die Inter-Dateien im System-Temp ab und meldet sie bei ScottPlot an, wobei Inter als
    /// Standard gesetzt wird.
    /// </summary>
    private static void RegisterScottPlotFonts()
    {
        // Inter (Regular und Bold) bei ScottPlot anmelden.
        ScottPlot.Fonts.AddFontFile(FontInter, WriteTempFont("Inter-Regular.ttf", InterRegularData));
        // Both files are registered under one family name so ScottPlot picks the bold file when
        // bold text is requested.
        ScottPlot.Fonts.AddFontFile(FontInter, WriteTempFont("Inter-Bold.ttf", InterBoldData), bold: true);

        // Setzt Inter als Standard-Familie für alle folgenden ScottPlot-Objekte
        ScottPlot.Fonts.Default = FontInter;
    }

    // Hilfsmethode zum Schreiben der Embedded Resources als temporäre Dateien
    private static string WriteTempFont(string fileName, byte[] data)
    {
        // The fixed name in the temp folder means every run overwrites the same file, so repeated
        // loading leaves no extra files.
        string tempPath = Path.Combine(Path.GetTempPath(), "PelroLix.Reports." + fileName);
        File.WriteAllBytes(tempPath, data);
        return tempPath;
    }

    private static byte[] ReadFont(string fileName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string resourceName = "PelroLix.Reports.Fonts." + fileName;
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new ArgumentException("Font not available as embedded ressource: " + fileName);
        using MemoryStream ms = new();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// These initialisers run when the class is first used, before LoadFonts; a missing resource
    /// throws and leaves the class unusable.
    /// </summary>
    internal static readonly byte[] InterRegularData = ReadFont("Inter-Regular.ttf");
    internal static readonly byte[] InterBoldData = ReadFont("Inter-Bold.ttf");
}
