using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using BasicsWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    /// <summary>
    /// The host form, the input dialogs, the type registry editor and the unit number field, run
    /// as real Windows Forms controls (under Xvfb).
    /// </summary>
    public class WinCtrlTests
    {
        #region FormFromControl
        // The case container adds its menus when the host hands it the main menu strip; it needs
        // File (Exit, Configuration with a separator), Data (Preferences > File management) and
        // Help (Generate license data) and must be told exactly once.
        [Fact]
        public void FormFromControlHandsItsMainMenuStripToTheHostedControlOnce()
        {
            var client = new BaseControl();
            int raised = 0;
            MenuStrip seen = null;
            client.MainMenuStripChanged += (s, e) => { raised++; seen = client.MainMenuStrip; };
            using (var form = new FormFromControl(client))
            {
                Assert.Equal(1, raised);
                Assert.NotNull(seen);
                Assert.Same(form.MainMenuStrip, seen);

                ToolStripItemCollection items = seen.Items;
                var file = items[BaseControl.ToolStripItemIdxFromText("File", items)] as ToolStripMenuItem;
                Assert.True(BaseControl.ToolStripItemIdxFromText("Exit", file.DropDownItems) >= 0);
                var configuration = file.DropDownItems[BaseControl.ToolStripItemIdxFromText("Configuration", file.DropDownItems)] as ToolStripMenuItem;
                int separator = configuration.DropDownItems.SeparatorIndexFromTop(1);
                Assert.InRange(separator + 2, 0, configuration.DropDownItems.Count);

                var data = items[BaseControl.ToolStripItemIdxFromText("Data", items)] as ToolStripMenuItem;
                var preferences = data.DropDownItems[BaseControl.ToolStripItemIdxFromText("Preferences", data.DropDownItems)] as ToolStripMenuItem;
                Assert.True(BaseControl.ToolStripItemIdxFromText("File management", preferences.DropDownItems) >= 0);

                var help = items[BaseControl.ToolStripItemIdxFromText("Help", items)] as ToolStripMenuItem;
                Assert.True(BaseControl.ToolStripItemIdxFromText("Generate license data", help.DropDownItems) + 2 <= help.DropDownItems.Count);
            }
        }

        // The hosted control inserts its items each time a host menu opens; the host rebuilds its
        // own items first, so the inserted ones do not pile up.
        [Fact]
        public void FormFromControlRebuildsItsMenuBeforeTheClientAddsItems()
        {
            var client = new BaseControl();
            using (var form = new FormFromControl(client))
            {
                var file = form.MainMenuStrip.Items[BaseControl.ToolStripItemIdxFromText("File", form.MainMenuStrip.Items)] as ToolStripMenuItem;
                file.DropDownOpening += (s, e) => file.DropDownItems.Insert(0, BaseControl.ToolStripMenuItemNew("Load case"));
                // ShowDropDown raises DropDownOpening through OnDropDownShow.
                MethodInfo opening = file.GetType().GetMethod("OnDropDownShow", BindingFlags.Instance | BindingFlags.NonPublic);
                opening.Invoke(file, new object[] { EventArgs.Empty });
                int count = file.DropDownItems.Count;
                opening.Invoke(file, new object[] { EventArgs.Empty });
                Assert.Equal(count, file.DropDownItems.Count);
                Assert.Equal(1, file.DropDownItems.Cast<ToolStripItem>().Count(ix => ix.Text == "Load case"));
            }
        }

        // Exceptions of a control without a handler end at the host form; a handler on the form
        // takes them instead of the message box.
        [Fact]
        public void ControlExceptionsEndAtTheHostForm()
        {
            var inner = new BaseControl();
            var client = new BaseControl();
            client.Controls_Add(inner);
            using (var form = new FormFromControl(client))
            {
                Exception caught = null;
                form.ExceptionOccurred += (s, ex) => caught = ex;
                inner.ExceptionRequest("inner failed", new InvalidOperationException("cause"));
                Assert.Equal("inner failed", caught.Message);
                Assert.IsType<InvalidOperationException>(caught.InnerException);
            }
            Assert.Throws<Exception>(() => new BaseControl().ExceptionRequest("nobody listens"));
        }
        #endregion FormFromControl

        #region InputDialog
        private static DialogResult ShowAndClick(Form Dialog, Func<Button> Button, Action BeforeClick)
        {
            Dialog.Shown += (s, e) => { BeforeClick(); Button().PerformClick(); };
            return Dialog.ShowDialog();
        }

        [Fact]
        public void InputDialogReturnsTheEditedValueOnOk()
        {
            using (var dlg = new StringInputDialog("old", "Enter a name", "name"))
            {
                bool okRaised = false;
                dlg.InputWinCtrl.ButtonOK_Click += (s, e) => okRaised = true;
                var result = ShowAndClick(dlg, () => dlg.InputWinCtrl.ButtonOK, () => ((dlg.InputWinCtrl.ClientControl as BaseControlLabelled).ClientControl as TextBox).Text = "new");
                Assert.Equal(DialogResult.OK, result);
                Assert.True(okRaised);
                Assert.Equal("new", dlg.StringInput);
            }
        }

        [Fact]
        public void InputDialogReturnsNothingOnCancel()
        {
            using (var dlg = new InputDialog(new TextBox() { Text = "old" }, "Enter a name"))
            {
                bool okRaised = false;
                dlg.InputWinCtrl.ButtonOK_Click += (s, e) => okRaised = true;
                var result = ShowAndClick(dlg, () => dlg.InputWinCtrl.ButtonCancel, () => (dlg.InputWinCtrl.ClientControl as TextBox).Text = "new");
                Assert.Equal(DialogResult.Cancel, result);
                Assert.False(okRaised);
            }
        }
        #endregion InputDialog

        #region TypeLoaderWinCtrl
        public interface ITool { }
        public class ToolA : ITool { }
        public class ToolB : ITool { }
        public class NotATool { }

        [Fact]
        public void TypeLoaderAddsAcceptedTypesRejectsOthersAndResets()
        {
            using (var dlg = new TypeLoaderDialog())
            {
                TypeLoaderWinCtrl tl = dlg.TypeLoaderWinCtrl;
                tl.TypeAcceptor = tx => typeof(ITool).IsAssignableFrom(tx) && !tx.IsInterface;
                tl.Types = TypeLoaderWinCtrl.NamedType.FromTypes(typeof(ToolA));

                Assert.Equal(1, tl.Types_Add(typeof(ToolB), typeof(NotATool), typeof(ToolA)));
                Assert.Equal(new[] { typeof(ToolA), typeof(ToolB) }, tl.Types.Select(ntx => ntx.Type));

                tl.Types_Remove(0);
                Assert.Equal(new[] { typeof(ToolB) }, tl.Types.Select(ntx => ntx.Type));

                // The dialog's Reset button brings back the list the dialog was given.
                MethodInfo click = typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                Button reset = dlg.InputWinCtrl.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(bx => bx.Text == "Reset");
                click.Invoke(reset, new object[] { EventArgs.Empty });
                Assert.Equal(new[] { typeof(ToolA) }, tl.Types.Select(ntx => ntx.Type));
            }
        }

        [Fact]
        public void TypeLoaderAddsTheAcceptedTypesOfAnAssemblyFile()
        {
            var tl = new TypeLoaderWinCtrl() { TypeAcceptor = tx => typeof(ITool).IsAssignableFrom(tx) && !tx.IsInterface };
            int added = tl.Types_AddFromAssembly(typeof(WinCtrlTests).Assembly.Location);
            Assert.Equal(2, added);
            Assert.Equal(new[] { typeof(ToolA), typeof(ToolB) }, tl.Types.Select(ntx => ntx.Type).OrderBy(tx => tx.Name));
        }
        #endregion TypeLoaderWinCtrl

        #region UnitNumberWinCtrl
        // With a quantity (UnitId) the field shows and parses in the unit system's cast, which
        // needs Basics.Unit and so refuses without a licence (see LicenceTests); a number without
        // quantity runs here.
        [Fact]
        public void UnitNumberWithoutQuantityShowsParsesAndKeepsTheRange()
        {
            var un = new UnitNumberWinCtrl() { ValueRange = new Basics.RangeScalar(0, 10) };
            un.Value = 3.25;
            Assert.Equal(3.25.ToString("G"), un.TextBox.Text);

            int entered = 0;
            un.ValueEntered += (s, e) => entered++;
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            un.TextBox.Text = 2.5.ToString("G");
            keyDown.Invoke(un.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(2.5, un.Value);
            Assert.Equal(1, entered);

            un.TextBox.Text = 42.ToString();
            keyDown.Invoke(un.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(10.0, un.Value);

            // Text that is no number leaves the value and restores the field.
            un.TextBox.Text = "abc";
            keyDown.Invoke(un.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(10.0, un.Value);
            Assert.Equal(10.0.ToString("G"), un.TextBox.Text);
        }
        #endregion UnitNumberWinCtrl

        #region Property grids
        public class Scanner
        {
            [System.ComponentModel.DisplayName("Product name")]
            public string ProductName { get; set; } = "S1";
            public int FrameWidth { get; set; } = 100;
            public string Serial => "X" + FrameWidth;
            [System.ComponentModel.Browsable(false)]
            public int Hidden { get; set; }
        }

        // The editors of the scanner and case data show one row a property (display names,
        // no Browsable(false) ones), write an edited text into the object and refuse text the
        // property's type cannot take.
        [Fact]
        public void PropertyGridShowsPropertiesAndWritesEditsIntoTheObject()
        {
            var pg = new PropertyGridWinCtrl(new ControlArrayWinCtrl(Orientation.Horizontal));
            var s = new Scanner();
            pg.PropertyObjAssign(typeof(Scanner), s);
            Assert.Equal(new[] { "ProductName", "FrameWidth", "Serial" }, pg.PropertyNames);
            Assert.Equal(new[] { false, false, true }, pg.PropertyReadOnly);
            DataGridView dgv = pg.DataGridView;
            Assert.Equal("Product name", dgv.Rows[0].Cells[pg.PropertyNameColumnIndex].Value);
            Assert.Equal("100", dgv.Rows[1].Cells[pg.PropertyValueColumnIndex].Value);

            int changed = 0;
            pg.PropertyValueChanged += (o, e) => changed++;
            dgv.Rows[pg.PropertyRowIndex("FrameWidth")].Cells[pg.PropertyValueColumnIndex].Value = "250";
            Assert.Equal(250, s.FrameWidth);
            Assert.Equal(1, changed);

            Exception refused = null;
            pg.ExceptionOccurred += (o, ex) => refused = ex;
            dgv.Rows[pg.PropertyRowIndex("FrameWidth")].Cells[pg.PropertyValueColumnIndex].Value = "wide";
            Assert.Equal(250, s.FrameWidth);
            Assert.NotNull(refused);
            Assert.Equal("250", dgv.Rows[1].Cells[pg.PropertyValueColumnIndex].Value);
        }

        // The list editors show one row an object, columns found by display name, and hand out the
        // selected rows' objects as an array of the element type.
        [Fact]
        public void PropertyArrayGridListsObjectsAndReturnsTheSelectedOnesTyped()
        {
            var pag = new PropertyArrayGridWinCtrl(null);
            var a = new[] { new Scanner() { ProductName = "A" }, new Scanner() { ProductName = "B" }, new Scanner() { ProductName = "C" } };
            pag.PropertyObjArrayAssign(typeof(Scanner), a);
            DataGridView dgv = pag.DataGridView;
            Assert.Equal(3, dgv.Rows.Count);
            Assert.Equal("B", dgv.Rows[1].Cells["Product name"].Value);
            Assert.Equal("1", dgv.Rows[0].Cells[pag.CounterColumnIndex].Value);
            dgv.Rows[2].Cells[1].Selected = true;
            dgv.Rows[0].Cells[1].Selected = true;
            Scanner[] selected = pag.PropertyObjRowSelected as Scanner[];
            Assert.NotNull(selected);
            Assert.Equal(new[] { "A", "C" }, selected.Select(sx => sx.ProductName));

            pag.PropertyObjArray = (Basics.ArrayReadOnlyScalar<Scanner>)new[] { a[1] };
            Assert.Equal(1, dgv.Rows.Count);
        }
        #endregion Property grids
    }
}
