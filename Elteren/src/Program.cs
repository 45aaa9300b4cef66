/*
 * Writes diagnostic messages from the player and importer to standard error.
 */
using System;

namespace Elteren;

internal static class Program
{
    public static void Log(string message)
    {
        Console.Error.WriteLine(message);
    }
}
