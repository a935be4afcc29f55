/*
 * Starts the overlay form on an STA thread, allowing only one running instance.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PoE2BlueprintOverlay;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(true, "PoE2BlueprintOverlay_SingleInstance", out var created);
        // A second launch finds the named mutex already taken and exits; using keeps it held until
        // Run returns.
        if (!created) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new OverlayForm());
    }
}
