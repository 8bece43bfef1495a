namespace SharpProxyService
{
    partial class Form1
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
            this.checkBoxVerbose = new System.Windows.Forms.CheckBox();
            this.labelProcessCount = new System.Windows.Forms.Label();
            this.numericProcessCount = new System.Windows.Forms.NumericUpDown();
            this.buttonSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numericProcessCount)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxVerbose
            // 
            this.checkBoxVerbose.AutoSize = true;
            this.checkBoxVerbose.Location = new System.Drawing.Point(12, 12);
            this.checkBoxVerbose.Name = "checkBoxVerbose";
            this.checkBoxVerbose.Size = new System.Drawing.Size(120, 17);
            this.checkBoxVerbose.TabIndex = 0;
            this.checkBoxVerbose.Text = "Verbose log";
            this.checkBoxVerbose.UseVisualStyleBackColor = true;
            // 
            // labelProcessCount
            // 
            this.labelProcessCount.AutoSize = true;
            this.labelProcessCount.Location = new System.Drawing.Point(12, 42);
            this.labelProcessCount.Name = "labelProcessCount";
            this.labelProcessCount.Size = new System.Drawing.Size(100, 13);
            this.labelProcessCount.TabIndex = 1;
            this.labelProcessCount.Text = "Helper processes:";
            // 
            // numericProcessCount
            // 
            this.numericProcessCount.Location = new System.Drawing.Point(130, 40);
            this.numericProcessCount.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericProcessCount.Name = "numericProcessCount";
            this.numericProcessCount.Size = new System.Drawing.Size(60, 20);
            this.numericProcessCount.TabIndex = 2;
            this.numericProcessCount.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(12, 72);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.TabIndex = 3;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 111);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.numericProcessCount);
            this.Controls.Add(this.labelProcessCount);
            this.Controls.Add(this.checkBoxVerbose);
            this.Name = "Form1";
            this.Text = "HTTP Authorization NTLM";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numericProcessCount)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox checkBoxVerbose;
        private System.Windows.Forms.Label labelProcessCount;
        private System.Windows.Forms.NumericUpDown numericProcessCount;
        private System.Windows.Forms.Button buttonSave;
    }
}
