namespace AutoCpuBalancer
{
    partial class MainForm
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
            this.txtNames = new System.Windows.Forms.TextBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.lblLayout = new System.Windows.Forms.Label();
            this.lblLoad = new System.Windows.Forms.Label();
            this.lstLog = new System.Windows.Forms.ListBox();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // txtNames
            // 
            this.txtNames.Location = new System.Drawing.Point(12, 12);
            this.txtNames.Name = "txtNames";
            this.txtNames.Size = new System.Drawing.Size(470, 20);
            this.txtNames.TabIndex = 0;
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(488, 10);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(84, 23);
            this.btnStart.TabIndex = 1;
            this.btnStart.Text = "Bắt đầu";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // lblLayout
            // 
            this.lblLayout.Location = new System.Drawing.Point(12, 42);
            this.lblLayout.Name = "lblLayout";
            this.lblLayout.Size = new System.Drawing.Size(560, 48);
            this.lblLayout.TabIndex = 2;
            // 
            // lblLoad
            // 
            this.lblLoad.Location = new System.Drawing.Point(12, 94);
            this.lblLoad.Name = "lblLoad";
            this.lblLoad.Size = new System.Drawing.Size(560, 34);
            this.lblLoad.TabIndex = 3;
            // 
            // lstLog
            // 
            this.lstLog.FormattingEnabled = true;
            this.lstLog.HorizontalScrollbar = true;
            this.lstLog.Location = new System.Drawing.Point(12, 134);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(560, 212);
            this.lstLog.TabIndex = 4;
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 361);
            this.Controls.Add(this.lstLog);
            this.Controls.Add(this.lblLoad);
            this.Controls.Add(this.lblLayout);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.txtNames);
            this.Name = "MainForm";
            this.Text = "RequiredProcessor";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox txtNames;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Label lblLayout;
        private System.Windows.Forms.Label lblLoad;
        private System.Windows.Forms.ListBox lstLog;
        private System.Windows.Forms.Timer timer;
    }
}
