namespace TouchBridge;

// Centres a dialog over its owner (or a given rectangle) and keeps it inside the
// working area of the screen that rectangle sits on.
internal static class DialogPlacement
{
    public static void CentreOnOwner(Form dialog)
    {
        // With no owner, the dialog is centred on the primary screen.
        Rectangle area = dialog.Owner?.Bounds ?? Screen.PrimaryScreen!.Bounds;
        CentreOn(dialog, area);
    }

    // Centres a dialog over a specific rectangle (a screen or window), clamped onto
    // the working area of the screen at that rectangle's centre.
    public static void CentreOn(Form dialog, Rectangle area)
    {
        var centred = new Point(
            area.X + (area.Width - dialog.Width) / 2,
            area.Y + (area.Height - dialog.Height) / 2);
        dialog.Location = Clamp(centred, dialog.Size, area);
    }

    private static Point Clamp(Point location, Size size, Rectangle area)
    {
        // The screen is chosen from the area's centre, not the dialog's. The Math.Max stops a
        // dialog larger than the working area from inverting the clamp bounds, so it pins to the
        // top-left.
        Rectangle work = Screen.FromPoint(new Point(area.X + area.Width / 2, area.Y + area.Height / 2)).WorkingArea;
        return new Point(
            Math.Clamp(location.X, work.Left, Math.Max(work.Left, work.Right - size.Width)),
            Math.Clamp(location.Y, work.Top, Math.Max(work.Top, work.Bottom - size.Height)));
    }
}
