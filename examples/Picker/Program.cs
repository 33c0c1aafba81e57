/*
 * Sets up a throwaway SQLite table of five products, opens a pick-list form over it, and prints
 * the chosen product to the console once the form closes. Main fills the table through ProductDAO,
 * then hands the DAO's Find method to ProductSelector as its data delegate, so each FilterChanged
 * call queries the file with the current filter values and rebinds the list. Find turns the Name
 * and Category entries, the same names given to SetFilterColumns, into LIKE patterns. The DAO
 * stays open for the form's whole run because Application.Run sits inside its using block.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using Solvatec.Data;
using Solvatec.Data.DAO;

namespace Picker
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
    }

    // The program's own DAO over a small SQLite file.
    public class ProductDAO : AbstractLiteConnectionDAO
    {
        public ProductDAO(string file) : base("Data Source=" + file) { }

        public IList<Product> Find(Dictionary<string, string> filters)
        {
            string name, category;
            // A missing key leaves the value null, and string concatenation treats null as empty,
            // so the pattern becomes "%%" and that filter matches every non-null value; e.g. a
            // filter with only Name "ol" gives "%ol%" for Name and "%%" for Category.
            filters.TryGetValue("Name", out name);
            filters.TryGetValue("Category", out category);
            return BusinessObjectDAO<Product>.GetBusinessObjects(ExecuteReader(
                "SELECT Id, Name, Category FROM Product WHERE Name LIKE @name AND Category LIKE @category ORDER BY Name",
                new List<SQLiteParameter>
                {
                    new SQLiteParameter("@name", "%" + name + "%"),
                    new SQLiteParameter("@category", "%" + category + "%")
                }));
        }
    }

    // The program's pick-list: two filter boxes, the label shows the highlighted row.
    public class ProductSelector : BaseSelector<Product>
    {
        public ProductSelector(GetData<Product> getData) : base(getData, true, "Pick a product")
        {
            SetFilterColumns(new List<string> { "Name", "Category" });
        }

        protected override void FilterChanged(Dictionary<string, string> filter)
        {
            data = getData(filter);
            bindingSource.DataSource = data;
        }

        protected override void UpdateDisplay(Product currentItem)
        {
            DisplayLabel = currentItem == null ? "" : currentItem.Name + " (" + currentItem.Category + ")";
        }

        protected override Product HandleKeydown(object sender, ExtendedKeyEventArgs e)
        {
            return null;
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            string file = Path.Combine(Path.GetTempPath(), "picker-example.db");
            // File.Delete does nothing when the file is absent; deleting first lets each run's
            // CREATE TABLE succeed on a fresh empty database.
            File.Delete(file);
            using (ProductDAO dao = new ProductDAO(file))
            {
                dao.ExecuteNonQuery("CREATE TABLE Product (Id INTEGER PRIMARY KEY, Name TEXT, Category TEXT)");
                dao.ExecuteNonQuery("INSERT INTO Product (Name, Category) VALUES ('Bolt', 'Hardware'), ('Nut', 'Hardware'), " +
                                    "('Hammer', 'Tools'), ('Saw', 'Tools'), ('Glue', 'Supplies')");

                ProductSelector selector = new ProductSelector(dao.Find);
                Application.Run(selector);
                Console.WriteLine(selector.SelectedItem == null
                    ? "No product was chosen."
                    : "Chosen: " + selector.SelectedItem.Id + " " + selector.SelectedItem.Name + " (" + selector.SelectedItem.Category + ")");
            }
        }
    }
}
