namespace WindowsFormsApplication1
{
    partial class fmNastaveni
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmNastaveni));
            this.tbVysledky = new System.Windows.Forms.TextBox();
            this.lbOdpoved = new System.Windows.Forms.Label();
            this.lbLampion = new System.Windows.Forms.Label();
            this.lbLimit = new System.Windows.Forms.Label();
            this.lbVarovani = new System.Windows.Forms.Label();
            this.udOdpoved = new System.Windows.Forms.NumericUpDown();
            this.udLampion = new System.Windows.Forms.NumericUpDown();
            this.udLimit = new System.Windows.Forms.NumericUpDown();
            this.udVarovani = new System.Windows.Forms.NumericUpDown();
            this.chZero = new System.Windows.Forms.CheckBox();
            this.chStartovka = new System.Windows.Forms.CheckBox();
            this.tbStartovka = new System.Windows.Forms.TextBox();
            this.cbPokracuj = new System.Windows.Forms.Button();
            this.lbKontrola = new System.Windows.Forms.Label();
            this.cbVysledky = new System.Windows.Forms.Button();
            this.cbStartovka = new System.Windows.Forms.Button();
            this.sdVysledky = new System.Windows.Forms.SaveFileDialog();
            this.sdStartovka = new System.Windows.Forms.OpenFileDialog();
            this.cbZrus = new System.Windows.Forms.Button();
            this.lbStanoviste = new System.Windows.Forms.Label();
            this.udStanoviste = new System.Windows.Forms.NumericUpDown();
            this.chVysledky = new System.Windows.Forms.CheckBox();
            this.cbMapy = new System.Windows.Forms.Button();
            this.tbMapy = new System.Windows.Forms.TextBox();
            this.chMapy = new System.Windows.Forms.CheckBox();
            this.sdAdresar = new System.Windows.Forms.FolderBrowserDialog();
            ((System.ComponentModel.ISupportInitialize)(this.udOdpoved)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.udLampion)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.udLimit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.udVarovani)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.udStanoviste)).BeginInit();
            this.SuspendLayout();
            // 
            // tbVysledky
            // 
            this.tbVysledky.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.tbVysledky.Location = new System.Drawing.Point(211, 402);
            this.tbVysledky.Name = "tbVysledky";
            this.tbVysledky.Size = new System.Drawing.Size(377, 29);
            this.tbVysledky.TabIndex = 21;
            this.tbVysledky.Text = "Results1.txt";
            this.tbVysledky.Visible = false;
            // 
            // lbOdpoved
            // 
            this.lbOdpoved.AutoSize = true;
            this.lbOdpoved.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbOdpoved.Location = new System.Drawing.Point(24, 119);
            this.lbOdpoved.Name = "lbOdpoved";
            this.lbOdpoved.Size = new System.Drawing.Size(375, 31);
            this.lbOdpoved.TabIndex = 4;
            this.lbOdpoved.Text = "Number of &answers at station:";
            // 
            // lbLampion
            // 
            this.lbLampion.AutoSize = true;
            this.lbLampion.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbLampion.Location = new System.Drawing.Point(24, 175);
            this.lbLampion.Name = "lbLampion";
            this.lbLampion.Size = new System.Drawing.Size(342, 31);
            this.lbLampion.TabIndex = 6;
            this.lbLampion.Text = "Number of &control markers:";
            // 
            // lbLimit
            // 
            this.lbLimit.AutoSize = true;
            this.lbLimit.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbLimit.Location = new System.Drawing.Point(24, 231);
            this.lbLimit.Name = "lbLimit";
            this.lbLimit.Size = new System.Drawing.Size(203, 31);
            this.lbLimit.TabIndex = 8;
            this.lbLimit.Text = "Time &limit [sec]:";
            // 
            // lbVarovani
            // 
            this.lbVarovani.AutoSize = true;
            this.lbVarovani.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbVarovani.Location = new System.Drawing.Point(24, 287);
            this.lbVarovani.Name = "lbVarovani";
            this.lbVarovani.Size = new System.Drawing.Size(327, 31);
            this.lbVarovani.TabIndex = 10;
            this.lbVarovani.Text = "&Warning [sec before limit]:";
            // 
            // udOdpoved
            // 
            this.udOdpoved.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.udOdpoved.Location = new System.Drawing.Point(463, 117);
            this.udOdpoved.Maximum = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.udOdpoved.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udOdpoved.Name = "udOdpoved";
            this.udOdpoved.Size = new System.Drawing.Size(69, 38);
            this.udOdpoved.TabIndex = 5;
            this.udOdpoved.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.udOdpoved.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.udOdpoved.ValueChanged += new System.EventHandler(this.udOdpoved_ValueChanged);
            // 
            // udLampion
            // 
            this.udLampion.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.udLampion.Location = new System.Drawing.Point(463, 173);
            this.udLampion.Maximum = new decimal(new int[] {
            7,
            0,
            0,
            0});
            this.udLampion.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udLampion.Name = "udLampion";
            this.udLampion.Size = new System.Drawing.Size(69, 38);
            this.udLampion.TabIndex = 7;
            this.udLampion.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.udLampion.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.udLampion.ValueChanged += new System.EventHandler(this.udLampion_ValueChanged);
            // 
            // udLimit
            // 
            this.udLimit.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.udLimit.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.udLimit.Location = new System.Drawing.Point(463, 229);
            this.udLimit.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.udLimit.Name = "udLimit";
            this.udLimit.Size = new System.Drawing.Size(69, 38);
            this.udLimit.TabIndex = 9;
            this.udLimit.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.udLimit.Value = new decimal(new int[] {
            120,
            0,
            0,
            0});
            this.udLimit.ValueChanged += new System.EventHandler(this.udLimit_ValueChanged);
            // 
            // udVarovani
            // 
            this.udVarovani.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.udVarovani.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.udVarovani.Location = new System.Drawing.Point(463, 285);
            this.udVarovani.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.udVarovani.Name = "udVarovani";
            this.udVarovani.Size = new System.Drawing.Size(69, 38);
            this.udVarovani.TabIndex = 11;
            this.udVarovani.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.udVarovani.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // chZero
            // 
            this.chZero.AutoSize = true;
            this.chZero.Checked = true;
            this.chZero.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chZero.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.chZero.Location = new System.Drawing.Point(29, 336);
            this.chZero.Name = "chZero";
            this.chZero.Size = new System.Drawing.Size(198, 35);
            this.chZero.TabIndex = 12;
            this.chZero.Text = "&Zero answers";
            this.chZero.UseVisualStyleBackColor = true;
            this.chZero.CheckedChanged += new System.EventHandler(this.chZero_CheckedChanged);
            // 
            // chStartovka
            // 
            this.chStartovka.AutoSize = true;
            this.chStartovka.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.chStartovka.Location = new System.Drawing.Point(30, 451);
            this.chStartovka.Name = "chStartovka";
            this.chStartovka.Size = new System.Drawing.Size(175, 35);
            this.chStartovka.TabIndex = 24;
            this.chStartovka.Text = "S&tartlist file:";
            this.chStartovka.UseVisualStyleBackColor = true;
            this.chStartovka.CheckedChanged += new System.EventHandler(this.chStartovka_CheckedChanged);
            // 
            // tbStartovka
            // 
            this.tbStartovka.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.tbStartovka.Location = new System.Drawing.Point(211, 456);
            this.tbStartovka.Name = "tbStartovka";
            this.tbStartovka.Size = new System.Drawing.Size(377, 29);
            this.tbStartovka.TabIndex = 25;
            this.tbStartovka.Text = "Startlist.txt";
            this.tbStartovka.Visible = false;
            // 
            // cbPokracuj
            // 
            this.cbPokracuj.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.cbPokracuj.Location = new System.Drawing.Point(125, 568);
            this.cbPokracuj.Name = "cbPokracuj";
            this.cbPokracuj.Size = new System.Drawing.Size(160, 41);
            this.cbPokracuj.TabIndex = 0;
            this.cbPokracuj.Text = "&Next";
            this.cbPokracuj.UseVisualStyleBackColor = true;
            this.cbPokracuj.Click += new System.EventHandler(this.cbPokracuj_Click);
            // 
            // lbKontrola
            // 
            this.lbKontrola.AutoSize = true;
            this.lbKontrola.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbKontrola.Location = new System.Drawing.Point(565, 175);
            this.lbKontrola.Name = "lbKontrola";
            this.lbKontrola.Size = new System.Drawing.Size(72, 31);
            this.lbKontrola.TabIndex = 7;
            this.lbKontrola.Text = "A – E";
            // 
            // cbVysledky
            // 
            this.cbVysledky.Location = new System.Drawing.Point(594, 408);
            this.cbVysledky.Name = "cbVysledky";
            this.cbVysledky.Size = new System.Drawing.Size(66, 23);
            this.cbVysledky.TabIndex = 23;
            this.cbVysledky.Text = "Browse...";
            this.cbVysledky.UseVisualStyleBackColor = true;
            this.cbVysledky.Visible = false;
            this.cbVysledky.Click += new System.EventHandler(this.cbVysledky_Click);
            // 
            // cbStartovka
            // 
            this.cbStartovka.Location = new System.Drawing.Point(594, 462);
            this.cbStartovka.Name = "cbStartovka";
            this.cbStartovka.Size = new System.Drawing.Size(66, 23);
            this.cbStartovka.TabIndex = 26;
            this.cbStartovka.Text = "Browse...";
            this.cbStartovka.UseVisualStyleBackColor = true;
            this.cbStartovka.Visible = false;
            this.cbStartovka.Click += new System.EventHandler(this.cbStartovka_Click);
            // 
            // sdVysledky
            // 
            this.sdVysledky.DefaultExt = "txt";
            this.sdVysledky.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            this.sdVysledky.OverwritePrompt = false;
            this.sdVysledky.Title = "Results file?";
            // 
            // sdStartovka
            // 
            this.sdStartovka.FileName = "openFileDialog1";
            this.sdStartovka.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            this.sdStartovka.SupportMultiDottedExtensions = true;
            this.sdStartovka.Title = "Startlist file?";
            // 
            // cbZrus
            // 
            this.cbZrus.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cbZrus.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.cbZrus.Location = new System.Drawing.Point(398, 568);
            this.cbZrus.Name = "cbZrus";
            this.cbZrus.Size = new System.Drawing.Size(160, 41);
            this.cbZrus.TabIndex = 1;
            this.cbZrus.Text = "&Cancel";
            this.cbZrus.UseVisualStyleBackColor = true;
            // 
            // lbStanoviste
            // 
            this.lbStanoviste.AutoSize = true;
            this.lbStanoviste.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbStanoviste.Location = new System.Drawing.Point(24, 35);
            this.lbStanoviste.Name = "lbStanoviste";
            this.lbStanoviste.Size = new System.Drawing.Size(205, 31);
            this.lbStanoviste.TabIndex = 2;
            this.lbStanoviste.Text = "&Station number:";
            // 
            // udStanoviste
            // 
            this.udStanoviste.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.udStanoviste.Location = new System.Drawing.Point(235, 33);
            this.udStanoviste.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.udStanoviste.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udStanoviste.Name = "udStanoviste";
            this.udStanoviste.Size = new System.Drawing.Size(69, 38);
            this.udStanoviste.TabIndex = 3;
            this.udStanoviste.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.udStanoviste.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.udStanoviste.ValueChanged += new System.EventHandler(this.udStanoviste_ValueChanged);
            // 
            // chVysledky
            // 
            this.chVysledky.AutoSize = true;
            this.chVysledky.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.chVysledky.Location = new System.Drawing.Point(30, 397);
            this.chVysledky.Name = "chVysledky";
            this.chVysledky.Size = new System.Drawing.Size(175, 35);
            this.chVysledky.TabIndex = 20;
            this.chVysledky.Text = "&Results file:";
            this.chVysledky.UseVisualStyleBackColor = true;
            this.chVysledky.CheckedChanged += new System.EventHandler(this.chVysledky_CheckedChanged);
            // 
            // cbMapy
            // 
            this.cbMapy.Location = new System.Drawing.Point(594, 510);
            this.cbMapy.Name = "cbMapy";
            this.cbMapy.Size = new System.Drawing.Size(66, 23);
            this.cbMapy.TabIndex = 29;
            this.cbMapy.Text = "Browse...";
            this.cbMapy.UseVisualStyleBackColor = true;
            this.cbMapy.Visible = false;
            this.cbMapy.Click += new System.EventHandler(this.cbMapy_Click);
            // 
            // tbMapy
            // 
            this.tbMapy.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.tbMapy.Location = new System.Drawing.Point(211, 509);
            this.tbMapy.Name = "tbMapy";
            this.tbMapy.Size = new System.Drawing.Size(377, 29);
            this.tbMapy.TabIndex = 28;
            this.tbMapy.Visible = false;
            // 
            // chMapy
            // 
            this.chMapy.AutoSize = true;
            this.chMapy.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.chMapy.Location = new System.Drawing.Point(30, 502);
            this.chMapy.Name = "chMapy";
            this.chMapy.Size = new System.Drawing.Size(182, 35);
            this.chMapy.TabIndex = 27;
            this.chMapy.Text = "&Maps folder:";
            this.chMapy.UseVisualStyleBackColor = true;
            this.chMapy.CheckedChanged += new System.EventHandler(this.chMapy_CheckedChanged);
            // 
            // fmNastaveni
            // 
            this.AcceptButton = this.cbPokracuj;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.cbZrus;
            this.ClientSize = new System.Drawing.Size(754, 638);
            this.Controls.Add(this.cbMapy);
            this.Controls.Add(this.tbMapy);
            this.Controls.Add(this.chMapy);
            this.Controls.Add(this.chVysledky);
            this.Controls.Add(this.udStanoviste);
            this.Controls.Add(this.lbStanoviste);
            this.Controls.Add(this.cbZrus);
            this.Controls.Add(this.cbStartovka);
            this.Controls.Add(this.cbVysledky);
            this.Controls.Add(this.lbKontrola);
            this.Controls.Add(this.cbPokracuj);
            this.Controls.Add(this.tbStartovka);
            this.Controls.Add(this.chStartovka);
            this.Controls.Add(this.chZero);
            this.Controls.Add(this.udVarovani);
            this.Controls.Add(this.udLimit);
            this.Controls.Add(this.udLampion);
            this.Controls.Add(this.udOdpoved);
            this.Controls.Add(this.lbVarovani);
            this.Controls.Add(this.lbLimit);
            this.Controls.Add(this.lbLampion);
            this.Controls.Add(this.lbOdpoved);
            this.Controls.Add(this.tbVysledky);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "fmNastaveni";
            this.ShowInTaskbar = false;
            this.Text = "Ant Options";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fmNastaveni_FormClosing);
            this.Load += new System.EventHandler(this.fmNastaveni_Load);
            ((System.ComponentModel.ISupportInitialize)(this.udOdpoved)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.udLampion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.udLimit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.udVarovani)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.udStanoviste)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox tbVysledky;
        private System.Windows.Forms.Label lbOdpoved;
        private System.Windows.Forms.Label lbLampion;
        private System.Windows.Forms.Label lbLimit;
        private System.Windows.Forms.Label lbVarovani;
        private System.Windows.Forms.NumericUpDown udOdpoved;
        private System.Windows.Forms.NumericUpDown udLampion;
        private System.Windows.Forms.NumericUpDown udLimit;
        private System.Windows.Forms.NumericUpDown udVarovani;
        private System.Windows.Forms.CheckBox chZero;
        private System.Windows.Forms.CheckBox chStartovka;
        private System.Windows.Forms.TextBox tbStartovka;
        private System.Windows.Forms.Button cbPokracuj;
        private System.Windows.Forms.Label lbKontrola;
        private System.Windows.Forms.Button cbVysledky;
        private System.Windows.Forms.Button cbStartovka;
        private System.Windows.Forms.SaveFileDialog sdVysledky;
        private System.Windows.Forms.OpenFileDialog sdStartovka;
        private System.Windows.Forms.Button cbZrus;
        private System.Windows.Forms.Label lbStanoviste;
        private System.Windows.Forms.NumericUpDown udStanoviste;
        private System.Windows.Forms.CheckBox chVysledky;
        private System.Windows.Forms.Button cbMapy;
        private System.Windows.Forms.TextBox tbMapy;
        private System.Windows.Forms.CheckBox chMapy;
        private System.Windows.Forms.FolderBrowserDialog sdAdresar;
    }
}
