/*
 * A user control that serves as the picture surface. It can take the keyboard focus and passes
 * every key to its key events, so all keys typed on it can be forwarded.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace GarmeLor
{
    public class ViewWindow : UserControl
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ViewWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ViewWindow";
            this.Size = new System.Drawing.Size(304, 162);
            this.ResumeLayout(false);

        }

        #endregion

        public ViewWindow()
        {
            // Selectable lets Focus succeed, and MainForm calls it on this control.
            SetStyle(ControlStyles.Selectable, true);
            InitializeComponent();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }
    }
}
