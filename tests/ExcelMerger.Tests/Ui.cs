using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;

// Windows Forms runs on one UI thread at a time here.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelMerger.Tests;

/// <summary>Runs window code on its own STA thread and drives controls the way input would.</summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

    static Ui()
    {
        // Settings and report state go to a scratch folder, not the user's own (Mono reads XDG_DATA_HOME).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Files.NewDir());
        // One UI thread serves every test: Mono marshals posted continuations to the first thread
        // that made a window.
        var thread = new Thread(() => { foreach (Action work in Queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            Queue.Add(() =>
            {
                try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
            });
            done.Wait();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps messages until the condition holds, so awaits on the UI thread can finish.</summary>
    public static void Pump(Func<bool> done, int seconds = 60)
    {
        DateTime until = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done(), "timed out");
    }

    public static void Wait(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);

    public static void Key(Form form, Keys key) => Call(form, "OnKeyDown", new KeyEventArgs(key));

    private static void Call(Control target, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { e });

    public static List<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new List<T> { t } : new List<T>()).Concat(Find<T>(c))).ToList();
}

internal static class Files
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ExcelMergerTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Sheet "数据" with a header and <paramref name="rows"/> rows named prefix-1…, a hidden sheet
    /// holding data, and an empty sheet.
    /// </summary>
    public static string Workbook(string dir, string name, string prefix, int rows)
    {
        string path = Path.Combine(dir, name);
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("数据");
            ws.Cell(1, 1).Value = "编号";
            ws.Cell(1, 2).Value = "数量";
            for (int i = 1; i <= rows; i++)
            {
                ws.Cell(i + 1, 1).Value = prefix + "-" + i;
                ws.Cell(i + 1, 2).Value = i;
            }
            var hidden = wb.AddWorksheet("隐藏");
            hidden.Cell(1, 1).Value = "x";
            hidden.Cell(2, 1).Value = 1;
            hidden.Visibility = XLWorksheetVisibility.Hidden;
            wb.AddWorksheet("空");
            wb.SaveAs(path);
        }
        return path;
    }

    public static string Text(string dir, string name, string content)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }
}
