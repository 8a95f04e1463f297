namespace DraleLio.Admin.Updaters.TelneTec
{
    partial class TelneTecUpdaterForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TelneTecUpdaterForm));
            this.ConfigLbl = new System.Windows.Forms.Label();
            this.InstallBtn = new System.Windows.Forms.Button();
            this.AddInLbl = new System.Windows.Forms.Label();
            this.ExitBtn = new System.Windows.Forms.Button();
            this.ExcelNoteLbl = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ConfigLbl
            // 
            this.ConfigLbl.AutoSize = true;
            this.ConfigLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ConfigLbl.Location = new System.Drawing.Point(29, 24);
            this.ConfigLbl.Name = "ConfigLbl";
            this.ConfigLbl.Size = new System.Drawing.Size(211, 20);
            this.ConfigLbl.TabIndex = 0;
            this.ConfigLbl.Text = "Checking for config update...";
            // 
            // InstallBtn
            // 
            this.InstallBtn.BackColor = System.Drawing.Color.LightGray;
            this.InstallBtn.Enabled = false;
            this.InstallBtn.FlatAppearance.BorderColor = System.Drawing.Color.Gray;
            this.InstallBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.InstallBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.InstallBtn.ForeColor = System.Drawing.Color.Gray;
            this.InstallBtn.Location = new System.Drawing.Point(216, 148);
            this.InstallBtn.Name = "InstallBtn";
            this.InstallBtn.Size = new System.Drawing.Size(200, 60);
            this.InstallBtn.TabIndex = 1;
            this.InstallBtn.Text = "Update";
            this.InstallBtn.UseVisualStyleBackColor = false;
            this.InstallBtn.Click += new System.EventHandler(this.InstallBtn_Click);
            // 
            // AddInLbl
            // 
            this.AddInLbl.AutoSize = true;
            this.AddInLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AddInLbl.Location = new System.Drawing.Point(29, 64);
            this.AddInLbl.Name = "AddInLbl";
            this.AddInLbl.Size = new System.Drawing.Size(212, 20);
            this.AddInLbl.TabIndex = 2;
            this.AddInLbl.Text = "Checking for add-in update...";
            // 
            // ExitBtn
            //
            this.ExitBtn.BackColor = System.Drawing.Color.Red;
            this.ExitBtn.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.ExitBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ExitBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExitBtn.ForeColor = System.Drawing.Color.Black;
            this.ExitBtn.Location = new System.Drawing.Point(216, 232);
            this.ExitBtn.Name = "ExitBtn";
            this.ExitBtn.Size = new System.Drawing.Size(200, 60);
            this.ExitBtn.TabIndex = 3;
            this.ExitBtn.Text = "Close";
            this.ExitBtn.UseVisualStyleBackColor = false;
            this.ExitBtn.Click += new System.EventHandler(this.ExitBtn_Click);
            // 
            // ExcelNoteLbl
            //
            this.ExcelNoteLbl.AutoSize = true;
            this.ExcelNoteLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExcelNoteLbl.ForeColor = System.Drawing.Color.Blue;
            this.ExcelNoteLbl.Location = new System.Drawing.Point(104, 106);
            this.ExcelNoteLbl.Name = "ExcelNoteLbl";
            this.ExcelNoteLbl.Size = new System.Drawing.Size(408, 18);
            this.ExcelNoteLbl.TabIndex = 4;
            this.ExcelNoteLbl.Text = "(Update will be done in background. No need to close Excel.)";
            this.ExcelNoteLbl.Visible = false;
            //
            // TelneTecUpdaterForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 332);
            this.Controls.Add(this.ExcelNoteLbl);
            this.Controls.Add(this.ExitBtn);
            this.Controls.Add(this.AddInLbl);
            this.Controls.Add(this.InstallBtn);
            this.Controls.Add(this.ConfigLbl);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TelneTecUpdaterForm";
            this.Text = "DraleLio Updater";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        internal System.Windows.Forms.Label ConfigLbl;
        internal System.Windows.Forms.Label AddInLbl;
        internal System.Windows.Forms.Button InstallBtn;
        internal System.Windows.Forms.Button ExitBtn;
        private System.Windows.Forms.Label ExcelNoteLbl;
    }
}
