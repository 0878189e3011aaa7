/*
 * Loads a ROM image into memory and shows one art entry at a time, next to a 256-colour palette
 * swatch. Art is decoded from either a run-based byte format or a bit-packed format. Opening a
 * file reads the art pointer tables into artaddr and artsubaddr, fills the first list box, builds
 * the level palette tables and loads the starting palettes. Picking a list entry or a palette
 * option calls redraw, which decodes into a bitmap behind the drawing panel. Every read goes
 * through one shared cursor, brpos, so each reader must seekto before it reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Chaotix32XSideArtAndPaletteViewer
{
	public class Form1 : Form
	{
		private Panel drawpanel;
		private Button button1;
		private OpenFileDialog openfile;
		private ListBox majoraddrs;
		private ListBox minoraddrs;
		private GroupBox groupBox1;
		private Label label1;
		private ComboBox p2palselect;
		private Label label2;
		private ComboBox p1palselect;
		private NumericUpDown actpalselect;
		private ComboBox zonepalselect;
		private Label label3;
		private ComboBox timepalselect;
		private Panel paletteview;
		private Label formatlabel;
		private NumericUpDown startingindex;
		private Label label4;
		private Button savebutton;
		private SaveFileDialog saveimage;
		private Button button2;
		private System.ComponentModel.IContainer components = null;
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private TextBox custom_n;
		private Label label5;
		private TextBox custom_addr;
		private Label label6;
		private Button button3;
		private Label label7;
		private int width;
		private int height;
		private void InitializeComponent()
		{
			this.drawpanel = new System.Windows.Forms.Panel();
			this.button1 = new System.Windows.Forms.Button();
			this.openfile = new System.Windows.Forms.OpenFileDialog();
			this.majoraddrs = new System.Windows.Forms.ListBox();
			this.minoraddrs = new System.Windows.Forms.ListBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.button3 = new System.Windows.Forms.Button();
			this.custom_addr = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.custom_n = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.button2 = new System.Windows.Forms.Button();
			this.startingindex = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.paletteview = new System.Windows.Forms.Panel();
			this.timepalselect = new System.Windows.Forms.ComboBox();
			this.actpalselect = new System.Windows.Forms.NumericUpDown();
			this.zonepalselect = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.p2palselect = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.p1palselect = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.formatlabel = new System.Windows.Forms.Label();
			this.savebutton = new System.Windows.Forms.Button();
			this.saveimage = new System.Windows.Forms.SaveFileDialog();
			this.label7 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.startingindex)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.actpalselect)).BeginInit();
			this.SuspendLayout();
			// 
			// drawpanel
			// 
			this.drawpanel.Location = new System.Drawing.Point(12, 12);
			this.drawpanel.Name = "drawpanel";
			this.drawpanel.Size = new System.Drawing.Size(256, 256);
			this.drawpanel.TabIndex = 0;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(12, 275);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "Open ROM";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// openfile
			// 
			this.openfile.FileName = "openFileDialog1";
			this.openfile.Title = "Open File";
			// 
			// majoraddrs
			// 
			this.majoraddrs.FormattingEnabled = true;
			this.majoraddrs.Location = new System.Drawing.Point(283, 13);
			this.majoraddrs.Name = "majoraddrs";
			this.majoraddrs.ScrollAlwaysVisible = true;
			this.majoraddrs.Size = new System.Drawing.Size(81, 342);
			this.majoraddrs.TabIndex = 3;
			this.majoraddrs.SelectedIndexChanged += new System.EventHandler(this.majoraddrs_SelectedIndexChanged);
			// 
			// minoraddrs
			// 
			this.minoraddrs.FormattingEnabled = true;
			this.minoraddrs.Location = new System.Drawing.Point(370, 13);
			this.minoraddrs.Name = "minoraddrs";
			this.minoraddrs.ScrollAlwaysVisible = true;
			this.minoraddrs.Size = new System.Drawing.Size(81, 342);
			this.minoraddrs.TabIndex = 4;
			this.minoraddrs.SelectedIndexChanged += new System.EventHandler(this.minoraddrs_SelectedIndexChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.button3);
			this.groupBox1.Controls.Add(this.custom_addr);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.custom_n);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.button2);
			this.groupBox1.Controls.Add(this.startingindex);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.paletteview);
			this.groupBox1.Controls.Add(this.timepalselect);
			this.groupBox1.Controls.Add(this.actpalselect);
			this.groupBox1.Controls.Add(this.zonepalselect);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.p2palselect);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.p1palselect);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(458, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(148, 342);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Palette";
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(117, 147);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(20, 23);
			this.button3.TabIndex = 16;
			this.button3.Text = "?";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// custom_addr
			// 
			this.custom_addr.Enabled = false;
			this.custom_addr.Location = new System.Drawing.Point(53, 149);
			this.custom_addr.Name = "custom_addr";
			this.custom_addr.Size = new System.Drawing.Size(60, 20);
			this.custom_addr.TabIndex = 15;
			this.custom_addr.KeyUp += new System.Windows.Forms.KeyEventHandler(this.custom_addr_KeyUp);
			// 
			// label6
			// 
			this.label6.BackColor = System.Drawing.Color.Transparent;
			this.label6.Location = new System.Drawing.Point(41, 150);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(10, 17);
			this.label6.TabIndex = 14;
			this.label6.Text = "@";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// custom_n
			// 
			this.custom_n.Enabled = false;
			this.custom_n.Location = new System.Drawing.Point(9, 149);
			this.custom_n.Name = "custom_n";
			this.custom_n.Size = new System.Drawing.Size(30, 20);
			this.custom_n.TabIndex = 13;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(6, 133);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(69, 13);
			this.label5.TabIndex = 12;
			this.label5.Text = "Load Custom";
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(119, 308);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(18, 20);
			this.button2.TabIndex = 11;
			this.button2.Text = "?";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// startingindex
			// 
			this.startingindex.Enabled = false;
			this.startingindex.Location = new System.Drawing.Point(70, 308);
			this.startingindex.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.startingindex.Name = "startingindex";
			this.startingindex.Size = new System.Drawing.Size(43, 20);
			this.startingindex.TabIndex = 10;
			this.startingindex.ValueChanged += new System.EventHandler(this.startingindex_ValueChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 310);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(58, 13);
			this.label4.TabIndex = 9;
			this.label4.Text = "Base Color";
			// 
			// paletteview
			// 
			this.paletteview.AutoScroll = true;
			this.paletteview.Location = new System.Drawing.Point(9, 174);
			this.paletteview.Name = "paletteview";
			this.paletteview.Size = new System.Drawing.Size(128, 128);
			this.paletteview.TabIndex = 8;
			this.paletteview.Paint += new System.Windows.Forms.PaintEventHandler(this.paletteview_Paint);
			// 
			// timepalselect
			// 
			this.timepalselect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.timepalselect.Enabled = false;
			this.timepalselect.FormattingEnabled = true;
			this.timepalselect.Items.AddRange(new object[] {
            "Morning",
            "Day",
            "Sunset",
            "Night"});
			this.timepalselect.Location = new System.Drawing.Point(53, 109);
			this.timepalselect.Name = "timepalselect";
			this.timepalselect.Size = new System.Drawing.Size(84, 21);
			this.timepalselect.TabIndex = 7;
			this.timepalselect.SelectedIndexChanged += new System.EventHandler(this.LevelPalSelectionGroup_SelectedIndexChanged);
			// 
			// actpalselect
			// 
			this.actpalselect.Enabled = false;
			this.actpalselect.Location = new System.Drawing.Point(9, 110);
			this.actpalselect.Maximum = new decimal(new int[] {
            5,
            0,
            0,
            0});
			this.actpalselect.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.actpalselect.Name = "actpalselect";
			this.actpalselect.ReadOnly = true;
			this.actpalselect.Size = new System.Drawing.Size(42, 20);
			this.actpalselect.TabIndex = 6;
			this.actpalselect.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.actpalselect.ValueChanged += new System.EventHandler(this.LevelPalSelectionGroup_SelectedIndexChanged);
			// 
			// zonepalselect
			// 
			this.zonepalselect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.zonepalselect.Enabled = false;
			this.zonepalselect.FormattingEnabled = true;
			this.zonepalselect.Items.AddRange(new object[] {
            "Botanic Base",
            "Speed Slider",
            "Amazing Arena",
            "Techno Tower",
            "Marina Madness",
            "Training",
            "Introduction",
            "World Entrance"});
			this.zonepalselect.Location = new System.Drawing.Point(9, 83);
			this.zonepalselect.Name = "zonepalselect";
			this.zonepalselect.Size = new System.Drawing.Size(128, 21);
			this.zonepalselect.TabIndex = 5;
			this.zonepalselect.SelectedIndexChanged += new System.EventHandler(this.LevelPalSelectionGroup_SelectedIndexChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(6, 67);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(33, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "Level";
			// 
			// p2palselect
			// 
			this.p2palselect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.p2palselect.Enabled = false;
			this.p2palselect.FormattingEnabled = true;
			this.p2palselect.Items.AddRange(new object[] {
            "Mighty",
            "Knuckles",
            "Charmy",
            "Vector",
            "Bomb",
            "Heavy",
            "Espio"});
			this.p2palselect.Location = new System.Drawing.Point(33, 43);
			this.p2palselect.Name = "p2palselect";
			this.p2palselect.Size = new System.Drawing.Size(104, 21);
			this.p2palselect.TabIndex = 3;
			this.p2palselect.SelectedIndexChanged += new System.EventHandler(this.p2palselect_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 46);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(20, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "P2";
			// 
			// p1palselect
			// 
			this.p1palselect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.p1palselect.Enabled = false;
			this.p1palselect.FormattingEnabled = true;
			this.p1palselect.Items.AddRange(new object[] {
            "Mighty",
            "Knuckles",
            "Charmy",
            "Vector",
            "Bomb",
            "Heavy",
            "Espio"});
			this.p1palselect.Location = new System.Drawing.Point(33, 16);
			this.p1palselect.Name = "p1palselect";
			this.p1palselect.Size = new System.Drawing.Size(104, 21);
			this.p1palselect.TabIndex = 1;
			this.p1palselect.SelectedIndexChanged += new System.EventHandler(this.p1palselect_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(7, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(20, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "P1";
			// 
			// formatlabel
			// 
			this.formatlabel.AutoSize = true;
			this.formatlabel.Location = new System.Drawing.Point(190, 280);
			this.formatlabel.Name = "formatlabel";
			this.formatlabel.Size = new System.Drawing.Size(78, 13);
			this.formatlabel.TabIndex = 6;
			this.formatlabel.Text = "Uncompressed";
			this.formatlabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// savebutton
			// 
			this.savebutton.Enabled = false;
			this.savebutton.Location = new System.Drawing.Point(93, 275);
			this.savebutton.Name = "savebutton";
			this.savebutton.Size = new System.Drawing.Size(75, 23);
			this.savebutton.TabIndex = 7;
			this.savebutton.Text = "Save Image";
			this.savebutton.UseVisualStyleBackColor = true;
			this.savebutton.Click += new System.EventHandler(this.savebutton_Click);
			// 
			// saveimage
			// 
			this.saveimage.Filter = "PNG image|*.png|GIF image|*.gif";
			this.saveimage.Title = "Save Current Frame to Image";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(9, 342);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(247, 13);
			this.label7.TabIndex = 8;
			this.label7.Text = "By Jane Doe (jdoe), 27 Feb-3 March 2010";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(618, 361);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.savebutton);
			this.Controls.Add(this.formatlabel);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.minoraddrs);
			this.Controls.Add(this.majoraddrs);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.drawpanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "Form1";
			this.Text = "Chaotix 32X-Side Art and Palette Viewer";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.startingindex)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.actpalselect)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// The whole ROM, read at once; the read helpers index it through the shared cursor brpos.
		/// </summary>
		private byte[] br = null;
		private long brpos = 0;
		List<long> artaddr = null;
		List<List<long>> artsubaddr = null;
		private Color[] palette = new Color[256];
		private Dictionary<string, long> charpalettes = new Dictionary<string, long>();
		/// <summary>
		/// Two banks of 224 slots: 8 zones of 28, each zone 7 blocks of 4. After initpalettes, each
		/// slot holds the address of one level palette.
		/// </summary>
		private long[,] zonepalettes = new long[2, 224];
		private Graphics palg = null;
		private long bitsleft = 0;
		private long datum = 0;
		
		public Form1()
		{
			InitializeComponent();
		}

		private void loadfile(string filename)
		{
			br = System.IO.File.ReadAllBytes(filename);
			brpos = 0;
		}

		private void seekto(long addr)
		{
			brpos = addr;
		}

		private byte readbyte()
		{
			return br[brpos++];
		}
		private int readword()
		{
			int i = br[brpos++] << 8;
			i |= br[brpos++];
			return i;
		}
		private int readsword()
		{
			int i = (sbyte)br[brpos++] << 8;
			i |= br[brpos++];
			return i;
		}
		/// <summary>
		/// Big-endian 32-bit read; the first byte is cast to long before shifting so a high bit of
		/// 1 does not make the value negative.
		/// </summary>
		private long readlong()
		{
			long l = (long)readbyte() << 24;
			l |= readbyte() << 16;
			l |= readbyte() << 8;
			l |= readbyte();
			return l;
		}

		/// <summary>
		/// The top-level table is a run of longs ending at the first value of 0x10000000 or more,
		/// each masked to 24 bits. Each sub-table starts with entries that are zero or have bit 23
		/// set. The first entry that is neither marks where the sub-table ends, so reading goes on
		/// until the running offset cur reaches it. Those skipped entries stay in the list, and
		/// redraw ignores them.
		/// </summary>
		private void readartaddr()
		{
			long a;
			int j = 0;
			seekto(0xA0000);
			artaddr = new List<long>();
			artsubaddr = new List<List<long>>();
			while((a = readlong()) < 0x10000000)
			{
				a &= 0xFFFFFF;
				artaddr.Add(a);
			}
			foreach(long current in artaddr)
			{
				long b = -10, c;
				long cur = current;
				artsubaddr.Add(new List<long>());
				seekto(current);
				do
				{
					b = readlong() & 0xFFFFFF;
					artsubaddr[j].Add(b);
					cur += 4;
				} while (b == 0 || (b & 0x800000) != 0);
				while(cur < b)
				{
					c = readlong() & 0xFFFFFF;
					artsubaddr[j].Add(c);
					cur += 4;
				}
				++j;
			}
		}

		/// <summary>
		/// Example: 0x912345 has 0x9 in bits 20-23, so it becomes 0x12345 | 0x200000 = 0x212345;
		/// 0x0021F0 keeps only its low 19 bits, giving 0x21F0.
		/// </summary>
		private long convert68000addr(long a)
		{
			if((a &  0xF00000) == 0x900000)
				return (a & 0xFFFFF) | 0x200000;
			return a & 0x7FFFF;
		}

		private void repalette()
		{
			int x = 0, y = 0;
			int i;
			
			// The Graphics is taken once from the swatch panel and reused; each colour fills an
			// 8x8 cell, 16 per row, so 256 colours fill the 128x128 panel.
			if(palg == null)
				palg = paletteview.CreateGraphics();
			for(i = 0; i < 256; i++)
			{
				using(SolidBrush brush = new SolidBrush(palette[i]))
					palg.FillRectangle(brush, x * 8, y * 8, 8, 8);
				x++;
				if(x >= 16)
				{
					x = 0;
					y++;
				}
			}
		}

		/// <summary>
		/// Bits 0-4 are red, 5-9 green, 10-14 blue, each scaled by 8; bit 15 lowers alpha from 255
		/// to 127. Example: 0x801F gives alpha 127, red 248, green 0, blue 0.
		/// </summary>
		private Color convertcolor(int color32X)
		{
			return Color.FromArgb(255 - ((color32X >> 15) * 0x80), (color32X & 0x1F) * 8, ((color32X >> 5) & 0x1F) * 8, ((color32X >> 10) & 0x1F) * 8);
		}

		private void loadpalette(long addr, int offset, int count, bool mirror)
		{
			int i;

			// With mirroring, every load first reloads the 18 colours from address 6436 into
			// indices 1-18. The recursion stops because that inner call uses 6436 itself.
			if(mirror)
			{
				if(addr != 6436)
					loadpalette(6436, 1, 18, true);
			}
			seekto(addr);
			for(i = offset; i < offset + count; i++)
			{
				palette[i] = convertcolor(readword());
				// The copy at i + 128 gets alpha 127, so offset + count must stay at or below 128
				// when mirroring; the largest use, 96 + 32, reaches exactly 128.
				if(mirror)
					palette[i + 128] = Color.FromArgb(127, palette[i].R, palette[i].G, palette[i].B);
			}
			repalette();
		}
		private void initpalettes()
		{
			int j, i;
			int[] addrs = {0x21F0, 0x2750};

			// These entries must exist before SelectedIndex is set below, because setting it
			// raises the change handler, which looks the name up here.
			charpalettes["Mighty"] = 0x22921A;
			charpalettes["Knuckles"] = 0x22923E;
			charpalettes["Charmy"] = 0x22927E;
			charpalettes["Vector"] = 0x22925C;
			charpalettes["Bomb"] = 0x2292A0;
			charpalettes["Heavy"] = 0x2292BE;
			charpalettes["Espio"] = 0x2292DC;
			p1palselect.SelectedIndex = 0;
			p1palselect.Enabled = true;
			p2palselect.SelectedIndex = 1;
			p2palselect.Enabled = true;

			loadpalette(6436, 1, 18, true);
			loadpalette(charpalettes["Mighty"], 19, 18, true);
			loadpalette(charpalettes["Knuckles"], 37, 18, true);
			
			// Four levels of pointers per bank: 8 zone pointers, each to 7 block pointers spaced 4
			// slots apart, each to 4 slot pointers. Then each slot is dereferenced once more, and
			// what it points to is the palette address.
			for(j = 0; j < 2; j++)
			{
				seekto(addrs[j]);
				for(i = 0; i < 224; i += 28)
					zonepalettes[j, i] = convert68000addr(readlong());
				for(i = 0; i < 224; i += 28)
				{
					seekto(zonepalettes[j, i]);
					for(int k = 0; k < 7; k++)
						zonepalettes[j, i + (k * 4)] = convert68000addr(readlong());
				}
				for(i = 0; i < 224; i += 4)
				{
					seekto(zonepalettes[j, i]);
					for(int k = 0; k < 4; k++)
						zonepalettes[j, i + k] = convert68000addr(readlong());
				}
				for(i = 0; i < 224; i += 1)
				{
					seekto(zonepalettes[j, i]);
					zonepalettes[j, i] = convert68000addr(readlong());
				}
			}
			// Slot 4 is zone 0, block 1, time 0, matching the first zone entry, the act value 1
			// and time index 0.
			loadpalette(zonepalettes[0, 4], 60, 36, true);
			loadpalette(zonepalettes[1, 4], 96, 32, true);
			// Setting these indices raises LevelPalSelectionGroup_SelectedIndexChanged, which
			// reads zonepalettes, so the tables above must be filled first.
			timepalselect.SelectedIndex = zonepalselect.SelectedIndex = 0;
			zonepalselect.Enabled = actpalselect.Enabled = timepalselect.Enabled = startingindex.Enabled = custom_n.Enabled = custom_addr.Enabled = true;
			repalette();
		}

		/// <summary>
		/// Reads count bits MSB-first from the byte stream, refilling one byte at a time into the
		/// top of datum; bitsleft and datum persist between calls, so callers must zero both before
		/// starting a new stream.
		/// </summary>
		private long bitcycle(long count)
		{
			// Example: with the next byte 0xB4, bitcycle(3) returns binary 101 = 5 and leaves 5
			// bits; a following bitcycle(6) takes those 5 bits, 10100, then refills for the sixth.
			long temp = 0, i, j = 0;
			while(count != 0)
			{
				if(bitsleft == 0)
				{
					datum = (long)readbyte() << 24;
					bitsleft = 8;
				}
				i = count;
				if(count > bitsleft)
					i = bitsleft;
				count -= i;
				for(; i != 0; i--)
				{
					j = (datum & 0x80000000) >> 31;
					datum <<= 1;
					temp = ((temp << 1) | j);
					bitsleft--;
				}
			}
			return temp;
		}

		/// <summary>
		/// The header byte at addr+2 is the format tag already checked by redraw, so reading starts
		/// at addr+3. widthbits and heightbits give the bit widths of x and y fields, colorbits the
		/// width of each colour field.
		/// </summary>
		private void drawcompressed(long addr)
		{
			seekto(addr + 3);
			bitsleft = datum = 0;
			readbyte();
			long widthbits = readbyte();
			readbyte();
			long heightbits = readbyte();
			long coloradd = readbyte();
			long colorbits = readbyte();
			long c;
			long lineend;
			long curcol;
			long cury;
			width = (int)bitcycle(widthbits);
			height = (int)bitcycle(heightbits);
			// Each run is a start and end x; equal values end the sprite. Run length is end minus
			// start, so an end below the start draws nothing.
			while(true)
			{
				long x = bitcycle(widthbits);
				long xend = bitcycle(widthbits);
				if(x == xend)
					break;
				lineend = xend - x;
				cury = bitcycle(heightbits);
				cury = cury & 0xFF;
				curcol = x & 0xFF;
				while(lineend > 0)
				{
					// The colour field, the header's coloradd and the base colour are summed and
					// wrapped to 8 bits. A result equal to the base colour uses palette[0], which
					// no loadpalette call shown fills, so it stays zero with alpha 0.
					c = bitcycle(colorbits) + coloradd + (int)startingindex.Value;
					c = c & 0xFF;
					using(SolidBrush brush = new SolidBrush(c == startingindex.Value ? palette[0] : palette[c % 256]))
						g.FillRectangle(brush, curcol, cury, 1, 1);
					curcol++;
					lineend--;
				}
			}
			g.Flush();
		}
		private void drawuncompressed(long addr)
		{
			// The header holds signed word left and right, then signed byte top and bottom, each
			// followed by a skipped byte. Rows follow as start x, end x, y and a skipped byte,
			// then one colour byte per pixel; a row with start and end both 0 ends the data.
			seekto(addr);
			long left = readsword();
			long right = readsword();
			long top = (sbyte)readbyte();
			readbyte();
			long bottom = (sbyte)readbyte();
			readbyte();
			width = (int)(right - left);
			height = (int)(bottom - top);
			while(true)
			{
				long x = (sbyte)readbyte();
				long xend = (sbyte)readbyte();
				if(x == xend && x == 0)
					break;
				long y = (sbyte)readbyte();
				readbyte();
				while(x < xend)
				{
					// Example: byte 5 with base colour 18 gives index 23; byte 250 with base 18
					// gives 268, and 268 % 256 = 12. Byte 0 always equals the base and uses
					// palette[0].
					int c = readbyte() + (int)startingindex.Value;
					System.Diagnostics.Debug.WriteLine(c.ToString() + " " + (c % 256));
					using(SolidBrush brush = new SolidBrush(c == startingindex.Value ? palette[0] : palette[c % 256]))
						g.FillRectangle(brush, x - left, y - top, 1, 1);
					x++;
				}
			}
			g.Flush();
		}
		
		private Graphics g = null;
		private void redraw()
		{
			if(br == null || majoraddrs.SelectedIndex == -1 || minoraddrs.SelectedIndex == -1)
				return;
			// The bitmap is created once at panel size and kept as the panel background; later
			// draws clear and reuse it.
			if(g == null)
			{
				drawpanel.BackgroundImage = new Bitmap(drawpanel.Width, drawpanel.Height);
				g = Graphics.FromImage(drawpanel.BackgroundImage);
			}
			// List items are upper-case hex strings; adding "0x" lets Convert.ToInt64 with base 16
			// parse them back, and IndexOf finds the first matching table entry.
			int major = artaddr.IndexOf(Convert.ToInt64("0x" + majoraddrs.Items[majoraddrs.SelectedIndex], 16));
			int minor = artsubaddr[major].IndexOf(Convert.ToInt64("0x" + minoraddrs.Items[minoraddrs.SelectedIndex], 16));
			long addr = artsubaddr[major][minor];
			// Zero and bit-23 entries are skipped here, so the previously drawn image stays on
			// screen.
			if(addr == 0 || (addr & 0x800000) != 0)
				return;
			g.Clear(drawpanel.BackColor);
			seekto(addr + 2);
			if(readbyte() == 0x42)
			{
				formatlabel.Text = "Compressed";
				drawcompressed(addr);
			}
			else
			{
				formatlabel.Text = "Uncompressed";
				drawuncompressed(addr);
			}
			formatlabel.TextAlign = ContentAlignment.MiddleRight;
			savebutton.Enabled = true;
			drawpanel.Refresh();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			DialogResult res = openfile.ShowDialog();
			if(res == DialogResult.OK || res == DialogResult.Yes)
			{
				loadfile(openfile.FileName);
				readartaddr();
				majoraddrs.Items.Clear();
				foreach(long l in artaddr)
					majoraddrs.Items.Add(Convert.ToString(l, 16).ToUpper());
				initpalettes();
			}
		}

		private void majoraddrs_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(majoraddrs.SelectedIndex == -1)
				return;
			int major = artaddr.IndexOf(Convert.ToInt64("0x" + majoraddrs.Items[majoraddrs.SelectedIndex], 16));
			minoraddrs.Items.Clear();
			foreach(long l in artsubaddr[major])
				minoraddrs.Items.Add(Convert.ToString(l, 16).ToUpper());
			// Each sub-list holds at least one entry, because its read loop runs once or more, so
			// index 0 is valid. Setting it also raises minoraddrs_SelectedIndexChanged, which
			// draws once before this redraw.
			minoraddrs.SelectedIndex = 0;
			redraw();
		}

		private void minoraddrs_SelectedIndexChanged(object sender, EventArgs e)
		{
			redraw();
		}

		private void p1palselect_SelectedIndexChanged(object sender, EventArgs e)
		{
			loadpalette(charpalettes[(string)p1palselect.Items[p1palselect.SelectedIndex]], 19, 18, true);
			redraw();
		}

		private void p2palselect_SelectedIndexChanged(object sender, EventArgs e)
		{
			loadpalette(charpalettes[(string)p2palselect.Items[p2palselect.SelectedIndex]], 37, 18, true);
			redraw();
		}

		/// <summary>
		/// Slot = zone * 28 + act * 4 + time. Example: zone 1, act 2, time 3 gives 28 + 8 + 3
		/// = 39.
		/// </summary>
		private void LevelPalSelectionGroup_SelectedIndexChanged(object sender, EventArgs e)
		{
			int slot = zonepalselect.SelectedIndex * 28;
			slot += (int)actpalselect.Value * 4;
			slot += timepalselect.SelectedIndex;
			loadpalette(zonepalettes[0, slot], 60, 36, true);
			loadpalette(zonepalettes[1, slot], 96, 32, true);
			redraw();
		}

		private void paletteview_Paint(object sender, PaintEventArgs e)
		{
			repalette();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			formatlabel.Text = "";
		}

		private void savebutton_Click(object sender, EventArgs e)
		{
			DialogResult r = saveimage.ShowDialog();
			if(r != DialogResult.OK && r != DialogResult.Yes)
				return;
			// The saved image is cropped at the top-left to the size from the last decode, plus
			// one pixel each way; the panel's back colour becomes transparent.
			using(Bitmap b = new Bitmap(width + 1, height + 1))
			{
				using(Graphics bg = Graphics.FromImage(b))
					bg.DrawImage(drawpanel.BackgroundImage, new Point(0, 0));
				b.MakeTransparent(drawpanel.BackColor);
				// Filter index 2 is the GIF entry; any other choice saves PNG.
				b.Save(saveimage.FileName, saveimage.FilterIndex == 2 ? System.Drawing.Imaging.ImageFormat.Gif : System.Drawing.Imaging.ImageFormat.Png);
			}
		}

		private void button2_Click(object sender, EventArgs e)
		{
			MessageBox.Show("This (decimal) value is used to determine the starting color index for displaying art.\n" +
			                "Here are the values used by the game to load palettes for certain art:\n" +
			                "0\tGlobal art (HUD, springs, monitors, etc.)\n" +
			                "18\tPlayer 1\n" +
			                "36\tPlayer 2\n" +
			                "59\tLevel Palette 1\n" +
			                "95\tLevel Palette 2\n" +
			                "The colors starting at 128 are mirrors of those before with the alpha bit on.");
		}

		private void button3_Click(object sender, EventArgs e)
		{
			MessageBox.Show("You can load a palette in ROM at the given location to color value 1.\n" +
			                "Enter the number of bytes (decimal) on the left and the address (hex) on the right,\n" +
			                "then hit Enter to load the new palette. No alpha bit mirroring will be performed.\n" +
			                "The palette will be overwritten the next time a standard palette is loaded above.");
		}

		private void custom_addr_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.KeyCode != Keys.Return)
				return;
			// The count is a number of bytes, two to each colour, loaded from index 1 with no
			// mirroring; colours past the palette's last entry are not loaded.
			loadpalette(Convert.ToInt64(custom_addr.Text, 16), 1, Math.Min(Convert.ToInt32(custom_n.Text) / 2, 255), false);
			redraw();
		}

		private void startingindex_ValueChanged(object sender, EventArgs e)
		{
			redraw();
		}
	}
}
