/*
 * A base form for picking one item of type T from a grid, with optional filter text boxes above
 * it, one per column name. A subclass calls SetFilterColumns, which builds the boxes, fetches the
 * list through the getData delegate and binds it to the grid via bindingSource. Typing in a box
 * updates the shared filterColumns dictionary and calls the subclass's FilterChanged, and moving
 * the current row calls UpdateDisplay and raises selectionChangedEvent. Every key press, and each
 * double-click as a synthetic Return, goes through HandleKeydownProxy, which lets the subclass act
 * first, then records a selection, raises selectionMadeEvent and may close the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;


namespace Solvatec.Data
{
    public abstract class BaseSelector<T> : Form
    {
        #region Private Methods
        private System.ComponentModel.IContainer components = null;
        private DataGridView dgvData;
        private Label lblSelected;
        #endregion

        #region Protected Methods
        /// <summary>
        /// Called once, in SetFilterColumns, with filterColumns; the list it returns becomes the
        /// grid's data.
        /// </summary>
        protected GetData<T> getData;
        /// <summary>
        /// Receives the row that just became current, or default(T) when the list has no current
        /// row.
        /// </summary>
        protected abstract void UpdateDisplay(T currentItem);
        /// <summary>
        /// Receives the shared filterColumns dictionary after a filter box changes or when a key
        /// handler sets ReloadData; refetching and rebinding are left to the subclass.
        /// </summary>
        protected abstract void FilterChanged(Dictionary<string, string> filter);
        /// <summary>
        /// Sees each key press before the default handling; setting Handled makes the returned
        /// value the selection, and setting ReloadData triggers FilterChanged afterwards.
        /// </summary>
        protected abstract T HandleKeydown(object sender, ExtendedKeyEventArgs e);
        #endregion

        /// <summary>
        /// Last item passed to selectionMadeEvent, read through SelectedItem; it stays default(T)
        /// until a selection is made.
        /// </summary>
        private T currentItem;
        /// <summary>
        /// When true, the form closes after a selection or on Return or Escape.
        /// </summary>
        protected bool autoClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvData = new System.Windows.Forms.DataGridView();
            this.lblSelected = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvData)).BeginInit();
            this.SuspendLayout();
            // 
            // dgvData
            // 
            this.dgvData.AllowUserToAddRows = false;
            this.dgvData.AllowUserToDeleteRows = false;
            this.dgvData.AllowUserToOrderColumns = true;
            this.dgvData.AllowUserToResizeRows = false;
            this.dgvData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvData.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells;
            this.dgvData.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvData.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgvData.Location = new System.Drawing.Point(12, 38);
            this.dgvData.MultiSelect = false;
            this.dgvData.Name = "dgvData";
            this.dgvData.ReadOnly = true;
            this.dgvData.RowHeadersVisible = false;
            this.dgvData.RowTemplate.Height = 19;
            this.dgvData.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvData.Size = new System.Drawing.Size(568, 393);
            this.dgvData.TabIndex = 2000;
            this.dgvData.DoubleClick += new EventHandler(dgvData_DoubleClick);
            this.dgvData.CurrentCellChanged += new EventHandler(dgvData_CurrentCellChanged);
            // 
            // lblSelected
            // 
            this.lblSelected.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSelected.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.lblSelected.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lblSelected.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSelected.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.lblSelected.Location = new System.Drawing.Point(12, 434);
            this.lblSelected.Name = "lblSelected";
            this.lblSelected.Size = new System.Drawing.Size(568, 13);
            this.lblSelected.TabIndex = 2;
            // 
            // BaseSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(592, 456);
            this.Controls.Add(this.lblSelected);
            this.Controls.Add(this.dgvData);
            this.KeyPreview = true;
            this.Name = "BaseSelector";
            this.Text = "BaseSelector";
            this.Load += new System.EventHandler(this.BaseSelector_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BaseSelector_FormClosing);
            this.Resize += new System.EventHandler(this.BaseSelector_Resize);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.BaseSelector_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.dgvData)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        #region Protected Methods/variables
        /// <summary>
        /// Exposes the designer-created grid to subclasses.
        /// </summary>
        protected DataGridView grid
        {
            get
            {
                return dgvData;
            }
            set
            {
                dgvData = value;
            }
        }
        /// <summary>
        /// Sits between data and the grid, so position changes made by the key handler and by the
        /// grid stay in step.
        /// </summary>
        protected BindingSource bindingSource = new BindingSource();
        /// <summary>
        /// Maps each filter column name to its box's current text; keys are added only by
        /// SetFilterColumns.
        /// </summary>
        protected Dictionary<string, string> filterColumns = new Dictionary<string, string>();
        protected IList<T> data = new List<T>();
        #endregion

        #region Constructor

        private BaseSelector()
        {
            // Hides Default Constructor
        }


        /// <summary>
        /// Builds the controls; no data is loaded until the subclass calls SetFilterColumns.
        /// </summary>
        protected BaseSelector(GetData<T> getData, bool autoclose, string title)
        {
            InitializeComponent();

            this.getData = getData;
            this.Text = title;
            autoClose = autoclose;
        }

        #endregion

        #region Events
        /// <summary>
        /// Raised only through OnCustomEvent.
        /// </summary>
        public event SelectorCustomEventHandler customEvent;

        public event SelectionMadeEventHandler<T> selectionMadeEvent;

        public event SelectionChangedEventHandler<T> selectionChangedEvent;
        #endregion

        #region Events Methods
        /// <summary>
        /// Each raiser checks for null because an event with no subscribers is null.
        /// </summary>
        protected virtual void OnCustomEvent(CustomEventArgs e)
        {
            if (customEvent != null)
            {
                customEvent(this, e);
            }
        }

        protected virtual void OnSelectionMade(SelectionMadeEventArgs<T> e)
        {
            if (selectionMadeEvent != null)
            {
                selectionMadeEvent(this, e);
            }
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs<T> e)
        {
            if (selectionChangedEvent != null)
            {
                selectionChangedEvent(this, e);
            }
        }
        #endregion

        #region Form Events

        /// <summary>
        /// The subclass must call this once, since it is what loads the data. A second call with a
        /// column name already present throws because filterColumns.Add rejects existing keys; a
        /// null or empty list gives no boxes.
        /// </summary>
        protected void SetFilterColumns(IList<string> columns)
        {
            if (columns != null && columns.Count > 0)
            {
                TextBox tb;
                // Splits the grid width among the boxes with 6-pixel gaps: for width 568 and 3
                // columns, (568 - 12) / 3 = 185, so boxes start at x = 12, 203 and 394.
                int width = (dgvData.Width - ((columns.Count - 1) * 6)) / columns.Count;
                int left = 12;
                TextBox firstTB = null;
                for (int i = 0; i < columns.Count; i++)
                {
                    tb = new TextBox();
                    // The name carries the column name; txtSearch_TextChanged strips the prefix to
                    // find the dictionary key.
                    tb.Name = "searchFor_" + columns[i];
                    tb.Location = new System.Drawing.Point(left, 12);
                    tb.Size = new System.Drawing.Size(width, 20);
                    tb.Visible = true;
                    tb.Text = "";
                    tb.TabIndex = i;
                    // The index kept in Tag lets BaseSelector_Resize place the box again.
                    tb.Tag = i.ToString();
                    Controls.Add(tb);
                    tb.TextChanged += new EventHandler(txtSearch_TextChanged);
                    left += width + 6;

                    filterColumns.Add(columns[i], "");
                    if (i == 0)
                    {
                        firstTB = tb;
                    }
                }

                // Boxes take tab indexes 0 to n-1, so the grid and label follow them.
                dgvData.TabIndex = filterColumns.Count;
                lblSelected.TabIndex = filterColumns.Count + 1;
                // firstTB is always set here because this branch needs at least one column.
                firstTB.Focus();
            }
            else
            {
                dgvData.Focus();
                // With no filter boxes the grid moves up into their 26-pixel row: Top 38 becomes
                // 12 and height 393 becomes 419.
                dgvData.Top -= 26;
                dgvData.Height += 26;
            }

            // Every filter value is an empty string on this first fetch.
            data = getData(filterColumns);
            bindingSource.DataSource = data;

            dgvData.AutoGenerateColumns = true;

            dgvData.DefaultCellStyle.SelectionBackColor = Color.Empty;

            dgvData.DataSource = bindingSource;
        }

        protected string DisplayLabel
        {
            get
            {
                return lblSelected.Text;
            }
            set
            {
                lblSelected.Text = value;
            }
        }

        /// <summary>
        /// Shared path for key presses and double-clicks, in a fixed order: the subclass runs
        /// first, then the default Return selection, then selectionMadeEvent, then any reload, and
        /// closing comes last. For example, an unhandled Return on current row X stores X, raises
        /// the event with X and, with autoClose, closes the form.
        /// </summary>
        private void HandleKeydownProxy(object sender, KeyEventArgs e)
        {
            ExtendedKeyEventArgs extEvent = new ExtendedKeyEventArgs(e.KeyData);

            extEvent.ReloadData = false;
            extEvent.Handled = false;

            T selection = HandleKeydown(sender, extEvent);
            // A subclass marks its own selection by setting Handled, and the value it returned is
            // then used.
            bool selectionMade = extEvent.Handled;

            // Return not handled by the subclass selects the current row; an empty list selects
            // nothing.
            if (extEvent.KeyCode == Keys.Return && !extEvent.Handled && bindingSource.Current != null)
            {
                selection = (T)bindingSource.Current;
                selectionMade = true;
            }

            if (selectionMade)
            {
                currentItem = selection;
                OnSelectionMade(new SelectionMadeEventArgs<T>(selection));
            }
            // FilterChanged runs after the selection event, with the dictionary as it stands.
            if (extEvent.ReloadData)
            {
                FilterChanged(filterColumns);
            }


            if (autoClose)
            {
                // Return and Escape close even when nothing was selected, as with Return on an
                // empty list.
                if (selectionMade || e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape)
                {
                    this.Close();
                }
            }
        }

        protected void txtSearch_TextChanged(object sender, EventArgs e)
        {
            TextBox txt = (TextBox)sender;
            // Only this box's entry changes, but FilterChanged gets the whole dictionary, so
            // several boxes filter together.
            filterColumns[txt.Name.Replace("searchFor_", "")] = txt.Text;
            FilterChanged(filterColumns);
        }

        private void dgvData_CurrentCellChanged(object sender, System.EventArgs e)
        {
            // This local shadows the field, so moving the highlighted row never changes
            // SelectedItem.
            T currentItem;
            if (bindingSource.Current == null)
            {
                currentItem = default(T);
            }
            else
            {
                currentItem = (T)bindingSource.Current;
            }

            UpdateDisplay(currentItem);

            OnSelectionChanged(new SelectionChangedEventArgs<T>(currentItem));

        }
        /// <summary>
        /// Double-click follows the Return path, so it selects the current row unless HandleKeydown
        /// handles Return.
        /// </summary>
        private void dgvData_DoubleClick(object sender, EventArgs e)
        {
            HandleKeydownProxy(dgvData, new KeyEventArgs(Keys.Return));
        }

        private void BaseSelector_Resize(object sender, System.EventArgs e)
        {
            // With no boxes there is nothing to lay out, and returning also avoids dividing by
            // zero below.
            if (filterColumns.Count < 1)
            {
                return;
            }
            // Same formula as SetFilterColumns, so the boxes keep their order and gaps as the
            // anchored grid's width changes.
            int width = (dgvData.Width - ((filterColumns.Count - 1) * 6)) / filterColumns.Count;

            foreach (Control control in Controls)
            {
                TextBox txt = control as TextBox;
                if (txt != null && txt.Name.StartsWith("searchFor_"))
                {
                    int location = Convert.ToInt32(txt.Tag);
                    control.Left = 12 + ((width + 6) * location);
                    control.Width = width;
                }
            }
        }

        private void BaseSelector_Load(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// KeyPreview lets the form see keys before the focused control. While a filter box has
        /// focus, the navigation keys move the BindingSource position, which the bound grid
        /// follows; when the grid has focus, it moves by itself. Every key then goes to
        /// HandleKeydownProxy.
        /// </summary>
        private void BaseSelector_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up && !dgvData.Focused)
            {
                bindingSource.MovePrevious();
            }
            else if (e.KeyCode == Keys.Down && !dgvData.Focused)
            {
                bindingSource.MoveNext();
            }
            else if (e.KeyCode == Keys.Home && !dgvData.Focused)
            {
                bindingSource.MoveFirst();
            }
            else if (e.KeyCode == Keys.End && !dgvData.Focused)
            {
                bindingSource.MoveLast();
            }
            HandleKeydownProxy(sender, e);
        }

        /// <summary>
        /// The last selection made, not the highlighted row.
        /// </summary>
        public T SelectedItem
        {
            get
            {
                return currentItem;
            }
        }
        private void BaseSelector_FormClosing(object sender, FormClosingEventArgs e)
        {
        }
        #endregion
    }
}
