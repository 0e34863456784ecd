/*
 * Fills a string of the requested length with characters drawn independently and uniformly from 62
 * letters and digits, using the cryptographic generator.
 */
using System.Security.Cryptography;

namespace ObraTo;

public static class RandomStringGenerator
{
   public static string GetRandomAlphanumericString(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        // A length of zero gives an empty string; a negative length makes this allocation throw.
        var chosenChars = new char[length];
        for (var i = 0; i < chosenChars.Length; i++)
        {
            chosenChars[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }

        return new string(chosenChars);
    }
}
