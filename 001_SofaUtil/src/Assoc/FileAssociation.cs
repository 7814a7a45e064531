using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Sofa.Util.Assoc;

/// <summary>
/// Per-user file association helpers; every lookup in Get swallows its own errors, so a missing key
/// or failed query just leaves that field unset.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class FileAssociation
{
    [Flags]
    private enum AssocF : uint { None = 0 }
    private enum AssocStr { Command = 1, Executable = 2, FriendlyAppName = 6, ProgId = 10 }

    [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string? pszExtra, [Out] StringBuilder? pszOut, ref uint pcchOut);

    /// <summary>
    /// Steps run in order: shell lookup first, then the UserChoice ProgId, then that ProgId's open
    /// command only if no executable was found yet.
    /// </summary>
    public static FileAssociationInfo Get(FileExtension extension)
    {
        FileAssociationInfo info = new() { Extension = extension };

        // 1) AssocQueryString(Executable) + Friendly Name
        try
        {
            string? exe = TryAssocQueryString(AssocStr.Executable, extension.Extension);
            if (!string.IsNullOrEmpty(exe))
            {
                info = info with { ExecutableFile = new FileInfo(exe) };
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            string? friendlyName = TryAssocQueryString(AssocStr.FriendlyAppName, extension.Extension);
            if (!string.IsNullOrEmpty(friendlyName))
            {
                info = info with { FriendlyName = friendlyName };
            }
        }
        catch
        {
            // ignore
        }

        // 2) Read HKCU\...\FileExts\.ext\UserChoice (ProgId + Hash)
        try
        {
            // Uses the extension's ToString, which has a leading dot for any non-empty extension, so
            // the key is FileExts\.ext\UserChoice.
            string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice";
            using var uk = Registry.CurrentUser.OpenSubKey(keyPath);
            if (uk is not null)
            {
                string? progId = uk.GetValue("ProgId") as string;
                if (!string.IsNullOrEmpty(progId)) info = info with { ProgId = progId };
            }
        }
        catch
        {
            // ignore
        }

        // 3) if ExecutableFile not detected, try to extract it from ProgId-command
        if (info.ExecutableFile is null && !string.IsNullOrEmpty(info.ProgId))
        {
            try
            {
                // Registry.GetValue returns null when the key is missing, so this falls through
                // without throwing.
                string? cmd = Registry.GetValue($@"HKEY_CLASSES_ROOT\{info.ProgId!}\shell\open\command", "", null) as string;
                if (!string.IsNullOrEmpty(cmd))
                {
                    string? exe = ExtractExePathFromCommand(cmd);
                    if (!string.IsNullOrEmpty(exe)) info = info with { ExecutableFile = new FileInfo(exe) };
                }
            }
            catch
            {
                // ignore
            }
        }

        // 4) Hash detection
        try
        {
            // A Hash value under UserChoice marks the choice as set by the shell; when present the
            // result is flagged read-only.
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice"))
            {
                if (key != null)
                {
                    string? hash = key.GetValue("Hash") as string;
                    if (!string.IsNullOrEmpty(hash))
                        info = info with { IsReadOnly = true };
                }
            }
        }
        catch { /* ignore */ }
        return info;
    }

    /// <summary>
    /// Returns null on any failure; only result 0 counts as success.
    /// </summary>
    private static string? TryAssocQueryString(AssocStr what, string extension)
    {
        StringBuilder buf = new(260);
        // Capacity in characters, passed in and updated by the call with the size it needs.
        uint len = (uint)buf.Capacity;
        uint hr = AssocQueryString(AssocF.None, what, extension, null, buf, ref len);
        if (hr == 0u) return buf.ToString();

        // The result is an HRESULT: E_POINTER or HRESULT_FROM_WIN32(ERROR_INSUFFICIENT_BUFFER) means
        // the buffer was too small; len now holds the required length, so one retry with that size.
        if (hr == 0x80004003u || hr == 0x8007007Au)
        {
            buf = new StringBuilder((int)len);
            hr = AssocQueryString(AssocF.None, what, extension, null, buf, ref len);
            if (hr == 0u) return buf.ToString();
        }
        return null;
    }

    /// <summary>
    /// Takes the first token of a shell command: quoted path up to the closing quote, else
    /// everything before the first space.
    /// </summary>
    private static string? ExtractExePathFromCommand(string command)
    {
        if (string.IsNullOrEmpty(command)) return null;
        command = command.Trim();

        // Common style: "C:\Path\App.exe" "%1" or C:\Path\App.exe "%1"
        if (command.StartsWith('"'))
        {
            int end = command.IndexOf('"', 1);
            // end > 1 rejects an empty quoted string; an unclosed quote gives null.
            if (end > 1) return command[1..end];
        }
        else
        {
            int sp = command.IndexOf(' ');
            // An unquoted path containing spaces is cut at the first space, e.g. C:\Program
            // Files\a.exe gives C:\Program.
            return sp > 0 ? command[..sp] : command;
        }
        return null;
    }

    /// <summary>
    /// Creates or updates a file association in HKCU (per-user) so that the given extension
    /// opens with the provided executable.
    /// </summary>
    /// <exception cref="ArgumentException">If extension or file invalid.</exception>
    public static void Set(FileExtension extension, FileInfo executableFile)
    {
        if (string.IsNullOrEmpty(extension.Extension)) throw new ArgumentException("Extension cannot be empty", nameof(extension));
        if (!executableFile.Exists) throw new ArgumentException("Executable file does not exist", nameof(executableFile));

        // unique ProgId to avoid conflicts with other applications
        string guid = Guid.NewGuid().ToString("N").Substring(0, 12);
        // Name is exe name, 12 hex chars, then the extension, e.g. app-1a2b3c4d5e6f.txt;
        // CleanSettings finds these by that prefix and suffix.
        string progId = $"{Path.GetFileNameWithoutExtension(executableFile.Name)}-{guid}{extension.Extension}";

        // Create HKCU\Software\Classes\<progId>\shell\open\command
        using (RegistryKey? key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}\shell\open\command"))
        {
            // Quoting both path and %1 keeps paths with spaces as single arguments.
            key.SetValue("", $"\"{executableFile.FullName}\" \"%1\"");
        }
        // Create HKCU\Software\Classes\.ext
        using (RegistryKey? key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}"))
        {
            // The extension's default value points at the new ProgId; each call creates a fresh
            // ProgId, so earlier ones stay until cleaned.
            key.SetValue("", progId);
        }
        Console.WriteLine($"Set: {extension} → {executableFile} ({progId})");
    }

    /// <summary>
    /// Cleans old Open With entries (per-user only).
    /// Removes ProgIds and OpenWithProgids entries whose name starts with the executable's name
    /// and ends with the extension.
    /// Returns true if both registry keys exist and cleanup succeeded without errors.
    /// </summary>
    public static bool CleanSettings(FileExtension extension, FileInfo executableFile)
    {
        if (string.IsNullOrEmpty(extension.Extension)) throw new ArgumentException("Extension cannot be empty", nameof(extension));

        // Both steps always run; ok is false if either key is missing or any delete failed.
        bool ok = true;

        // 1) Remove ProgIds (per-user) created for this executable and extension
        ok &= CleanOldProgIds(
            @"Software\Classes",
            key => key.GetSubKeyNames(),
            (key, subkey) => key.DeleteSubKeyTree(subkey, false),
            extension, executableFile
        );

        // 2) Remove entries from OpenWithProgids (HKCU\...\FileExts\.ext\OpenWithProgids)
        ok &= CleanOldProgIds(
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension.Extension}\OpenWithProgids",
            key => key.GetValueNames(),
            (key, name) => key.DeleteValue(name, false),
            extension, executableFile
        );

        return ok;
    }

    /// <summary>
    /// Deletes every name under subKey that starts with the exe name and ends with the extension,
    /// case-insensitively; returns false if the key can't be opened or any delete throws.
    /// </summary>
    private static bool CleanOldProgIds(string subKey, Func<RegistryKey, string[]> getSubKeys, Action<RegistryKey, string> deleteAction, FileExtension extension, FileInfo executableFile)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey, true);
        if (key == null) return false;

        bool ok = true;
        string appName = Path.GetFileNameWithoutExtension(executableFile.Name);

        // Matches by prefix and suffix only, so names from other tools with the same exe name and
        // extension are removed too.
        var candidates = getSubKeys(key).Where(name =>
            name.StartsWith(appName, StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(extension.Extension, StringComparison.OrdinalIgnoreCase));

        foreach (var name in candidates)
        {
            try { deleteAction(key, name); }
            catch (System.Exception) { ok = false; }
        }
        return ok;
    }
}
