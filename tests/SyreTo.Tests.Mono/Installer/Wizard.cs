/*
 * Lets a test drive a WinForms wizard from the test thread without Application.Run. The form is
 * shown under a WindowsFormsSynchronizationContext. Waits pump queued messages in short sleeps
 * until a condition holds, and fail the test after a timeout. Pages are found by type inside the
 * panel named contentPanel, other controls by a depth-first search.
 */
using System.Windows.Forms;
using SyreTo.Installer.Pages;
using Xunit;

namespace SyreTo.Tests.Mono.Installer;

/// <summary>Drives the installer's WizardForm on the test thread (needs a display: run under xvfb-run).</summary>
internal static class Wizard
{
    public static T Show<T>(T form) where T : Form
    {
        // Installed once per thread so work the form posts back through the context runs when this
        // thread pumps messages.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
    }

    public static void Pump(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done(), "timed out waiting for the wizard");
    }

    public static T WaitFor<T>(Form form) where T : class, IWizardPage
    {
        T? page = null;
        Pump(() => (page = form.Controls.Find("contentPanel", true)[0].Controls.OfType<T>().FirstOrDefault()) != null);
        return page!;
    }

    public static void Next(Form form) => ((Button)form.Controls.Find("buttonNext", true)[0]).PerformClick();

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && (match == null || match(t))) return t;
            var inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null!;
    }
}
