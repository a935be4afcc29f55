using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoE2BlueprintOverlay.Tests;

// Runs the overlay on an STA thread with a message pump, as Program.Main does, and reads and
// types into the stand-in page the way a person would.
internal static class Ui
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "overlay-tests-" + Process.GetCurrentProcess().Id);
    public static string SettingsPath => Path.Combine(ConfigHome, "PoE2BlueprintOverlay", "settings.json");

    static Ui() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

    // Mono posts every await continuation to the first thread that used Windows Forms, so all
    // tests share one UI thread that lives as long as the process.
    private static readonly BlockingCollection<Action> Work = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var body in work.GetConsumingEnumerable()) body();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    public static void Until(Func<bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 8000, "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int ms)
    {
        var watch = Stopwatch.StartNew();
        Until(() => watch.ElapsedMilliseconds >= ms, "");
    }

    /// <summary>Creates and shows the form as Application.Run does, and waits until Load has hidden it on a loaded page.</summary>
    public static OverlayForm Start()
    {
        var form = new OverlayForm();
        form.Show();
        Until(() => !form.Visible && Address(form) != "", "the checker page");
        return form;
    }

    public static WebView2 View(Form form) => form.Controls.OfType<WebView2>().Single();

    public static string Address(Form form) => View(form).Controls.OfType<TextBox>().Single(t => t.ReadOnly).Text;

    public static List<string> Messages(Form form) => View(form).Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();

    public static void TypeIntoPage(Form form, string json)
    {
        var box = View(form).Controls.OfType<TextBox>().Single(t => !t.ReadOnly);
        box.Text = json;
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
    }

    public static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);
}
