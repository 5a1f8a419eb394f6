using System;
using System.IO;

/// <summary>
/// The panel's shortcut: Ctrl+Alt and a letter, kept in the settings file; Ctrl+Alt+F is the photo key.
/// </summary>
static class Scorciatoia
{
    public const uint Mod = 0x2 | 0x1;   // MOD_CONTROL | MOD_ALT
    private const string Prima = "Ctrl+Alt+";
    public static readonly string Percorso = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vetrino", "tasto.txt");
    public static char Lettera = 'V';
    /// <summary>
    /// The virtual-key code of a letter is its capital.
    /// </summary>
    public static uint Tasto => Lettera;
    public static string Testo => Prima + Lettera;
    public static string TestoFoto => Prima + "F";

    /// <summary>
    /// Reads the letter saved by the settings; a missing or odd file leaves V.
    /// </summary>
    public static void Carica()
    {
        try { var s = File.ReadAllText(Percorso).Trim().ToUpperInvariant(); if (s.Length == 1 && s[0] >= 'A' && s[0] <= 'Z' && s[0] != 'F') Lettera = s[0]; } catch { }
    }

    public static void Salva(char c) { Directory.CreateDirectory(Path.GetDirectoryName(Percorso)); File.WriteAllText(Percorso, c.ToString()); Lettera = c; }
}
