using System;
using System.IO;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Main form: asks for the settings at start and keeps what the settings dialog hands out.
    /// </summary>
    public class fmHlavni : Form
    {
        public int Stanoviste, Lampion, Odpoved, Limit, Varovani, Dvojklik;
        public bool Zero, JsouVysledky, JeStartovka, JsouMapy;
        public string Vysledky, Startovka, AdresarMap;
        public StreamWriter FVystup;
        public StreamReader FStart;

        public fmHlavni()
        {
            Text = "Ant";
            Load += fmHlavni_Load;
        }

        private void fmHlavni_Load(object sender, EventArgs e)
        {
            using (fmNastaveni nastaveni = new fmNastaveni())
            {
                // Cancel, Esc or the title bar leave the files unopened and end the program.
                if (nastaveni.ShowDialog() != DialogResult.OK) { Close(); return; }
                Stanoviste = nastaveni.Stanoviste; Lampion = nastaveni.Lampion; Odpoved = nastaveni.Odpoved;
                Zero = nastaveni.Zero; Limit = nastaveni.Limit; Varovani = nastaveni.Varovani;
                JsouVysledky = nastaveni.JsouVysledky; Vysledky = nastaveni.Vysledky;
                JeStartovka = nastaveni.JeStartovka; Startovka = nastaveni.Startovka;
                JsouMapy = nastaveni.JsouMapy; AdresarMap = nastaveni.AdresarMap; Dvojklik = nastaveni.Dvojklik;
                // The dialog disposes its streams with itself: take them over before it goes.
                FVystup = nastaveni.FVystup; nastaveni.FVystup = null;
                FStart = nastaveni.FStart; nastaveni.FStart = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (FVystup != null) FVystup.Dispose();
                if (FStart != null) FStart.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
