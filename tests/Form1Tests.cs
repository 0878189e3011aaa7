/*
 * Tests Form1 through reflection on its private fields and methods, with no file dialog involved.
 * image builds a synthetic big-endian ROM, and open loads it from a temporary file. pick then
 * selects art entries, and each test changes controls and checks palette colours or pixels of the
 * drawn bitmap. Every test builds its own image and form, so no state is shared between tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Chaotix32XSideArtAndPaletteViewer.Tests
{
	public class Form1Tests
	{
		/// <summary>
		/// Big-endian: the high byte goes first, and the casts drop bits above 16, so 0x1234
		/// becomes 12 34.
		/// </summary>
		static void w16(byte[] rom, int a, int v)
		{
			rom[a] = (byte)(v >> 8);
			rom[a + 1] = (byte)v;
		}

		/// <summary>
		/// For example, 0x880000 is stored as the bytes 00 88 00 00.
		/// </summary>
		static void w32(byte[] rom, int a, long v)
		{
			w16(rom, a, (int)(v >> 16));
			w16(rom, a + 2, (int)v);
		}

		static readonly int[] charaddrs = {0x22921A, 0x22923E, 0x22925C, 0x22927E, 0x2292A0, 0x2292BE, 0x2292DC};

		// 32X colours hold red in bits 0-4, green in 5-9, blue in 10-14. Shared colour k is red k + 1,
		// character c (in address order, so each one's first words are its own) is green c + 1, level
		// palette n of tree j is colour n plus blue 31 * j; the art table holds one sub-table with a
		// zero, a bit-23 marker, an uncompressed and a compressed sprite.
		static byte[] image()
		{
			// The image is large enough to hold the last character palette at 0x2292DC and its 36
			// bytes.
			byte[] rom = new byte[0x230000];
			int k;
			for(k = 0; k < 18; k++)
				w16(rom, 6436 + 2 * k, k + 1);
			for(int c = 0; c < 7; c++)
				for(k = 0; k < 18; k++)
					w16(rom, charaddrs[c] + 2 * k, (c + 1) << 5);
			// Each tree is a zone table of 8 pointers at 0x21F0 or 0x2750, with 0x88 set in the
			// top byte. The pointers lead to 7 words per zone (224 bytes), then 56 groups of 4
			// pointers (896 bytes), then 224 palette pointers (896 bytes), then 224 palettes of 72
			// bytes. The regions sit back to back and the two trees 0x30000 apart, so nothing
			// overlaps.
			for(int j = 0; j < 2; j++)
			{
				int l2 = 0x10000 + j * 0x30000, l3 = l2 + 224, l4 = l3 + 896, pal = l4 + 896;
				for(int z = 0; z < 8; z++)
				{
					w32(rom, (j == 0 ? 0x21F0 : 0x2750) + 4 * z, 0x880000 | (l2 + 28 * z));
					for(int s = 0; s < 7; s++)
					{
						w32(rom, l2 + 28 * z + 4 * s, l3 + 16 * (z * 7 + s));
						for(int t = 0; t < 4; t++)
						{
							// n runs from 0 to 223; for example, z 1, s 2, t 3 gives 39.
							int n = z * 28 + s * 4 + t;
							w32(rom, l3 + 16 * (z * 7 + s) + 4 * t, l4 + 4 * n);
							w32(rom, l4 + 4 * n, pal + 72 * n);
							for(k = 0; k < 36; k++)
								w16(rom, pal + 72 * n + 2 * k, n | (j * 0x7C00));
						}
					}
				}
			}
			// The tests expect only B0000 to be listed, so 0x060B0000 appears as B0000 and
			// 0x20000000 ends the list.
			w32(rom, 0xA0000, 0x060B0000);
			w32(rom, 0xA0004, 0x20000000);
			w32(rom, 0xB0000, 0);
			w32(rom, 0xB0004, 0x800000);
			w32(rom, 0xB0008, 0xB0010);
			w32(rom, 0xB000C, 0xB0100);
			// left -8, right 8, top -4, bottom 4; one run at y -4 from x -8 to -4 with colours 0-3
			new byte[] {0xFF, 0xF8, 0x00, 0x08, 0xFC, 0, 0x04, 0, 0xF8, 0xFC, 0xFC, 0, 0, 1, 2, 3, 0, 0}.CopyTo(rom, 0xB0010);
			// widths of 5 bits, colour fields of 4; 4 x 1, one run at y 1 from x 2 to 4 with colours 3, 5
			new byte[] {0, 0, 0x42, 0, 5, 0, 5, 0, 4, 0x20, 0x44, 0x40, 0x9A, 0x80}.CopyTo(rom, 0xB0100);
			return rom;
		}

		/// <summary>
		/// GetField returns null for an unknown name, which makes GetValue throw. Invoke wraps a
		/// thrown exception in TargetInvocationException.
		/// </summary>
		static object field(Form1 f, string name)
		{
			return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
		}

		static void call(Form1 f, string name, params object[] args)
		{
			typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args);
		}

		// The steps button1_Click runs once its dialog returns a file.
		static Form1 open(byte[] rom)
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, rom);
			Form1 f = new Form1();
			call(f, "loadfile", path);
			// The file is gone after loadfile, so the later steps must not read the path again.
			File.Delete(path);
			call(f, "readartaddr");
			ListBox majoraddrs = (ListBox)field(f, "majoraddrs");
			// The upper-case hex without a prefix matches the strings the assertions compare
			// against.
			foreach(long l in (System.Collections.Generic.List<long>)field(f, "artaddr"))
				majoraddrs.Items.Add(Convert.ToString(l, 16).ToUpper());
			call(f, "initpalettes");
			return f;
		}

		/// <summary>
		/// The major index is set first, because that choice fills minoraddrs before a minor index
		/// can be picked.
		/// </summary>
		static Form1 pick(byte[] rom, int major, int minor)
		{
			Form1 f = open(rom);
			((ListBox)field(f, "majoraddrs")).SelectedIndex = major;
			((ListBox)field(f, "minoraddrs")).SelectedIndex = minor;
			return f;
		}

		static Color palette(Form1 f, int i)
		{
			return ((Color[])field(f, "palette"))[i];
		}

		/// <summary>
		/// ToArgb compares only the channel values; Color.Equals would also compare whether a
		/// colour is named.
		/// </summary>
		static void drawn(Form1 f, int x, int y, Color expected)
		{
			Assert.Equal(expected.ToArgb(), ((Bitmap)((Panel)field(f, "drawpanel")).BackgroundImage).GetPixel(x, y).ToArgb());
		}

		/// <summary>
		/// Scales 5-bit channels by 8, so 31 becomes 248.
		/// </summary>
		static Color rgb(int r, int g, int b)
		{
			return Color.FromArgb(r * 8, g * 8, b * 8);
		}

		[Fact]
		public void OpenRomListsArtAndLoadsPalettes()
		{
			Form1 f = open(image());
			Assert.Equal(new object[] {"B0000"}, ((ListBox)field(f, "majoraddrs")).Items.Cast<object>().ToArray());
			Assert.Equal(rgb(1, 0, 0), palette(f, 1));
			Assert.Equal(rgb(18, 0, 0), palette(f, 18));
			// Index 129 holds shared colour 1 with alpha 127.
			Assert.Equal(Color.FromArgb(127, 8, 0, 0), palette(f, 129));
			Assert.Equal(rgb(0, 1, 0), palette(f, 19));
			Assert.Equal(rgb(0, 2, 0), palette(f, 37));
			Assert.True(((ComboBox)field(f, "zonepalselect")).Enabled);
			Assert.True(((TextBox)field(f, "custom_addr")).Enabled);
		}

		[Fact]
		public void BrowsingListsSubTableAndSkipsMarkers()
		{
			Form1 f = pick(image(), 0, 3);
			ListBox minoraddrs = (ListBox)field(f, "minoraddrs");
			Assert.Equal(new object[] {"0", "800000", "B0010", "B0100"}, minoraddrs.Items.Cast<object>().ToArray());
			// Selecting the zero or the bit-23 entry leaves the compressed sprite chosen by pick
			// on screen.
			foreach(int i in new int[] {1, 0})
			{
				minoraddrs.SelectedIndex = i;
				Assert.Equal("Compressed", ((Label)field(f, "formatlabel")).Text);
				drawn(f, 2, 1, palette(f, 3));
			}
		}

		[Fact]
		public void DrawsUncompressedSprite()
		{
			Form1 f = pick(image(), 0, 2);
			Assert.Equal("Uncompressed", ((Label)field(f, "formatlabel")).Text);
			// The width of 16 comes from right 8 minus left -8.
			Assert.Equal(16, field(f, "width"));
			drawn(f, 1, 0, palette(f, 1));
			drawn(f, 3, 0, palette(f, 3));
			drawn(f, 3, 1, ((Panel)field(f, "drawpanel")).BackColor);
		}

		[Fact]
		public void DrawsCompressedSprite()
		{
			Form1 f = pick(image(), 0, 3);
			Assert.Equal("Compressed", ((Label)field(f, "formatlabel")).Text);
			drawn(f, 2, 1, palette(f, 3));
			drawn(f, 3, 1, palette(f, 5));
			drawn(f, 1, 1, ((Panel)field(f, "drawpanel")).BackColor);
		}

		[Fact]
		public void CharacterChoiceReloadsItsEntries()
		{
			Form1 f = pick(image(), 0, 2);
			((NumericUpDown)field(f, "startingindex")).Value = 18;
			((ComboBox)field(f, "p1palselect")).SelectedIndex = 2;
			((ComboBox)field(f, "p2palselect")).SelectedIndex = 4;
			// Choice 2 loads green 4 into index 19 and choice 4 loads green 5 into index 37, while
			// shared index 18 stays red 18. With a base of 18, colour 1 draws as index 19.
			Assert.Equal(rgb(0, 4, 0), palette(f, 19));
			Assert.Equal(rgb(0, 5, 0), palette(f, 37));
			Assert.Equal(rgb(18, 0, 0), palette(f, 18));
			drawn(f, 1, 0, rgb(0, 4, 0));
		}

		[Fact]
		public void BaseColorShiftsIndexAndBaseIsSeeThrough()
		{
			Form1 f = pick(image(), 0, 2);
			((NumericUpDown)field(f, "startingindex")).Value = 17;
			// Pixel index is colour plus base: colour 0 draws the panel colour, colour 1 maps to
			// 18 and colour 2 to 19.
			drawn(f, 0, 0, ((Panel)field(f, "drawpanel")).BackColor);
			drawn(f, 1, 0, palette(f, 18));
			drawn(f, 2, 0, palette(f, 19));
		}

		[Fact]
		public void ReadingRulesEndTablesAndRunsAndKeepSigns()
		{
			byte[] rom = image();
			w32(rom, 0xA0004, 0x060B1000);
			w32(rom, 0xA0008, 0x060B2000);
			w32(rom, 0xA000C, 0xFFFFFFFF);
			// first usable address 2 bytes off a long boundary
			w32(rom, 0xB1004, 0xB100A);
			// right edge 136
			rom[0xB0013] = 0x88;
			// 4 x 2, a run at y 0 from x 3 back to 1, then one at y 1 from x 0 to 2 with colours 3, 5
			w32(rom, 0xB2000, 0xB2010);
			new byte[] {0, 0, 0x42, 0, 5, 0, 5, 0, 4, 0x20, 0x86, 0x10, 0x00, 0x41, 0x35}.CopyTo(rom, 0xB2010);
			Form1 f = pick(rom, 0, 2);
			// The width of 144 is the patched right edge of 136 minus the left edge of -8.
			Assert.Equal(144, field(f, "width"));
			ListBox majoraddrs = (ListBox)field(f, "majoraddrs");
			Assert.Equal(new object[] {"B0000", "B1000", "B2000"}, majoraddrs.Items.Cast<object>().ToArray());
			majoraddrs.SelectedIndex = 1;
			// The table at B1000 gives three entries, the third read at B1008, just below its
			// pointer B100A.
			Assert.Equal(new object[] {"0", "B100A", "0"}, ((ListBox)field(f, "minoraddrs")).Items.Cast<object>().ToArray());
			majoraddrs.SelectedIndex = 2;
			drawn(f, 0, 1, palette(f, 3));
			drawn(f, 1, 1, palette(f, 5));
			// The row-0 run whose end lies left of its start leaves (2,0) as background.
			drawn(f, 2, 0, ((Panel)field(f, "drawpanel")).BackColor);
		}

		[Fact]
		public void LevelChoicePicksZoneActAndTimeSlot()
		{
			Form1 f = open(image());
			// The default choice shows n 4 from both trees: red 4 from tree 0 and red 4 with blue
			// 31 from tree 1.
			Assert.Equal(rgb(4, 0, 0), palette(f, 60));
			Assert.Equal(rgb(4, 0, 31), palette(f, 96));
			((ComboBox)field(f, "zonepalselect")).SelectedIndex = 1;
			((NumericUpDown)field(f, "actpalselect")).Value = 2;
			((ComboBox)field(f, "timepalselect")).SelectedIndex = 3;
			Assert.Equal(rgb(7, 1, 0), palette(f, 95));
			Assert.Equal(rgb(7, 1, 31), palette(f, 127));
		}

		[Fact]
		public void CustomPaletteCountIsInBytes()
		{
			Form1 f = open(image());
			((TextBox)field(f, "custom_n")).Text = "36";
			((TextBox)field(f, "custom_addr")).Text = "22923E";
			// The count is in bytes: 36 bytes give 18 words, which fill only from index 1. Index
			// 19 keeps green 1, whereas 36 words would reach it.
			call(f, "custom_addr_KeyUp", null, new KeyEventArgs(Keys.Return));
			Assert.Equal(rgb(0, 2, 0), palette(f, 1));
			Assert.Equal(rgb(0, 1, 0), palette(f, 19));
			Assert.Equal(Color.FromArgb(127, 8, 0, 0), palette(f, 129));
		}
	}
}
