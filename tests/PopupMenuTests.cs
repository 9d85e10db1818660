/*
 * Exercises PopupMenu by driving each Show through Track, which passes the taps and a screen file
 * path in environment variables and then reads back the picture the menu left there. Tap positions
 * are computed from the same row height and text widths the menu is expected to use, so each
 * expected click or size follows from that layout arithmetic. Items made with Item log their text
 * into clicks when clicked, and each test checks that log along with the screen's size and pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Control = System.Windows.Forms.Control;
using ImageList = System.Windows.Forms.ImageList;
using OpenNETCF.Windows.Forms;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One test for each thing the library does: the user's taps go to the device stand-in in COREDLL_TAPS, and
	/// what is drawn is read from the screen it writes to COREDLL_SCREEN.
	/// </summary>
	public class PopupMenuTests
	{
		/// <summary>
		/// One path is shared by every track. Together with the process-wide environment variables,
		/// this means two tracks must not overlap.
		/// </summary>
		static readonly string screenFile = Path.Combine(Path.GetTempPath(), "popupmenu-tests-screen.png");
		static readonly Font itemFont = new Font("Tahoma", 8, FontStyle.Bold);

		/// <summary>
		/// Item handlers append here, so the order of entries is the order the menu raised Click.
		/// </summary>
		readonly List<string> clicks = new List<string>();

		PopupMenuItem Item(string text)
		{
			PopupMenuItem item = new PopupMenuItem(text);
			item.Click += delegate { clicks.Add(text); };
			return item;
		}

		static PopupMenu Menu(params PopupMenuItem[] items)
		{
			PopupMenu menu = new PopupMenu();
			foreach (PopupMenuItem item in items)
				menu.MenuItems.Add(item);
			return menu;
		}

		// The size of the text in the items' font, in whole pixels, as the device measures it.
		static Size Text(string text)
		{
			using (Bitmap bitmap = new Bitmap(1, 1))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				SizeF size = graphics.MeasureString(text, itemFont);
				return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
			}
		}

		/// <summary>
		/// The expected height of a text item: the font's line height plus 6. Later taps aim at row
		/// / 2 inside a row to land mid-item.
		/// </summary>
		static readonly int row = Text("Ag").Height + 6;

		// Tracks the menu with the given taps and returns the screen as the track ended.
		static Bitmap Track(string taps, Action show)
		{
			// Taps are "x,y" pairs joined by spaces. An empty string shows the menu and ends the
			// track without any tap.
			Environment.SetEnvironmentVariable("COREDLL_TAPS", taps);
			Environment.SetEnvironmentVariable("COREDLL_SCREEN", screenFile);
			// Deleting first keeps a screen left by an earlier track from being read. If Show
			// writes nothing, the Bitmap constructor below throws.
			File.Delete(screenFile);
			show();
			// Copying into a new Bitmap releases the file, which GDI+ keeps locked while a
			// file-backed bitmap is open, so the next track can delete it.
			using (Bitmap screen = new Bitmap(screenFile))
				return new Bitmap(screen);
		}

		static Bitmap Track(PopupMenu menu, string taps)
		{
			return Track(taps, delegate { menu.Show(new Point(0, 0)); });
		}

		static string Tap(int x, int y)
		{
			return x + "," + y;
		}

		static void AssertColor(Color expected, Color actual)
		{
			Assert.Equal(expected.ToArgb(), actual.ToArgb());
		}

		[Fact]
		public void ShowRaisesClickOnTheTappedItemOnly()
		{
			PopupMenu menu = Menu(Item("First"), Item("Second"), Item("Third"));

			// Taps are offset by the show point (10,20). The y of 20 + row + row / 2 is the middle
			// of the second row, so "Second" clicks.
			Track(Tap(15, 20 + row + row / 2), delegate { menu.Show(new Point(10, 20)); });
			Track(Tap(15, 20 + 2 * row + row / 2), delegate { menu.Show(null, new Point(10, 20)); });

			Assert.Equal(new[] { "Second", "Third" }, clicks);
		}

		[Fact]
		public void ContextMenuShowPopsUpAtTheMousePosition()
		{
			Control control = new Control();
			control.ContextMenu = Menu(Item("First"), Item("Second"));
			Point mouse = Control.MousePosition;

			// The tap is placed relative to Control.MousePosition rather than to the point (1,1)
			// given to Show.
			Track(Tap(mouse.X + 5, mouse.Y + row + row / 2), delegate { control.ContextMenu.Show(control, new Point(1, 1)); });

			Assert.Equal(new[] { "Second" }, clicks);
		}

		[Fact]
		public void TapOutsideDismissesWithoutClickAndTheFirstItemStillClicks()
		{
			PopupMenu menu = Menu(Item("First"), Item("Second"));

			Track(menu, Tap(300, 300));
			Assert.Empty(clicks);

			Track(menu, Tap(5, row / 2));
			Assert.Equal(new[] { "First" }, clicks);
		}

		[Fact]
		public void SubmenuOpensBesideItsItemAndItsItemClicks()
		{
			PopupMenuItem more = Item("More");
			more.MenuItems.Add((object)Item("X"));
			more.MenuItems.Add(Item("Y"));
			PopupMenu menu = Menu(Item("A"), more);
			int width = Math.Max(Text("A").Width, Text("More").Width) + 20;

			// The submenu starts at the parent's width, which is the widest text plus 20. Its top
			// lines up with "More" at y = row, so y = 2 * row + row / 2 hits its second item "Y".
			// Its bottom at 3 * row sets the screen height.
			Bitmap screen = Track(menu, Tap(5, row + row / 2) + " " + Tap(width + 5, 2 * row + row / 2));

			Assert.Equal(new[] { "Y" }, clicks);
			Assert.Equal(3 * row, screen.Height);
		}

		[Fact]
		public void SeparatorIsAThreePixelLineThatNeverClicks()
		{
			PopupMenu menu = Menu(Item("First"), Item("-"), Item("Second"));

			// A tap at row + 1 lands on the 3-pixel separator and must not click. "Second" then
			// starts at row + 3.
			Bitmap screen = Track(menu, Tap(5, row + 1) + " " + Tap(5, row + 3 + row / 2));

			Assert.Equal(new[] { "Second" }, clicks);
			Assert.Equal(2 * row + 3, screen.Height);
			AssertColor(Color.Black, screen.GetPixel(20, row + 1));
		}

		[Fact]
		public void BuiltInMeasuringTakesTheWidestTextSoFarAndTheImage()
		{
			PopupMenuItem withImage = Item("Short");
			withImage.ImageIndex = 0;
			PopupMenu menu = Menu(Item("A longer text"), withImage);
			menu.ImageList = new ImageList();
			menu.ImageList.Images.Add(new Bitmap(16, 16));

			Bitmap screen = Track(menu, "");

			// The width is the widest text plus 20 plus the 16-pixel image width. The height sums
			// each item's text height plus 6.
			Assert.Equal(Text("A longer text").Width + 20 + 16, screen.Width);
			Assert.Equal(Text("A longer text").Height + 6 + Text("Short").Height + 6, screen.Height);
		}

		[Fact]
		public void BuiltInDrawingPaintsBackgroundHighlightImageAndText()
		{
			Bitmap icon = new Bitmap(16, 16);
			using (Graphics graphics = Graphics.FromImage(icon))
			{
				graphics.Clear(Color.Magenta);
				graphics.FillRectangle(Brushes.Green, 4, 4, 8, 8);
			}
			PopupMenuItem withIcon = Item("Icon");
			withIcon.ImageIndex = 0;
			PopupMenuItem red = Item("Red");
			red.ForeColor = Color.Red;
			PopupMenu menu = Menu(withIcon, red, Item("Tapped"));
			menu.ImageList = new ImageList();
			menu.ImageList.Images.Add(icon);
			string tap = Tap(5, 2 * row + row / 2);

			Bitmap screen = Track(menu, tap);
			int right = screen.Width - 2;
			AssertColor(SystemColors.Window, screen.GetPixel(right, row / 2));
			AssertColor(SystemColors.Highlight, screen.GetPixel(right, 2 * row + row / 2));
			// The icon is drawn with its top-left at (2,1). Its own pixel (1,1) is magenta, so the
			// background must show through at (3,2), while icon pixel (8,8) from the green square
			// lands at (10,9).
			AssertColor(SystemColors.Window, screen.GetPixel(3, 2));
			AssertColor(Color.Green, screen.GetPixel(2 + 8, 1 + 8));
			bool redText = false;
			for (int x = 10; x < right; x++)
				for (int y = row; y < 2 * row; y++)
					redText |= screen.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
			Assert.True(redText);

			Bitmap background = new Bitmap(200, 100);
			using (Graphics graphics = Graphics.FromImage(background))
				graphics.Clear(Color.Yellow);
			// With a background image, both the item area and the transparent icon corner show the
			// image's yellow instead of the window colour.
			menu.BackgroundImage = background;
			screen = Track(menu, tap);
			AssertColor(Color.Yellow, screen.GetPixel(right, row / 2));
			AssertColor(Color.Yellow, screen.GetPixel(3, 2));
		}

		[Fact]
		public void MeasureItemHandlerGivesTheSize()
		{
			PopupMenuItem item = Item("Measured");
			item.MeasureItem += delegate(object sender, MeasureItemEventArgs e)
			{
				e.ItemHeight = 25;
				e.ItemWidth = 120;
			};

			Bitmap screen = Track(Menu(item), "");

			Assert.Equal(new Size(120, 25), screen.Size);
		}

		[Fact]
		public void OwnerDrawHandlerPaintsFromTheEventArguments()
		{
			List<DrawItemEventArgs> draws = new List<DrawItemEventArgs>();
			DrawItemEventHandler draw = delegate(object sender, DrawItemEventArgs e)
			{
				draws.Add(e);
				if (e.Index == 0)
				{
					e.DrawBackground(Color.Orange);
					e.DrawFocusRectangle();
				}
				else
				{
					e.DrawBackground();
				}
			};
			PopupMenuItem first = Item("First"), second = Item("Second");
			first.OwnerDraw = second.OwnerDraw = true;
			first.DrawItem += draw;
			second.DrawItem += draw;

			Bitmap screen = Track(Menu(first, second), Tap(5, row + row / 2));

			Assert.Equal(new[] { "Second" }, clicks);
			// Both items are drawn once unselected. The tapped second item is then drawn again
			// with the Selected state.
			Assert.Equal(new[] { 0, 1, 1 }, draws.ConvertAll(e => e.Index));
			Assert.Equal(DrawItemState.None, draws[1].State);
			Assert.Equal(DrawItemState.Selected, draws[2].State);
			Assert.Equal(new Rectangle(0, row, screen.Width, row), draws[2].Bounds);
			Assert.Same(second.Font, draws[2].Font);
			AssertColor(SystemColors.Window, draws[1].BackColor);
			AssertColor(Color.Orange, screen.GetPixel(5, row / 2));
			// The focus rectangle shows in the highlight colour at the item's edge (x = 1), while
			// its inside keeps the orange background.
			AssertColor(SystemColors.Highlight, screen.GetPixel(1, row / 2));
			AssertColor(SystemColors.Highlight, screen.GetPixel(5, row + row / 2));
		}

		[Fact]
		public void EditsAfterAShowAreWhatTheNextShowShows()
		{
			PopupMenuItem b = Item("B"), more = Item("More");
			PopupMenu menu = Menu(Item("A"), b, more);
			more.MenuItems.Add(Item("X"));
			more.MenuItems.Add(Item("Y"));
			Track(menu, Tap(5, row / 2));

			// The insert shifts "A" down, so the same first-row tap now clicks "N".
			menu.MenuItems.Insert(0, Item("N"));
			Track(menu, Tap(5, row / 2));
			Assert.Equal(new[] { "A", "N" }, clicks);

			menu.MenuItems.Remove(b);
			more.MenuItems.RemoveAt(0);
			menu.MenuItems[1] = Item("R");
			// The menu is now N, R, More. The tap on More opens its submenu, which has only "Y"
			// left after RemoveAt(0), level with More.
			Bitmap screen = Track(menu, Tap(5, 2 * row + row / 2) + " " + Tap(Text("More").Width + 25, 2 * row + row / 2));
			Track(menu, Tap(5, row + row / 2));
			Assert.Equal(new[] { "A", "N", "Y", "R" }, clicks);
			Assert.Equal(3 * row, screen.Height);
			Assert.False(menu.MenuItems.Contains(b));
			Assert.Equal(2, menu.MenuItems.IndexOf(more));

			menu.MenuItems.Clear();
			Track(menu, Tap(5, row / 2));
			// An empty menu raises no click, so the count stays at 4.
			Assert.Equal(4, clicks.Count);

			PopupMenuItem outer = Item("Outer"), inner = Item("Inner");
			menu.MenuItems.Add(outer);
			outer.MenuItems.Add(inner);
			inner.MenuItems.Add(Item("P"));
			Track(menu, "");
			inner.MenuItems.Add(Item("Q"));
			// These widths carry over "More", measured before Clear: as the test expects, the
			// widest text so far still sets a menu's width. The inner submenu is at least as wide
			// as the outer one.
			int outerWidth = Math.Max(Text("More").Width, Text("Outer").Width) + 20;
			int innerWidth = Math.Max(outerWidth - 20, Text("Inner").Width) + 20;
			// "Q" was added after the nested menus had already been shown once, so this checks
			// that the later edit appears.
			Track(menu, Tap(5, row / 2) + " " + Tap(outerWidth + 5, row / 2) + " " + Tap(outerWidth + innerWidth + 5, row + row / 2));
			Assert.Equal("Q", clicks[4]);
		}
	}
}
