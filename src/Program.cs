/*
 * Entry point: hands the arguments to LaunchOptions.Parse before WinForms setup, then runs
 * MainForm until it closes.
 */
namespace CrimeAndPunishmentLauncher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        LaunchOptions.Parse(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
