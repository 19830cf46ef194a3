using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Finds and checks the Cheat Engine program that opens the library's scripts (CT files).
/// </summary>
internal static class CeEnvironment
{
    /// <summary>
    /// True only for an existing file named cheatengine-*.exe (any case), the programs an
    /// installation holds, such as cheatengine-x86_64.exe. The downloaded installer
    /// (CheatEngine75.exe) and any other file are refused; a bad path is false, not an exception.
    /// </summary>
    public static bool IsProgram(string path)
    {
        if (!File.Exists(path)) return false;
        string name = Path.GetFileName(path);
        return name.StartsWith("cheatengine-", StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The preferred path when it is a program; else the first program in its folder; else the first
    /// in a "Cheat Engine*" folder under Program Files or Program Files (x86); null when none.
    /// </summary>
    public static string FindInstalled(string preferred)
    {
        return FindInstalled(preferred, new[]
        {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        });
    }

    /// <summary>
    /// The search with the Program Files folders given, so a test can point it at folders of its own.
    /// ProgramW6432 is the 64-bit Program Files even when this process runs as 32-bit.
    /// </summary>
    internal static string FindInstalled(string preferred, IEnumerable<string> programFolders)
    {
        if (IsProgram(preferred)) return preferred;
        string found = FirstProgram(SafeFolderOf(preferred));
        if (found != null) return found;
        // Newer versions sort last by name ("Cheat Engine 7.5" after "Cheat Engine 7.4"), so they
        // are looked at first.
        foreach (string root in programFolders.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (string folder in Entries(root, true)
                .Where(f => Path.GetFileName(f).StartsWith("Cheat Engine", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase))
            {
                found = FirstProgram(folder);
                if (found != null) return found;
            }
        return null;
    }

    /// <summary>
    /// The program a folder holds, or null. On a 64-bit Windows the x86_64 build comes first, and the
    /// plain build before variants such as cheatengine-x86_64-SSE4-AVX2.exe, which need those
    /// processor features.
    /// </summary>
    private static string FirstProgram(string folder)
    {
        bool wide = Environment.Is64BitOperatingSystem;
        return Entries(folder, false).Where(IsProgram)
            .OrderByDescending(f => wide && Path.GetFileName(f).IndexOf("x86_64", StringComparison.OrdinalIgnoreCase) >= 0)
            .ThenBy(f => Path.GetFileName(f).Length)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// A folder's subfolders or files; none when the folder is missing, unreadable or not a valid
    /// path. Names are filtered here rather than by a search pattern, which would be case-sensitive
    /// under Mono.
    /// </summary>
    private static string[] Entries(string folder, bool folders)
    {
        try
        {
            if (!Directory.Exists(folder)) return new string[0];
            return folders ? Directory.GetDirectories(folder) : Directory.GetFiles(folder);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (NotSupportedException) { }
        return new string[0];
    }

    private static string SafeFolderOf(string path)
    {
        try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path); }
        catch (ArgumentException) { return null; }
        catch (PathTooLongException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
