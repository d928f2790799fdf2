/*
 * Edits the font mapping held in MappingImpl's static state and shows it as one list drawn from
 * three sources: saved mappings, pending changes and fonts found in an opened document. Each edit
 * button calls MappingImpl, then FillList rebuilds every row, so rows are never updated in place.
 * Save and form closing both go through AskToSave, which shows the Alert dialog, stores its submit
 * choice and publishes on Yes. Closing is cancelled only when there is pending work and the user
 * picks Cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FontMappingEditor
{
    /// <summary>
    /// Main window: lists the mappings of FontMapping.config, edits them as pending changes and saves
    /// them after the Alert dialog confirms.
    /// </summary>
    public partial class FontMappingTool : Form
    {
        /// <summary>
        /// A relative name, so it resolves against the process's current directory at the moment of
        /// each call.
        /// </summary>
        private const string ConfigFile = "FontMapping.config";

        /// <summary>
        /// Fonts read from a preview document, listed when not mapped yet.
        /// </summary>
        private List<FontProperties> documentFonts = new List<FontProperties>();

        public FontMappingTool()
        {
            InitializeComponent();
            // Filled once, before the first FillList; the selection handler relies on it to turn a
            // replacement name into an index.
            comboBox_Replacement.Items.AddRange(MappingImpl.SupportedFonts);
            FillList();
        }

        private void FillList()
        {
            // Rows are rebuilt from scratch on every change. FontProperties is a struct, so each
            // row's Tag holds a boxed copy, not a live link into MappingImpl.
            listView_Fonts.Items.Clear();
            foreach (FontProperties mapped in MappingImpl.mappedFonts.Values)
            {
                // A saved mapping that also has a pending change is shown once, as "changed", by
                // the next loop.
                if (!MappingImpl.isTemporary(mapped.OriginalFontName))
                {
                    AddRow(mapped, "mapped");
                }
            }
            foreach (FontProperties pending in MappingImpl.temporaryFonts.Values)
            {
                AddRow(pending, "changed");
            }
            foreach (FontProperties found in documentFonts)
            {
                // Document fonts only fill gaps: a name that is already saved or pending is listed
                // under that state instead.
                if (!MappingImpl.isMapped(found.OriginalFontName) && !MappingImpl.isTemporary(found.OriginalFontName))
                {
                    AddRow(found, "not mapped");
                }
            }
        }

        private void AddRow(FontProperties font, string state)
        {
            // Cell order matches the designer's columns: Font, Replacement, Weight, Style, Size
            // adjust, Scale X, State. The floats are formatted in the current culture, as
            // button_Map_Click's float.TryParse reads them, so the text round-trips.
            var item = new ListViewItem(new[] { font.OriginalFontName, font.Replacement, font.Weight, font.Style,
                font.SizeAdjust.ToString(), font.XScale.ToString(), state });
            item.Tag = font;
            listView_Fonts.Items.Add(item);
        }

        private void listView_Fonts_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when the old row is deselected and nothing is selected yet; the
            // fields then keep their last values.
            if (listView_Fonts.SelectedItems.Count == 0)
            {
                return;
            }
            var font = (FontProperties)listView_Fonts.SelectedItems[0].Tag;
            textBox_Name.Text = font.OriginalFontName;
            // The returned number is used directly as the combo index.
            comboBox_Replacement.SelectedIndex = MappingImpl.isSupported(font.Replacement);
            textBox_SizeAdjust.Text = font.SizeAdjust.ToString();
            textBox_ScaleX.Text = font.XScale.ToString();
            // Only the exact values "bold" and "italic" tick the boxes; Map writes an unticked box
            // back as "auto".
            checkBox_Bold.Checked = font.Weight == "bold";
            checkBox_Italic.Checked = font.Style == "italic";
        }

        private void button_Map_Click(object sender, EventArgs e)
        {
            // Parsing follows the current culture: with a comma decimal separator, "1,5" is
            // accepted and gives 1.5.
            if (textBox_Name.Text.Length == 0 || comboBox_Replacement.SelectedIndex < 0
                || !float.TryParse(textBox_SizeAdjust.Text, out float sizeAdjust) || !float.TryParse(textBox_ScaleX.Text, out float scaleX))
            {
                MessageBox.Show(this, "Enter a font name, choose a replacement and give size adjust and scale as numbers.", Text);
                return;
            }
            // Only records a pending change; nothing reaches FontMapping.config until AskToSave
            // publishes.
            MappingImpl.AddTemporaryFont(new FontProperties
            {
                OriginalFontName = textBox_Name.Text,
                Replacement = (string)comboBox_Replacement.SelectedItem,
                SizeAdjust = sizeAdjust,
                XScale = scaleX,
                Weight = checkBox_Bold.Checked ? "bold" : "auto",
                Style = checkBox_Italic.Checked ? "italic" : "auto"
            });
            FillList();
        }

        private void button_Remove_Click(object sender, EventArgs e)
        {
            // Acts only on a name that MappingImpl reports as mapped; a name that is only pending,
            // or only found in the document, is left as is.
            if (MappingImpl.isMapped(textBox_Name.Text))
            {
                MappingImpl.UnmapFont(textBox_Name.Text);
                FillList();
            }
        }

        private void button_Undo_Click(object sender, EventArgs e)
        {
            MappingImpl.UndoChanges();
            FillList();
        }

        private void button_Open_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Title = "Open a preview document" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Set before parsing, so after a failed parse the path names the new file
                    // while documentFonts still holds the previous list.
                    MappingImpl.inputFilePath = dialog.FileName;
                    documentFonts = MappingImpl.ParseResourceFromXap(MappingImpl.inputFilePath);
                    FillList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
            }
        }

        private void button_Merge_Click(object sender, EventArgs e)
        {
            using (var open = new OpenFileDialog { Title = "Font mapping to merge with " + ConfigFile })
            using (var save = new SaveFileDialog { Title = "Save the merged font mapping", FileName = ConfigFile })
            {
                // Cancelling either dialog returns before any MappingImpl path is set.
                if (open.ShowDialog(this) != DialogResult.OK || save.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // The list is not rebuilt after a merge.
                    MappingImpl.outputFilePath = save.FileName;
                    MappingImpl.MergeFontMapping(ConfigFile, open.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
            }
        }

        private void button_Save_Click(object sender, EventArgs e)
        {
            AskToSave();
        }

        /// <summary>
        /// Yes saves the changes to FontMapping.config, No leaves the file as it is; returns false on Cancel.
        /// </summary>
        private bool AskToSave()
        {
            DialogResult answer;
            using (var alert = new Alert())
            {
                answer = alert.ShowDialog(this);
            }
            // The Alert's submit choice is stored whatever the answer, Cancel included.
            Properties.Settings.Default.checkBox = MappingImpl.Submit;
            Properties.Settings.Default.Save();
            if (answer == DialogResult.Yes)
            {
                try
                {
                    MappingImpl.PublishChanges(ConfigFile);
                    // Reached only if publishing did not throw; after a failure the deletions stay
                    // pending and are counted again on close.
                    MappingImpl.deletedFonts.Clear();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
                FillList();
            }
            // Yes (even when the save failed) and No both let the caller go on; only Cancel
            // returns false.
            return answer != DialogResult.Cancel;
        }

        private void FontMappingTool_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Short-circuits, so when nothing is pending the form closes without a dialog.
            if ((MappingImpl.temporaryFonts.Count > 0 || MappingImpl.deletedFonts.Count > 0) && !AskToSave())
            {
                e.Cancel = true;
            }
        }
    }
}
