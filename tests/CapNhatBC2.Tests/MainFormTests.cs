/*
 * Drives MainForm on the UI thread. Each tile from ToolInfo.All is clicked in turn. The test
 * checks that the tile's ToolView becomes current, that it sets the header title and that its
 * Status text reaches the status bar. The home button must then remove the tool and leave a single
 * HomeView. Last, a BC2 value is typed into the first tile's tool and the form is closed;
 * Conn.Settings and settings.ini must then both hold that value.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CapNhatBC2.Tests
{
    public class MainFormTests
    {
        static string HeaderTitle(MainForm f) => UiTest.Field<string>(UiTest.Field<Control>(f, "header"), "title");

        [Fact]
        public void Tiles_open_each_tool_home_returns_and_closing_saves_the_tool_settings()
        {
            UiTest.Run(async () =>
            {
                var f = new MainForm();
                f.Show();
                foreach (var t in ToolInfo.All)
                {
                    // Single also proves that each tool has exactly one tile, matched through the
                    // tile's private field t.
                    var tile = UiTest.All<Control>(f).Single(c => c.GetType().Name == "Tile" && UiTest.Field<ToolInfo>(c, "t") == t);
                    UiTest.Click(tile);
                    var view = UiTest.Field<ToolView>(f, "current");
                    Assert.Equal(t.Title, view.Title);
                    Assert.Equal(t.Title, HeaderTitle(f));
                    Assert.Contains(view, UiTest.All<ToolView>(f));
                    view.Status("trạng thái " + t.Id);
                    Assert.Equal("trạng thái " + t.Id, UiTest.Field<ToolStripStatusLabel>(f, "lblStatus").Text);

                    // After going home, current must be null and no ToolView may remain among the
                    // controls.
                    UiTest.Button(f, "Trang chủ").PerformClick();
                    Assert.Null(UiTest.Field<ToolView>(f, "current"));
                    Assert.Single(UiTest.All<HomeView>(f));
                    Assert.Empty(UiTest.All<ToolView>(f));
                    Assert.Equal("Tiện ích GPLX – solveno.vn", HeaderTitle(f));
                }

                // The cast to Bc2Tool means the first tile in the control tree must open that
                // tool.
                UiTest.Click(UiTest.All<Control>(f).First(c => c.GetType().Name == "Tile"));
                var bc2 = (Bc2Tool)UiTest.Field<ToolView>(f, "current");
                UiTest.Field<TextBox>(bc2, "txtBC2").Text = "BC2-LUU-KHI-DONG";
                // Yields to the UI loop once between setting the text and closing the form.
                await Task.Yield();
                f.Close();
            });
            // Checked after Run returns, by which point the form is closed and every window left
            // open has been disposed.
            Assert.Equal("BC2-LUU-KHI-DONG", Conn.Settings.LastBC2);
            Assert.Contains("LastBC2=BC2-LUU-KHI-DONG", File.ReadAllText(Path.Combine(AppSettings.Folder, "settings.ini")));
        }
    }
}
