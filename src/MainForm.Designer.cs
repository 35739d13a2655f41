namespace GarmeLor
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
            this.CurrentSize = new System.Windows.Forms.Label();
            this.FullScreen = new System.Windows.Forms.Label();
            this.ActualSize = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.AspectRatio = new System.Windows.Forms.CheckBox();
            this.MainPicture = new GarmeLor.ViewWindow();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // CurrentSize
            // 
            this.CurrentSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.CurrentSize.AutoSize = true;
            this.CurrentSize.Location = new System.Drawing.Point(12, 468);
            this.CurrentSize.Name = "CurrentSize";
            this.CurrentSize.Size = new System.Drawing.Size(0, 13);
            this.CurrentSize.TabIndex = 3;
            // 
            // FullScreen
            // 
            this.FullScreen.AutoSize = true;
            this.FullScreen.Cursor = System.Windows.Forms.Cursors.Hand;
            this.FullScreen.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.FullScreen.ForeColor = System.Drawing.SystemColors.Highlight;
            this.FullScreen.Location = new System.Drawing.Point(311, 0);
            this.FullScreen.Name = "FullScreen";
            this.FullScreen.Size = new System.Drawing.Size(69, 13);
            this.FullScreen.TabIndex = 4;
            this.FullScreen.Text = "Full screen";
            this.FullScreen.Click += new System.EventHandler(this.FullScreen_Click);
            // 
            // ActualSize
            // 
            this.ActualSize.AutoSize = true;
            this.ActualSize.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ActualSize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.ActualSize.ForeColor = System.Drawing.SystemColors.Highlight;
            this.ActualSize.Location = new System.Drawing.Point(236, 0);
            this.ActualSize.Name = "ActualSize";
            this.ActualSize.Size = new System.Drawing.Size(69, 13);
            this.ActualSize.TabIndex = 5;
            this.ActualSize.Text = "Actual size";
            this.ActualSize.Click += new System.EventHandler(this.ActualSize_Click);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.Controls.Add(this.FullScreen);
            this.flowLayoutPanel1.Controls.Add(this.ActualSize);
            this.flowLayoutPanel1.Controls.Add(this.AspectRatio);
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(297, 468);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(383, 20);
            this.flowLayoutPanel1.TabIndex = 6;
            // 
            // AspectRatio
            // 
            this.AspectRatio.AutoSize = true;
            this.AspectRatio.Checked = true;
            this.AspectRatio.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AspectRatio.Location = new System.Drawing.Point(121, 0);
            this.AspectRatio.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.AspectRatio.Name = "AspectRatio";
            this.AspectRatio.Size = new System.Drawing.Size(109, 17);
            this.AspectRatio.TabIndex = 6;
            this.AspectRatio.Text = "Keep aspect ratio";
            this.AspectRatio.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.AspectRatio.UseVisualStyleBackColor = true;
            this.AspectRatio.CheckedChanged += new System.EventHandler(this.AspectRatio_CheckedChanged);
            // 
            // MainPicture
            // 
            this.MainPicture.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.MainPicture.Location = new System.Drawing.Point(12, 12);
            this.MainPicture.Name = "MainPicture";
            this.MainPicture.Size = new System.Drawing.Size(668, 450);
            this.MainPicture.TabIndex = 7;
            this.MainPicture.Click += new System.EventHandler(this.MainPicture_Click);
            this.MainPicture.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainPicture_MouseDown);
            this.MainPicture.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MainPicture_MouseMove);
            this.MainPicture.MouseEnter += new System.EventHandler(this.MainPicture_MouseEnter);
            this.MainPicture.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyUp);
            this.MainPicture.Paint += new System.Windows.Forms.PaintEventHandler(this.MainPicture_Paint);
            this.MainPicture.MouseLeave += new System.EventHandler(this.MainPicture_MouseLeave);
            this.MainPicture.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MainPicture_MouseUp);
            this.MainPicture.ClientSizeChanged += new System.EventHandler(this.MainPicture_ClientSizeChanged);
            this.MainPicture.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(692, 491);
            this.Controls.Add(this.MainPicture);
            this.Controls.Add(this.CurrentSize);
            this.Controls.Add(this.flowLayoutPanel1);
            this.MinimumSize = new System.Drawing.Size(370, 150);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GarmeLor";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyUp);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label CurrentSize;
        private System.Windows.Forms.Label FullScreen;
        private System.Windows.Forms.Label ActualSize;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.CheckBox AspectRatio;
        private ViewWindow MainPicture;
    }
}
