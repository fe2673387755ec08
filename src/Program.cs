namespace TouchBridge;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        FileLog.Start();

        // Outside the install folder setup comes first: OK means the installed copy was started,
        // Cancel means quit, and only "Run without installing" goes on from here.
        if (!Installer.RunningFromInstallLocation())
        {
            using var setup = new SetupDialog();
            setup.ShowDialog();
            if (!setup.RunPortable) return;
        }

        using var app = new AppState();
        using var main = new MainForm(app);
        app.ShowOverlay(true);
        Application.Run(main);
    }
}
