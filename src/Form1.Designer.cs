namespace QQLanderApplication
{
    partial class Form1
    {
        private void InitializeComponent()
        {
            this.m_list_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.m_list_label.AutoSize = true;
            this.m_list_label.Location = new System.Drawing.Point(12, 12);
            this.m_list_label.Name = "m_list_label";
            this.ClientSize = new System.Drawing.Size(320, 100);
            this.Controls.Add(this.m_list_label);
            this.Name = "Form1";
            this.Text = "QQLanderApplication";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label m_list_label;
    }
}
