using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Drives the program's windows from a test: finds controls and pumps messages.</summary>
internal static class TestUi
{
    public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            T found = child as T;
            if (found != null && match(found)) return found;
            found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Pumps messages until done, failing after 20 s.</summary>
    public static void Wait(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
            Pump(20);
        }
    }

    public static void Pump(int milliseconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(5); } while (clock.ElapsedMilliseconds < milliseconds);
    }

    /// <summary>
    /// Calls show, which opens a modal window, while a timer hands every open window to act until
    /// act reports that it closed one.
    /// </summary>
    public static void WhileOpen(Action show, Func<Form, bool> act)
    {
        using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Visible && act(form)) { timer.Stop(); return; }
                }
            };
            timer.Start();
            show();
        }
    }
}
