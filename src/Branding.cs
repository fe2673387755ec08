using System.Drawing;
using System.Drawing.Imaging;

namespace TouchBridge;

// Central place for the app's name and identity details, plus the embedded icon
// art used by the window icon, tray and About dialog.
internal static class Branding
{
    public const string ProductName = "TouchBridge";
    public const string Author = "Jordan Vale";
    public const string SupportEmail = "support@vendor.example";
    public const string Website = "https://www.vendor.example";

    // Version from the assembly, e.g. "1.0.0".
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private static Icon? _icon;
    private static Icon? _iconIdle;
    private static Image? _logo;

    // App icon; falls back to SystemIcons.Application if the embedded icon.ico
    // cannot be read.
    public static Icon AppIcon =>
        _icon ?? (_icon = LoadResource("TouchBridge.icon.ico", s => new Icon(s)) ?? SystemIcons.Application);

    // Full-colour logo for the About dialog. An image needs its stream for its whole life, so it
    // reads from a copy that stays open rather than from the resource stream LoadResource closes.
    public static Image? Logo =>
        _logo ?? (_logo = LoadResource("TouchBridge.logo.png", s =>
        {
            var copy = new MemoryStream();
            s.CopyTo(copy);
            return Image.FromStream(copy);
        }));

    // Tray icon: dimmed when the overlay is stopped so "running" reads at a glance.
    public static Icon TrayIcon(bool running)
    {
        if (running) return AppIcon;
        // The dimmed icon is built once and reused for every later idle state.
        return _iconIdle ?? (_iconIdle = Desaturate(AppIcon));
    }

    private static T? LoadResource<T>(string name, Func<Stream, T> read) where T : class
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(name);
            // A null stream means no resource with that name exists; read errors also return null,
            // so callers always get either a value or null.
            return stream == null ? null : read(stream);
        }
        catch { return null; }
    }

    // Greyscale + partial alpha copy of the icon for the idle tray state.
    private static Icon Desaturate(Icon source)
    {
        try
        {
            using var bmp = source.ToBitmap();
            using var grey = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
            // Each output colour channel gets the standard luma weights 0.299, 0.587 and 0.114 of
            // R, G and B. Alpha is scaled to 55% so the icon looks faded.
            var m = new ColorMatrix(new[]
            {
                new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                new[] { 0f, 0f, 0f, 0.55f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            });
            using (var g = Graphics.FromImage(grey))
            using (var atts = new ImageAttributes())
            {
                atts.SetColorMatrix(m);
                g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height),
                    0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, atts);
            }
            // If anything fails, the full-colour icon is returned, so the idle tray icon just
            // looks the same as the running one.
            return Icon.FromHandle(grey.GetHicon());
        }
        catch { return source; }
    }
}
