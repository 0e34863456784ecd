/*
 * Replaces each run of characters that are invalid in file names with one replacement character;
 * runs at either end are dropped entirely.
 */
namespace ObraTo;

public static class FileSystemHelper
{
    public static string SanitizeFilename(string fileName,
        char replacementCharacter)
    {
        var invalidFileNameChars = Path.GetInvalidFileNameChars();
        return string.Join(replacementCharacter, fileName.Split(invalidFileNameChars, StringSplitOptions.RemoveEmptyEntries));
    }
}
