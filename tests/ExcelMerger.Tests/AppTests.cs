/*
 * Two UI tests. The first runs SelfTest.Run and expects LastExitCode to stay 0. The second builds
 * a MainForm, clicks the third NavButton, and checks that Work switches to BySheetName mode, the
 * caption title changes and the active state moves. It then checks that the fourth NavButton shows
 * the about title and that the second IconButton toggles the window between maximised and normal.
 */
using System.Linq;
using System.Windows.Forms;
using ExcelMerger.App;
using ExcelMerger.Controls;
using ExcelMerger.Core;
using ExcelMerger.Forms;
using Xunit;

namespace ExcelMerger.Tests;

public class AppTests
{
    [Fact]
    public void SelfCheckPasses()
    {
        Ui.Run(SelfTest.Run);
        Assert.Equal(0, SelfTest.LastExitCode);
    }

    [Fact]
    public void WindowButtonsAndNavItemsDriveTheShell()
    {
        Ui.Run(() =>
        {
            using (var form = new MainForm())
            {
                // Reading Handle forces the window handle to be created, so the controls exist
                // before they are searched and clicked.
                _ = form.Handle;
                var navs = Ui.Find<NavButton>(form);
                var caption = Ui.Find<CaptionBar>(form).Single();
                Assert.Equal("合成单张Sheet表", caption.PageTitle);

                Ui.Click(navs[2]);
                Assert.Equal(MergeMode.BySheetName, form.Work.Mode);
                Assert.Equal("合并同名Sheet表", caption.PageTitle);
                Assert.True(navs[2].Active);
                Assert.False(navs[0].Active);
                Ui.Click(navs[3]);
                Assert.Equal("关于", caption.PageTitle);

                // Mono sends no resize for a window that is not shown, so only the state is checked,
                // not the icon that OnResize swaps.
                var max = Ui.Find<IconButton>(form)[1];
                Ui.Click(max);
                Assert.Equal(FormWindowState.Maximized, form.WindowState);
                Ui.Click(max);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
        });
    }
}
