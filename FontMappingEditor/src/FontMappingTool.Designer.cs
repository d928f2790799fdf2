namespace FontMappingEditor
{
    partial class FontMappingTool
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

        private void InitializeComponent()
        {
            this.listView_Fonts = new System.Windows.Forms.ListView();
            this.textBox_Name = new System.Windows.Forms.TextBox();
            this.comboBox_Replacement = new System.Windows.Forms.ComboBox();
            this.textBox_SizeAdjust = new System.Windows.Forms.TextBox();
            this.textBox_ScaleX = new System.Windows.Forms.TextBox();
            this.checkBox_Bold = new System.Windows.Forms.CheckBox();
            this.checkBox_Italic = new System.Windows.Forms.CheckBox();
            this.label_Name = new System.Windows.Forms.Label();
            this.label_Replacement = new System.Windows.Forms.Label();
            this.label_SizeAdjust = new System.Windows.Forms.Label();
            this.label_ScaleX = new System.Windows.Forms.Label();
            this.button_Open = new System.Windows.Forms.Button();
            this.button_Map = new System.Windows.Forms.Button();
            this.button_Remove = new System.Windows.Forms.Button();
            this.button_Undo = new System.Windows.Forms.Button();
            this.button_Merge = new System.Windows.Forms.Button();
            this.button_Save = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listView_Fonts
            // 
            this.listView_Fonts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.listView_Fonts.Columns.Add("Font", 140);
            this.listView_Fonts.Columns.Add("Replacement", 130);
            this.listView_Fonts.Columns.Add("Weight", 60);
            this.listView_Fonts.Columns.Add("Style", 60);
            this.listView_Fonts.Columns.Add("Size adjust", 70);
            this.listView_Fonts.Columns.Add("Scale X", 60);
            this.listView_Fonts.Columns.Add("State", 80);
            this.listView_Fonts.FullRowSelect = true;
            this.listView_Fonts.HideSelection = false;
            this.listView_Fonts.Location = new System.Drawing.Point(8, 8);
            this.listView_Fonts.MultiSelect = false;
            this.listView_Fonts.Name = "listView_Fonts";
            this.listView_Fonts.Size = new System.Drawing.Size(624, 276);
            this.listView_Fonts.TabIndex = 0;
            this.listView_Fonts.View = System.Windows.Forms.View.Details;
            this.listView_Fonts.SelectedIndexChanged += new System.EventHandler(this.listView_Fonts_SelectedIndexChanged);
            // 
            // label_Name
            // 
            this.label_Name.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.label_Name.AutoSize = true;
            this.label_Name.Location = new System.Drawing.Point(8, 297);
            this.label_Name.Name = "label_Name";
            this.label_Name.Text = "Font";
            // 
            // label_Replacement
            // 
            this.label_Replacement.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.label_Replacement.AutoSize = true;
            this.label_Replacement.Location = new System.Drawing.Point(250, 297);
            this.label_Replacement.Name = "label_Replacement";
            this.label_Replacement.Text = "Replacement";
            // 
            // label_SizeAdjust
            // 
            this.label_SizeAdjust.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.label_SizeAdjust.AutoSize = true;
            this.label_SizeAdjust.Location = new System.Drawing.Point(8, 325);
            this.label_SizeAdjust.Name = "label_SizeAdjust";
            this.label_SizeAdjust.Text = "Size adjust";
            // 
            // label_ScaleX
            // 
            this.label_ScaleX.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.label_ScaleX.AutoSize = true;
            this.label_ScaleX.Location = new System.Drawing.Point(150, 325);
            this.label_ScaleX.Name = "label_ScaleX";
            this.label_ScaleX.Text = "Scale X";
            // 
            // textBox_Name
            // 
            this.textBox_Name.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.textBox_Name.Location = new System.Drawing.Point(80, 294);
            this.textBox_Name.Name = "textBox_Name";
            this.textBox_Name.Size = new System.Drawing.Size(160, 20);
            this.textBox_Name.TabIndex = 1;
            // 
            // comboBox_Replacement
            // 
            this.comboBox_Replacement.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.comboBox_Replacement.Location = new System.Drawing.Point(330, 294);
            this.comboBox_Replacement.Name = "comboBox_Replacement";
            this.comboBox_Replacement.Size = new System.Drawing.Size(160, 20);
            this.comboBox_Replacement.TabIndex = 2;
            this.comboBox_Replacement.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // textBox_SizeAdjust
            // 
            this.textBox_SizeAdjust.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.textBox_SizeAdjust.Location = new System.Drawing.Point(80, 322);
            this.textBox_SizeAdjust.Name = "textBox_SizeAdjust";
            this.textBox_SizeAdjust.Size = new System.Drawing.Size(60, 20);
            this.textBox_SizeAdjust.TabIndex = 3;
            // 
            // textBox_ScaleX
            // 
            this.textBox_ScaleX.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.textBox_ScaleX.Location = new System.Drawing.Point(200, 322);
            this.textBox_ScaleX.Name = "textBox_ScaleX";
            this.textBox_ScaleX.Size = new System.Drawing.Size(60, 20);
            this.textBox_ScaleX.TabIndex = 4;
            // 
            // checkBox_Bold
            // 
            this.checkBox_Bold.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.checkBox_Bold.Location = new System.Drawing.Point(280, 322);
            this.checkBox_Bold.Name = "checkBox_Bold";
            this.checkBox_Bold.Size = new System.Drawing.Size(60, 20);
            this.checkBox_Bold.TabIndex = 5;
            this.checkBox_Bold.Text = "Bold";
            // 
            // checkBox_Italic
            // 
            this.checkBox_Italic.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.checkBox_Italic.Location = new System.Drawing.Point(350, 322);
            this.checkBox_Italic.Name = "checkBox_Italic";
            this.checkBox_Italic.Size = new System.Drawing.Size(60, 20);
            this.checkBox_Italic.TabIndex = 6;
            this.checkBox_Italic.Text = "Italic";
            // 
            // button_Open
            // 
            this.button_Open.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Open.Location = new System.Drawing.Point(8, 352);
            this.button_Open.Name = "button_Open";
            this.button_Open.Size = new System.Drawing.Size(124, 29);
            this.button_Open.TabIndex = 7;
            this.button_Open.Text = "&Open document...";
            this.button_Open.UseVisualStyleBackColor = true;
            this.button_Open.Click += new System.EventHandler(this.button_Open_Click);
            // 
            // button_Map
            // 
            this.button_Map.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Map.Location = new System.Drawing.Point(138, 352);
            this.button_Map.Name = "button_Map";
            this.button_Map.Size = new System.Drawing.Size(96, 29);
            this.button_Map.TabIndex = 8;
            this.button_Map.Text = "&Map";
            this.button_Map.UseVisualStyleBackColor = true;
            this.button_Map.Click += new System.EventHandler(this.button_Map_Click);
            // 
            // button_Remove
            // 
            this.button_Remove.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Remove.Location = new System.Drawing.Point(240, 352);
            this.button_Remove.Name = "button_Remove";
            this.button_Remove.Size = new System.Drawing.Size(96, 29);
            this.button_Remove.TabIndex = 9;
            this.button_Remove.Text = "&Remove";
            this.button_Remove.UseVisualStyleBackColor = true;
            this.button_Remove.Click += new System.EventHandler(this.button_Remove_Click);
            // 
            // button_Undo
            // 
            this.button_Undo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Undo.Location = new System.Drawing.Point(342, 352);
            this.button_Undo.Name = "button_Undo";
            this.button_Undo.Size = new System.Drawing.Size(96, 29);
            this.button_Undo.TabIndex = 10;
            this.button_Undo.Text = "&Undo";
            this.button_Undo.UseVisualStyleBackColor = true;
            this.button_Undo.Click += new System.EventHandler(this.button_Undo_Click);
            // 
            // button_Merge
            // 
            this.button_Merge.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Merge.Location = new System.Drawing.Point(444, 352);
            this.button_Merge.Name = "button_Merge";
            this.button_Merge.Size = new System.Drawing.Size(96, 29);
            this.button_Merge.TabIndex = 11;
            this.button_Merge.Text = "M&erge...";
            this.button_Merge.UseVisualStyleBackColor = true;
            this.button_Merge.Click += new System.EventHandler(this.button_Merge_Click);
            // 
            // button_Save
            // 
            this.button_Save.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.button_Save.Location = new System.Drawing.Point(546, 352);
            this.button_Save.Name = "button_Save";
            this.button_Save.Size = new System.Drawing.Size(96, 29);
            this.button_Save.TabIndex = 12;
            this.button_Save.Text = "&Save";
            this.button_Save.UseVisualStyleBackColor = true;
            this.button_Save.Click += new System.EventHandler(this.button_Save_Click);
            // 
            // FontMappingTool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 390);
            this.Controls.Add(this.listView_Fonts);
            this.Controls.Add(this.textBox_Name);
            this.Controls.Add(this.comboBox_Replacement);
            this.Controls.Add(this.textBox_SizeAdjust);
            this.Controls.Add(this.textBox_ScaleX);
            this.Controls.Add(this.checkBox_Bold);
            this.Controls.Add(this.checkBox_Italic);
            this.Controls.Add(this.label_Name);
            this.Controls.Add(this.label_Replacement);
            this.Controls.Add(this.label_SizeAdjust);
            this.Controls.Add(this.label_ScaleX);
            this.Controls.Add(this.button_Open);
            this.Controls.Add(this.button_Map);
            this.Controls.Add(this.button_Remove);
            this.Controls.Add(this.button_Undo);
            this.Controls.Add(this.button_Merge);
            this.Controls.Add(this.button_Save);
            this.MinimumSize = new System.Drawing.Size(656, 300);
            this.Name = "FontMappingTool";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Font Mapping Editor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FontMappingTool_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListView listView_Fonts;
        private System.Windows.Forms.TextBox textBox_Name;
        private System.Windows.Forms.ComboBox comboBox_Replacement;
        private System.Windows.Forms.TextBox textBox_SizeAdjust;
        private System.Windows.Forms.TextBox textBox_ScaleX;
        private System.Windows.Forms.CheckBox checkBox_Bold;
        private System.Windows.Forms.CheckBox checkBox_Italic;
        private System.Windows.Forms.Label label_Name;
        private System.Windows.Forms.Label label_Replacement;
        private System.Windows.Forms.Label label_SizeAdjust;
        private System.Windows.Forms.Label label_ScaleX;
        private System.Windows.Forms.Button button_Open;
        private System.Windows.Forms.Button button_Map;
        private System.Windows.Forms.Button button_Remove;
        private System.Windows.Forms.Button button_Undo;
        private System.Windows.Forms.Button button_Merge;
        private System.Windows.Forms.Button button_Save;
    }
}
