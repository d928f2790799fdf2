/*
 * A modal dialog that lists the pending font mapping changes and asks whether to save them, with
 * an option to also submit them. The list is built once in the constructor from MappingImpl's
 * temporary and deleted fonts. The designer gives each button a DialogResult, so any button closes
 * the dialog. The Submit choice is written back to MappingImpl when the form closes, and Yes may
 * send mail first. GetMeasures must run before the tooltip appears, because the Popup and Draw
 * handlers read the fonts and sizes it fills.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RallaRen.PreviewGen.Logging;

namespace FontMappingEditor
{
    public partial class Alert : Form
    {
        public Alert()
        {

            InitializeComponent();
            // The designer sets OwnerDraw, so these handlers do all of the tooltip's sizing and
            // painting.
            toolTip1.Draw += toolTip1_Draw;
            toolTip1.Popup += toolTip1_Popup;

            toolTip1.InitialDelay = 0;
            toolTip1.AutoPopDelay = 0;
            toolTip1.AutomaticDelay = 0;
            toolTip1.ReshowDelay = 0;

            GetMeasures();
            PopulateList();
            // Starts from the shared MappingImpl.Submit value; Alert_FormClosing writes the box's
            // state back.
            checkBox_Submit.Checked = MappingImpl.Submit;
            toolTip1.SetToolTip(label_whyshould, Caption);

        }

        private System.Drawing.Font CaptionFont;
        private System.Drawing.Font TitleFont;
        /// <summary>
        /// Added once to both the width and the height of the popup in toolTip1_Popup.
        /// </summary>
        int padding = 10;
        private System.Drawing.Size CaptionSize;
        private System.Drawing.Size TitleSize;

        public static string Title = "Why should I submit this information to RallaRen";
        public static string Caption = "Submitting your font mapping to RallaRen will allow our product team \n" +
                                       "to review your changes and include them in the next release of our product, \n" +
                                       "relieving you manualling maintaining it in your environment(s). The submission \n" +
                                       "contains no sensitive information about your actual documents.";

        /// <summary>
        /// Both fonts use label_Question's family at 10.25pt. Caption contains \n breaks, so the
        /// measured height covers every line of it.
        /// </summary>
        private void GetMeasures()
        {
            CaptionFont = new System.Drawing.Font(label_Question.Font.FontFamily, 10.25f, FontStyle.Regular);
            TitleFont = new System.Drawing.Font(label_Question.Font.FontFamily, 10.25f, FontStyle.Bold);
            CaptionSize = TextRenderer.MeasureText(Caption, CaptionFont);
            TitleSize = TextRenderer.MeasureText(Title, TitleFont);        
        }

        private void PopulateList()
        {
            // The firstLine flag puts "\r\n" before every entry except the first, so the text has
            // no leading or trailing break. For example, temporaries A and B give "A mapped to
            // ...\r\nB mapped to ...".
            string concatText = string.Empty;
            bool firstLine = true;
            textBox_Changes.CreateGraphics(); textBox_Changes.Text = string.Empty;
            foreach (FontProperties property in MappingImpl.temporaryFonts.Values)
            {

                if (firstLine)
                {

                    concatText = string.Empty;
                    firstLine = false;
                }
                else
                {
                    concatText = "\r\n";
                }

                concatText = concatText + property.OriginalFontName + " mapped to " + property.Replacement +
                    " with scale " + property.SizeAdjust.ToString() + ", stretch " + property.XScale.ToString();

                // Only the exact lowercase values "bold" and "italic" add a suffix.
                if (property.Weight == "bold")
                {
                    concatText += ", bold";
                }

                if (property.Style == "italic")
                {
                    concatText += ", italic";
                }


                textBox_Changes.Text += concatText; 
            }

            foreach (FontProperties deleted in MappingImpl.deletedFonts.Values)
            {
                // Names for which isTemporary is true are left out, so they are not reported as
                // removed here.
                if (!MappingImpl.isTemporary(deleted.OriginalFontName))
                {
                    if (firstLine)
                    {

                        concatText = string.Empty;
                        firstLine = false;
                    }
                    else
                    {
                        concatText = "\r\n";
                    }

                    concatText = concatText + deleted.OriginalFontName + " mapping removed";
                    textBox_Changes.Text += concatText;
                }
            }

        }

        private void toolTip1_Popup(object sender, PopupEventArgs e)
        {
           
            // Takes the wider of the two texts and stacks their heights. For example, a caption of
            // 400x60 and a title of 350x17 give 400x77, then 410x87 after padding.
            Size tipTitleSize = new Size(Math.Max(CaptionSize.Width, TitleSize.Width),
                                        CaptionSize.Height + TitleSize.Height);

            e.ToolTipSize = new Size(tipTitleSize.Width + padding, tipTitleSize.Height + padding);
        }

        private void toolTip1_Draw(object sender, DrawToolTipEventArgs e)
        {
            e.Graphics.FillRectangle(SystemBrushes.Info, e.Bounds);
            e.DrawBorder();
            using (StringFormat center = new StringFormat())
            {
                center.Alignment = StringAlignment.Center;
                center.LineAlignment = StringAlignment.Center;
                center.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
                center.FormatFlags = StringFormatFlags.FitBlackBox;

                // The caption gets everything below a top strip of TitleSize.Height, and the title
                // is centred in that strip.
                RectangleF captionBounds = new RectangleF(e.Bounds.X, e.Bounds.Y + TitleSize.Height,
                                                        e.Bounds.Width, e.Bounds.Height - TitleSize.Height);
                e.Graphics.DrawString(Caption, CaptionFont, SystemBrushes.ControlText, captionBounds, center);

                RectangleF titleBounds = new RectangleF(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, TitleSize.Height);
                e.Graphics.DrawString(Title, TitleFont, SystemBrushes.ControlText, titleBounds, center);
            }
        }

        private void label_whyshould_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {

        }

        /// <summary>
        /// Runs for every closing button, Cancel included, so the checkbox state is kept whatever
        /// the answer.
        /// </summary>
        private void Alert_FormClosing(object sender, FormClosingEventArgs e)
        {
            MappingImpl.Submit = checkBox_Submit.Checked;        
        }

        /// <summary>
        /// Runs before the dialog closes with DialogResult.Yes. A mail failure is only logged, so
        /// the dialog still returns Yes.
        /// </summary>
        private void button_Yes_Click(object sender, EventArgs e)
        {
            // if submit checkbox is checked
            if (checkBox_Submit.Checked)
            {
                try
                {
                    Log.Debug("Sending e-mail...");
                    
                    Mailer.SendMail();

                }
                catch (Exception ex)
                {
                    Log.Error("Error sending mail.");
                    Log.Error(ex.Message);
                }
                    

            }

            
        }
    }

}
