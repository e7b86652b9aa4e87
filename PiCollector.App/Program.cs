/*
 * Starts the collector: interrupted records are failed first, as LocalStore requires before any new
 * collection, and then the main window runs on the store in the user's local application data. A
 * stored file that cannot be read stops the start with its message.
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
        MainForm main;
        try
        {
            store.RecoverInterrupted();
            main = new MainForm(store);
        }
        catch (InvalidDataException ex)
        {
            // An unreadable file is kept as it is; its message tells the user to check it first.
            MessageBox.Show(ex.Message, "无法启动");
            return;
        }
        Application.Run(main);
    }
}
