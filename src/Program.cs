namespace LegalRedaction;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--self-test")
        {
            // SelfTest prints "All checks passed." at its end; its first failed check throws.
            try { SelfTest.Run(args.Length > 1 ? args[1] : null).GetAwaiter().GetResult(); return 0; }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
        }
        Application.EnableVisualStyles();
        Application.Run(new Workbench(args));
        return 0;
    }
}
