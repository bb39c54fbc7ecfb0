/*
 * Lets the user pick a recording, parses it as a CLUEDATA, and fills the template PDF_temp.bin
 * from the program's folder into a same-named .pdf beside the recording, showing any failure in a
 * message box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ClueSync
{
    /// <summary>
    /// Opens a recording and writes its report next to it, same name with .pdf, from the template
    /// PDF_temp.bin in the program's folder.
    /// </summary>
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                // The whole file is parsed before any output is opened, so a bad recording creates
                // no report file.
                CLUEDATA dat = new CLUEDATA(File.ReadAllBytes(dialog.FileName));
                string report = Path.ChangeExtension(dialog.FileName, ".pdf");
                // The template is opened before the report, so a missing template leaves no empty
                // .pdf behind; FileMode.Create then overwrites any earlier report.
                using (FileStream inp = new FileStream(Path.Combine(Application.StartupPath, "PDF_temp.bin"), FileMode.Open, FileAccess.Read))
                using (FileStream outp = new FileStream(report, FileMode.Create))
                {
                    new PDF_Template().make_pdf(inp, outp, dat, dat._header.device_type);
                }
                // Set only after both streams have closed without error; on failure the label
                // keeps its previous text.
                label1.Text = report;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
