/*
 * WinForms tests drive BaseSelector through ProductSelector, a subclass that serves three fixed
 * products. The subclass counts loads, logs every filter it receives and narrows rows by the Name
 * value. Open builds and shows the form, pumps messages and focuses the first filter box. Press
 * then feeds a key-down message to the form's key preview, so keys take the same path as keys
 * typed in that box. Handlers collect the items from the selection-made and selection-changed
 * events into two lists for the assertions. The tests cover filter box creation and layout,
 * selection by arrow keys, Return, End and double-click, a key the subclass handles, Escape with
 * auto-close, and layout without filter columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Solvatec.Data.Tests
{
    // A caller's pick-list over an in-memory list, recording what the base asks of it.
    public class ProductSelector : BaseSelector<Product>
    {
        /// <summary>
        /// The row order fixes what the keys reach: Down from Bolt lands on Nut, End lands on Saw,
        /// and HandleKeydown returns Rows[2], which is Saw.
        /// </summary>
        public readonly List<Product> Rows = new List<Product>
        {
            new Product { Id = 1, Name = "Bolt" }, new Product { Id = 2, Name = "Nut" }, new Product { Id = 3, Name = "Saw" }
        };
        /// <summary>
        /// Holds one entry per FilterChanged call, as Key=Value pairs joined by commas in
        /// dictionary order, for example "Name=,Category=t".
        /// </summary>
        public readonly List<string> Filters = new List<string>();
        /// <summary>
        /// Counts calls to getData, so the tests can check how often the base fetches rows.
        /// </summary>
        public int Loads;
        /// <summary>
        /// Only this key is claimed by HandleKeydown; any other key returns null.
        /// </summary>
        public Keys HandledKey = Keys.F2;

        public ProductSelector(bool autoClose, params string[] columns) : base(null, autoClose, "Products")
        {
            // The anonymous delegate ignores its arguments and returns the same list on every
            // call, bumping Loads each time.
            getData = delegate { Loads++; return Rows; };
            SetFilterColumns(columns);
        }

        public DataGridView Grid { get { return grid; } }

        public string Label { get { return DisplayLabel; } }

        // A key pressed in the focused box: the box hands it to the form's key preview.
        public void Press(Keys key)
        {
            // 0x100 is WM_KEYDOWN, with the key code carried in wParam and lParam left zero.
            // ActiveControl must be non-null, which Open ensures by focusing a box.
            Message m = Message.Create(ActiveControl.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
            ProcessKeyPreview(ref m);
        }

        protected override void FilterChanged(Dictionary<string, string> filter)
        {
            Filters.Add(string.Join(",", filter.Select(f => f.Key + "=" + f.Value)));
            string name;
            // A missing Name key leaves name null, and ?? turns it into "", which every name
            // contains, so all rows pass.
            filter.TryGetValue("Name", out name);
            bindingSource.DataSource = Rows.Where(r => r.Name.Contains(name ?? "")).ToList();
        }

        protected override void UpdateDisplay(Product currentItem)
        {
            // A null current item, as when the filter leaves no rows, blanks the label.
            DisplayLabel = currentItem == null ? "" : currentItem.Name;
        }

        protected override Product HandleKeydown(object sender, ExtendedKeyEventArgs e)
        {
            if (e.KeyCode != HandledKey)
            {
                return null;
            }
            e.Handled = true;
            e.ReloadData = true;
            // Returning a product instead of null makes the base treat it as chosen, as
            // HandledKeySelectsAndReloads checks with Saw.
            return Rows[2];
        }
    }

    public class SelectorTests : IDisposable
    {
        /// <summary>
        /// Created by Open or directly by a test; Dispose disposes it, so each test must assign it.
        /// </summary>
        private ProductSelector selector;
        private readonly List<Product> made = new List<Product>();
        private readonly List<Product> changed = new List<Product>();

        private void Open(bool autoClose, params string[] columns)
        {
            selector = new ProductSelector(autoClose, columns);
            selector.selectionMadeEvent += new SelectionMadeEventHandler<Product>((s, e) => made.Add(e.Selection));
            selector.selectionChangedEvent += new SelectionChangedEventHandler<Product>((s, e) => changed.Add(e.Selection));
            selector.Show();
            // DoEvents lets the shown form work through pending messages before a box is focused.
            Application.DoEvents();
            Box(columns[0]).Focus();
        }

        private TextBox Box(string column)
        {
            // Filter boxes are looked up by the name "searchFor_" plus the column among the form's
            // direct child controls.
            return (TextBox)selector.Controls["searchFor_" + column];
        }

        public void Dispose()
        {
            selector.Dispose();
        }

        [Fact]
        public void FilterBoxesLoadOnceAndTypingReFilters()
        {
            Open(false, "Name", "Category");
            Assert.NotNull(Box("Name"));
            Assert.NotNull(Box("Category"));
            Assert.Equal(1, selector.Loads);
            Assert.Equal(3, selector.Grid.Rows.Count);

            Box("Category").Text = "t";
            // Setting Text re-runs the filter; Name has no text yet, so it is logged with an empty
            // value.
            Assert.Equal("Name=,Category=t", selector.Filters.Last());

            int width = Box("Name").Width;
            selector.Width += 100;
            // Growing the form by 100 px with two boxes widens each box by 50, and the second box
            // still starts 6 px after the first ends.
            Assert.Equal(width + 50, Box("Name").Width);
            Assert.Equal(Box("Name").Right + 6, Box("Category").Left);
        }

        [Fact]
        public void ArrowsMoveTheRowAndReturnSelectsIt()
        {
            Open(false, "Name");
            selector.Press(Keys.Down);
            Assert.Equal("Nut", changed.Last().Name);
            Assert.Equal("Nut", selector.Label);

            selector.Press(Keys.Return);
            Assert.Equal("Nut", made.Single().Name);
            Assert.Equal("Nut", selector.SelectedItem.Name);

            selector.Press(Keys.End);
            // OnDoubleClick is protected, so reflection raises the grid's double-click the way a
            // user's click would.
            MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
            doubleClick.Invoke(selector.Grid, new object[] { EventArgs.Empty });
            Assert.Equal("Saw", selector.SelectedItem.Name);
            // With autoClose false the form stays open after a selection.
            Assert.True(selector.Visible);

            // With every row filtered out, Return and a double-click choose nothing.
            Box("Name").Text = "zzz";
            selector.Press(Keys.Return);
            doubleClick.Invoke(selector.Grid, new object[] { EventArgs.Empty });
            // Only Nut from Return and Saw from the double-click were made; the empty grid adds
            // nothing and keeps Saw selected.
            Assert.Equal(2, made.Count);
            Assert.Equal("Saw", selector.SelectedItem.Name);
        }

        [Fact]
        public void HandledKeySelectsAndReloads()
        {
            Open(false, "Name");
            selector.Press(Keys.F2);
            Assert.Equal("Saw", made.Single().Name);
            Assert.Equal("Saw", selector.SelectedItem.Name);
            // A single FilterChanged call in total, with Name empty, even after the key asked for
            // a reload.
            Assert.Equal("Name=", selector.Filters.Single());
        }

        [Fact]
        public void AutoCloseClosesOnEscapeWithNoSelection()
        {
            Open(true, "Name");
            // With autoClose true, Escape hides the form and chooses nothing.
            selector.Press(Keys.Escape);
            Assert.False(selector.Visible);
            Assert.Empty(made);
            Assert.Null(selector.SelectedItem);
        }

        [Fact]
        public void WithoutFilterColumnsTheGridTakesTheirSpace()
        {
            selector = new ProductSelector(false);
            using (ProductSelector withBoxes = new ProductSelector(false, "Name"))
            {
                // Without filter boxes the grid starts 26 px higher but ends at the same bottom,
                // so it is 26 px taller.
                Assert.Equal(withBoxes.Grid.Top - 26, selector.Grid.Top);
                Assert.Equal(withBoxes.Grid.Bottom, selector.Grid.Bottom);
            }
            // The data still loads exactly once when there are no filter columns.
            Assert.Equal(1, selector.Loads);
        }
    }
}
