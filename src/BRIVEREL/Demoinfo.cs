/*
 * Fixed-size dialog centred on screen with a bold title and a second label. lblZeit is public,
 * unlike the title, so outside code can overwrite its starting text "Wait".
 */
namespace BRIVEREL
{
    /// <summary>
    /// Hinweis auf den Demomodus; frmMain zählt in lblZeit die Wartezeit herunter.
    /// </summary>
    public class Demoinfo : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label lblTitel;
        public System.Windows.Forms.Label lblZeit;

        public Demoinfo()
        {
            InitializeComponent();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitel = new System.Windows.Forms.Label();
            this.lblZeit = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTitel
            // 
            this.lblTitel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitel.Location = new System.Drawing.Point(12, 15);
            this.lblTitel.Name = "lblTitel";
            this.lblTitel.Size = new System.Drawing.Size(268, 23);
            this.lblTitel.TabIndex = 0;
            this.lblTitel.Text = "IQS Demoversion";
            this.lblTitel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblZeit
            // 
            this.lblZeit.Location = new System.Drawing.Point(12, 50);
            this.lblZeit.Name = "lblZeit";
            this.lblZeit.Size = new System.Drawing.Size(268, 23);
            this.lblZeit.TabIndex = 1;
            this.lblZeit.Text = "Wait";
            this.lblZeit.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Demoinfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 90);
            this.Controls.Add(this.lblTitel);
            this.Controls.Add(this.lblZeit);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Demoinfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "IQS";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
