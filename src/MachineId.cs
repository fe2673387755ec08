using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TouchBridge;

// A stable ID of this PC for tying a licence to it: four groups of four hex digits, from a hash
// of Windows' MachineGuid, or of the machine name where there is none.
public static class MachineId
{
    private static string? _current;

    public static string Current => _current ??= Compute();

    private static string Compute()
    {
        string? source = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = key?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;

        using var sha = SHA256.Create();
        var hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(source)).Take(8).Select(b => b.ToString("X2")));
        return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
    }

    // True when id names this machine, whatever its case, dashes or white space.
    public static bool Matches(string id) =>
        string.Equals(Normalize(id), Normalize(Current), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string id) => new(id.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
}
