/*
 * Shows a station's options and, when the user confirms, opens the results and start-list files
 * before letting the form close. The public properties read and write the controls directly, so a
 * caller can preset values before showing the form and read them back afterwards. Pressing Next
 * sets the Platne flag and then DialogResult, which starts FormClosing. There the results file is
 * opened for appending and the start list for reading, and any failure or a declined warning
 * cancels the close so the user can correct the input. The opened streams FVystup and FStart stay
 * owned by the form and are disposed with it.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace WindowsFormsApplication1
{
    public partial class fmNastaveni : Form
    {
        /// <summary>
        /// Each setter assigns NumericUpDown.Value, which throws ArgumentOutOfRangeException for a
        /// value outside the control's Minimum and Maximum, here 1 to 50.
        /// </summary>
        public int Stanoviste { get { return (int)udStanoviste.Value; } set { udStanoviste.Value = value; } }
        public int Lampion { get { return (int)udLampion.Value; } set { udLampion.Value = value; } }
        public int Odpoved { get { return (int)udOdpoved.Value; } set { udOdpoved.Value = value; } }
        public bool Zero { get { return chZero.Checked; } set { chZero.Checked = value; } }
        public int Limit { get { return (int)udLimit.Value; } set { udLimit.Value = value; } }
        public int Varovani { get { return (int)udVarovani.Value; } set { udVarovani.Value = value; } }
        public bool JsouVysledky { get { return chVysledky.Checked; } set { chVysledky.Checked = value; } }
        public string Vysledky { get { return tbVysledky.Text; } set { tbVysledky.Text = value; } }
        public bool JeStartovka { get { return chStartovka.Checked; } set { chStartovka.Checked = value; } }
        public String Startovka { get { return tbStartovka.Text; } set { tbStartovka.Text = value; } }
        public bool JsouMapy { get { return chMapy.Checked; } set { chMapy.Checked = value; } }
        public String AdresarMap { get { return tbMapy.Text; } set { tbMapy.Text = value; } }
        /// <summary>
        /// Set true only by the Next button; FormClosing resets it to false on any failure, so a
        /// later close through Cancel or the title bar opens no files.
        /// </summary>
        private bool Platne;
        public StreamWriter FVystup;
        public StreamReader FStart;
        public int Dvojklik = 1000;
        public fmNastaveni()
        {
            InitializeComponent();

        }
        private void udLampion_ValueChanged(object sender, EventArgs e)
        {
            // Turns the marker count into its last letter: 'A' - 1 + 5 gives 'E', so the label
            // reads "A - E"; the control's range of 1 to 7 keeps this between A and G.
            lbKontrola.Text = "A - "+(char)('A'-1 + udLampion.Value);
        }

        private void udStanoviste_ValueChanged(object sender, EventArgs e)
        {
            // Keeps the default results name in step with the station, e.g. station 7 gives
            // "Results7.txt", but only while the box is unchecked, so a path the user picked is
            // not overwritten.
            if (!chVysledky.Checked) tbVysledky.Text = "Results" + udStanoviste.Value + ".txt";
        }

        private void udLimit_ValueChanged(object sender, EventArgs e)
        {
            // Caps the warning at the limit; NumericUpDown lowers its current value to a smaller
            // new Maximum, e.g. limit 10 with warning 20 leaves warning 10.
            udVarovani.Maximum = udLimit.Value;
        }

        private void chStartovka_CheckedChanged(object sender, EventArgs e)
        {
            tbStartovka.Visible = chStartovka.Checked;
            cbStartovka.Visible = chStartovka.Checked;
        }

        private void chVysledky_CheckedChanged(object sender, EventArgs e)
        {
            tbVysledky.Visible = chVysledky.Checked;
            cbVysledky.Visible = chVysledky.Checked;
        }

        private void chMapy_CheckedChanged(object sender, EventArgs e)
        {
            tbMapy.Visible = chMapy.Checked;
            cbMapy.Visible = chMapy.Checked;
        }

        private void udOdpoved_ValueChanged(object sender, EventArgs e)
        {

        }

        private void fmNastaveni_Load(object sender, EventArgs e)
        {

        }

        private void cbVysledky_Click(object sender, EventArgs e)
        {
            // A cancelled dialog keeps the previous text; if it is still empty, the option is
            // switched off so FormClosing never gets an empty path.
            if (sdVysledky.ShowDialog() == DialogResult.OK) tbVysledky.Text = sdVysledky.FileName;
            if (tbVysledky.Text == "")
            {
                tbVysledky.Visible = false;
                chVysledky.Checked = false;
                cbVysledky.Visible = false;
            }
        }

        private void cbStartovka_Click(object sender, EventArgs e)
        {
            if (sdStartovka.ShowDialog() == DialogResult.OK) tbStartovka.Text = sdStartovka.FileName;
            if (tbStartovka.Text == "")
            {
                tbStartovka.Visible = false;
                chStartovka.Checked = false;
                cbStartovka.Visible = false;
            }
        }

        private void cbMapy_Click(object sender, EventArgs e)
        {
            sdAdresar.Description = "Select the directory with maps\n\nIf you don't use maps you must uncheck Maps folder box";
            // MyComputer as the root lets the user browse every drive.
            sdAdresar.RootFolder = Environment.SpecialFolder.MyComputer;
            if (sdAdresar.ShowDialog() == DialogResult.OK) tbMapy.Text = sdAdresar.SelectedPath;
            if (tbMapy.Text == "")
            {
                tbMapy.Visible = false;
                chMapy.Checked = false;
                cbMapy.Visible = false;
            }
        }

        private void fmNastaveni_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by Next is checked, and not when the owner form is closing.
            if ((Platne) & (e.CloseReason != CloseReason.FormOwnerClosing))
            {
                if (JsouVysledky)
                {
                    try
                    {
                        // Disposes a stream left from an earlier confirmed close before opening a
                        // new one, so showing the dialog again does not keep the old handle open.
                        if (FVystup != null) { FVystup.Dispose(); FVystup = null; }
                        // The true argument appends, so results from earlier runs stay in the
                        // file.
                        FVystup = new StreamWriter(Vysledky, true, Encoding.Default);
                    }
                    catch (Exception Hlaska)
                    {
                        MessageBox.Show(String.Format("The results file could not be open:\n\n{0}",Hlaska.Message), Vysledky);
                        // Clearing the flag fires chVysledky_CheckedChanged, which hides the path
                        // box; cancelling the close keeps the dialog open for another try.
                        JsouVysledky = false;
                        Platne = false;
                        e.Cancel = true;
                    }
                }
                else
                {
                    String strHlaska = "A result file was not set.\nResults will be only displayed, will not be saved.\n\nDo you still want to continue?";
                    // Any answer other than Yes cancels the close.
                    if (MessageBox.Show(strHlaska, "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                    {
                        Platne = false;
                        e.Cancel = true;
                    }
                }
                // Runs even if the results step already cancelled the close, so both errors can
                // show in one attempt.
                if (JeStartovka)
                {
                    try
                    {
                        if (FStart != null) { FStart.Dispose(); FStart = null; }
                        FStart = new StreamReader(Startovka, Encoding.Default);
                    }
                    catch (Exception Hlaska)
                    {
                        MessageBox.Show(String.Format("The start list file could not be read:\n\n{0}", Hlaska.Message), Startovka);
                        JeStartovka = false;
                        Platne = false;
                        e.Cancel = true;
                    }
                }
            }
        }

        private void cbPokracuj_Click(object sender, EventArgs e)
        {
            Platne = true;
            // Closes only after Platne is set: Mono runs FormClosing as soon as DialogResult is set.
            DialogResult = DialogResult.OK;
        }

        private void chZero_CheckedChanged(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The streams die with the form, so a caller must finish with FVystup and FStart
            // before disposing it.
            if (FVystup != null) FVystup.Dispose();
            if (FStart != null) FStart.Dispose();
            base.Dispose(disposing);
        }

    }
}
