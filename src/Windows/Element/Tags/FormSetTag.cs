/*
 * Dialog for choosing a bird species for a tag, returning its code in BirdCode. Species must be
 * set before the form loads, because loading fills m_birds with the display name of every entry in
 * Species.Birds. The filter box rebinds the list to matching names, and Up/Down in the filter box
 * move the list selection. OK or a double-click maps the selected display name back to a code and
 * closes with DialogResult.OK.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Forms;
using Util;
using Cache;
using Tag;

namespace VisualSpectrumView
{
    public partial class FormSetTag : Form
    {
        public string BirdCode { get; set; }
        public bool IsNewTag { get; set; }

        public BirdDatabase.BirdDb Species { get; set; }
        /// <summary>
        /// Always holds the full, unfiltered name list; filtering binds a separate list, so
        /// clearing the filter can rebind this one.
        /// </summary>
        public Collection<string> m_birds = new Collection<string>();
        
        public FormSetTag()
        {
            InitializeComponent();
            txtFilter.KeyDown += txtFilter_KeyDown;
        }

        private void txtFilter_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) {
                // Focus moves to the list so later keystrokes go to it; from no selection (-1),
                // Down selects item 0.
                if (listBoxBirds.Items.Count > 1) {
                    listBoxBirds.Focus();

                    if (e.KeyCode == Keys.Up) {
                        if (listBoxBirds.SelectedIndex > 0) {
                            listBoxBirds.SelectedIndex--;
                        }
                    } else if (e.KeyCode == Keys.Down) {
                        if (listBoxBirds.SelectedIndex < (listBoxBirds.Items.Count-1)) {
                            listBoxBirds.SelectedIndex++;
                        }
                    }
                }
            }
        }
        private void FormSetTag_Load(object sender, EventArgs e)
        {
            try
            {
                bool found = false;
                string sCurSel = null;
                foreach (BirdDatabase.BirdInfo b in Species.Birds)
                {
                    // When editing, this finds the entry to preselect; if several entries share
                    // the code, the last one wins.
                    if ((!IsNewTag) && (BirdCode == b.Code))
                    {
                        found = true;
                        sCurSel = b.DisplayName();
                    }
                    this.m_birds.Add(b.DisplayName());
                }
                this.listBoxBirds.DataSource = this.m_birds;
                // Binding a DataSource selects the first item by default, so the selection is
                // cleared when no match was found.
                if (found)
                    listBoxBirds.SelectedItem = sCurSel;
                else
                    listBoxBirds.SelectedItem = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't load the bird list: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Attached even when loading failed, so double-clicks on an empty list do nothing.
            listBoxBirds.MouseDoubleClick += listBoxBirds_MouseDoubleClick;
        }

        private void listBoxBirds_MouseDoubleClick(object sender, MouseEventArgs e)
        {   // double click select and close form
            if(listBoxBirds.SelectedIndex >= 0) {
                ApplySelectAndCloseForm();
            }
        }

        private void ApplySelectAndCloseForm() { 
            this.DialogResult = DialogResult.OK;
            // With nothing selected, the dialog still returns OK and BirdCode keeps its previous
            // value.
            if (listBoxBirds.SelectedIndex >= 0)
            {
                string sSel = (string)listBoxBirds.SelectedItem;
                // Reverse lookup by display name; if display names repeat, the first matching
                // entry's code is used.
                foreach (BirdDatabase.BirdInfo b in Species.Birds)
                    if (sSel == b.DisplayName())
                    {
                        BirdCode = b.Code;
                        break;
                    }
            }
            this.Close();        
        }
        private void butOk_Click(object sender, EventArgs e)
        {
            ApplySelectAndCloseForm();            
        }

        private void listBoxBirds_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Matches when the first or second hyphen-separated part starts with the filter; for
        /// example, "robin - turdus" with filter "tur" splits into "robin " and " turdus", and the
        /// second part matches.
        /// </summary>
        private bool filter_function(string item, string filter) 
        {
            string[] parts = item.Split(new char[] { '-' });
            return parts[0].Trim().StartsWith(filter) || (parts.Length>1 && parts[1].Trim().StartsWith(filter));
        }

        private void txtFilter_TextChanged(object sender, EventArgs e)
        {
            // The caller lowercases both the item and the filter, so matching ignores case; an
            // empty filter restores the full list.
            string sFilter = txtFilter.Text.Trim().ToLower();
            if (sFilter.Length == 0)
            {
                this.listBoxBirds.DataSource = this.m_birds;
            }
            else
            {
                var filtered = from m in this.m_birds
                            where filter_function(m.ToLower(), sFilter)
                            select m;

                this.listBoxBirds.DataSource = filtered.ToList();
            }
        }
    }
}
