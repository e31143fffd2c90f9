namespace TalteTia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // While the named mutex is held, a second launch exits at once. The using keeps it held
        // until Application.Run returns.
        using var singleInstance=new Mutex(true,"TalteTia.SingleInstance",out bool firstInstance);
        if(!firstInstance)return;
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
