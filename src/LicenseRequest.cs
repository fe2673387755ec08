using TouchBridge;

namespace TouchBridge;

/// <summary>
/// Builds the plain-text request a customer mails in to get a licence issued.
/// </summary>
internal static class LicenseRequest
{
    /// <summary>Default subject.</summary>
    public const string Subject = "Interactive Resolume - licence request";

    /// <summary>The full request, with the machine ID already filled in.</summary>
    public static string BuildText()
    {
        // The layout is plain text so it reads the same in an email body, a saved file or the
        // clipboard.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Subject);
        sb.AppendLine("======================================");
        sb.AppendLine();
        // The machine ID is the one thing needed to issue a key tied to this PC; the other lines
        // help with support.
        sb.AppendLine($"Machine ID : {MachineId.Current}");
        sb.AppendLine($"Product    : {Branding.ProductName} {Branding.Version}");
        sb.AppendLine($"Windows    : {Environment.OSVersion.VersionString}");
        // Uses the local date, because the person reading the request only needs the day it was
        // made.
        sb.AppendLine($"Date       : {DateTime.Now:yyyy-MM-dd}");
        sb.AppendLine();
        sb.AppendLine("Please fill in:");
        sb.AppendLine();
        sb.AppendLine("  Name or company    : ");
        sb.AppendLine("  Order / invoice ref: ");
        sb.AppendLine("  Licence type       : subscription (monthly / yearly) or perpetual");
        sb.AppendLine();
        sb.AppendLine($"Send to {Branding.SupportEmail}");

        // The result is also used as the mailto: body, where BuildMailto URI-escapes it, line
        // breaks included.
        return sb.ToString();
    }

    /// <summary>A mailto: link carrying the subject and the full request.</summary>
    public static string BuildMailto() =>
        $"mailto:{Branding.SupportEmail}?subject={Uri.EscapeDataString(Subject)}" +
        $"&body={Uri.EscapeDataString(BuildText())}";

    /// <summary>Suggested file name for the "save to file" option.</summary>
    public static string SuggestedFileName =>
        $"licence-request-{MachineId.Current.Replace("-", "")}.txt";
}
