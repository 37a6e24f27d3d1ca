/*
 * Runs the service configurator form on the message loop until it closes.
 */
namespace quaneTia;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new frmServiceConfigurator());
    }
}
