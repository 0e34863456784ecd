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
    // Defines the uniform font name for the application
    public const string FontInter = "Inter";

    internal static void LoadFonts()
    {
        // Registration with QuestPDF (for PDF reports)
        FontManager.RegisterFont(new MemoryStream(InterRegularData, false));
        FontManager.RegisterFont(new MemoryStream(InterBoldData, false));

        // Registration with ScottPlot (for charts in the report)
        // Since ScottPlot needs file paths, we write the data temporarily to disk.
        RegisterScottPlotFonts();
    }

    /// <summary>
    /// Puts the Inter files in the system temp folder and registers them with ScottPlot, setting Inter
    /// as the default.
    /// </summary>
    private static void RegisterScottPlotFonts()
    {
        // Register Inter (Regular and Bold) with ScottPlot.
        ScottPlot.Fonts.AddFontFile(FontInter, WriteTempFont("Inter-Regular.ttf", InterRegularData));
        // Both files are registered under one family name so ScottPlot picks the bold file when
        // bold text is requested.
        ScottPlot.Fonts.AddFontFile(FontInter, WriteTempFont("Inter-Bold.ttf", InterBoldData), bold: true);

        // Sets Inter as the default family for all subsequent ScottPlot objects
        ScottPlot.Fonts.Default = FontInter;
    }

    // Helper method that writes the embedded resources as temporary files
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
