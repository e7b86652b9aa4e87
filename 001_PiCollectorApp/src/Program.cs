/*
 * Starts the collector: interrupted records are failed first, as LocalStore requires before any new
 * collection, and then the main window runs on the store in the user's local application data.
 */
using PiCollector.Core;

namespace PiCollector.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var store = new LocalStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiCollector"));
        store.RecoverInterrupted();
        Application.Run(new MainForm(store));
    }
}
