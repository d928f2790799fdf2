namespace FontMappingEditor
{
    partial class Alert
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label_Question = new System.Windows.Forms.Label();
            this.checkBox_Submit = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.button_Yes = new System.Windows.Forms.Button();
            this.button_No = new System.Windows.Forms.Button();
            this.button_Cancel = new System.Windows.Forms.Button();
            this.label_whyshould = new System.Windows.Forms.Label();
            this.textBox_Changes = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label_Question
            // 
            this.label_Question.AutoSize = true;
            this.label_Question.Location = new System.Drawing.Point(12, 9);
            this.label_Question.Name = "label_Question";
            this.label_Question.Size = new System.Drawing.Size(301, 13);
            this.label_Question.TabIndex = 0;
            this.label_Question.Text = "Overwrite your FontMapping.config file with your new settings?";
            // 
            // checkBox_Submit
            // 
            this.checkBox_Submit.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.checkBox_Submit.AutoSize = true;
            this.checkBox_Submit.Location = new System.Drawing.Point(8, 220);
            this.checkBox_Submit.Name = "checkBox_Submit";
            this.checkBox_Submit.Size = new System.Drawing.Size(224, 17);
            this.checkBox_Submit.TabIndex = 2;
            this.checkBox_Submit.Text = "Submit that same information to RallaRen";
            this.checkBox_Submit.UseVisualStyleBackColor = true;
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 0;
            this.toolTip1.OwnerDraw = true;
            this.toolTip1.ToolTipTitle = "Why should I submit this information to RallaRen";
            // 
            // button_Yes
            // 
            this.button_Yes.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.button_Yes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.button_Yes.Location = new System.Drawing.Point(8, 243);
            this.button_Yes.Name = "button_Yes";
            this.button_Yes.Size = new System.Drawing.Size(124, 29);
            this.button_Yes.TabIndex = 4;
            this.button_Yes.Text = "&Yes";
            this.button_Yes.UseVisualStyleBackColor = true;
            this.button_Yes.Click += new System.EventHandler(this.button_Yes_Click);
            // 
            // button_No
            // 
            this.button_No.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.button_No.DialogResult = System.Windows.Forms.DialogResult.No;
            this.button_No.Location = new System.Drawing.Point(138, 243);
            this.button_No.Name = "button_No";
            this.button_No.Size = new System.Drawing.Size(124, 29);
            this.button_No.TabIndex = 5;
            this.button_No.Text = "&No";
            this.button_No.UseVisualStyleBackColor = true;
            // 
            // button_Cancel
            // 
            this.button_Cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancel.Location = new System.Drawing.Point(268, 243);
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.Size = new System.Drawing.Size(124, 29);
            this.button_Cancel.TabIndex = 6;
            this.button_Cancel.Text = "&Cancel";
            this.button_Cancel.UseVisualStyleBackColor = true;
            // 
            // label_whyshould
            // 
            this.label_whyshould.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.label_whyshould.AutoSize = true;
            this.label_whyshould.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_whyshould.ForeColor = System.Drawing.Color.Blue;
            this.label_whyshould.Location = new System.Drawing.Point(313, 221);
            this.label_whyshould.Name = "label_whyshould";
            this.label_whyshould.Size = new System.Drawing.Size(75, 13);
            this.label_whyshould.TabIndex = 7;
            this.label_whyshould.Text = "Why should I?";
            // 
            // textBox_Changes
            // 
            this.textBox_Changes.BackColor = System.Drawing.SystemColors.ControlLight;
            this.textBox_Changes.Location = new System.Drawing.Point(8, 25);
            this.textBox_Changes.Multiline = true;
            this.textBox_Changes.Name = "textBox_Changes";
            this.textBox_Changes.ReadOnly = true;
            this.textBox_Changes.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox_Changes.Size = new System.Drawing.Size(380, 189);
            this.textBox_Changes.TabIndex = 8;
            this.textBox_Changes.WordWrap = false;
            // 
            // Alert
            // 
            this.AcceptButton = this.button_Yes;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Cancel;
            this.ClientSize = new System.Drawing.Size(400, 284);
            this.ControlBox = false;
            this.Controls.Add(this.textBox_Changes);
            this.Controls.Add(this.label_whyshould);
            this.Controls.Add(this.button_Cancel);
            this.Controls.Add(this.button_No);
            this.Controls.Add(this.button_Yes);
            this.Controls.Add(this.checkBox_Submit);
            this.Controls.Add(this.label_Question);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(416, 738);
            this.MinimumSize = new System.Drawing.Size(416, 292);
            this.Name = "Alert";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Alert";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Alert_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label_Question;
        private System.Windows.Forms.CheckBox checkBox_Submit;
        private System.Windows.Forms.ToolTip toolTip1;

        private System.Windows.Forms.Button button_Yes;
        private System.Windows.Forms.Button button_No;
        private System.Windows.Forms.Button button_Cancel;
        private System.Windows.Forms.Label label_whyshould;
        private System.Windows.Forms.TextBox textBox_Changes;
    }
}
