using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace Example
{
	/// <summary>
	/// Shows a popup menu at 10,10 and prints the Click of the item the user taps: an item with an
	/// image, a separator and a submenu of two items.
	/// </summary>
	class Program
	{
		static void Main()
		{
			PopupMenu menu = new PopupMenu();

			// A 16x16 image drawn in code: its magenta top-left colour is drawn transparent.
			Bitmap icon = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(icon))
			{
				g.Clear(Color.Magenta);
				g.FillEllipse(Brushes.Green, 2, 2, 12, 12);
			}
			menu.ImageList = new ImageList();
			menu.ImageList.Images.Add(icon);

			PopupMenuItem open = new PopupMenuItem("Open");
			open.ImageIndex = 0;
			PopupMenuItem more = new PopupMenuItem("More");
			menu.MenuItems.Add(open);
			menu.MenuItems.Add(new PopupMenuItem("Save"));
			menu.MenuItems.Add(new PopupMenuItem("-"));
			menu.MenuItems.Add(more);
			more.MenuItems.Add(new PopupMenuItem("Copy"));
			more.MenuItems.Add(new PopupMenuItem("Paste"));

			foreach (PopupMenuItem item in new PopupMenuItem[] { open, menu.MenuItems[1], more.MenuItems[0], more.MenuItems[1] })
			{
				item.Click += delegate(object sender, EventArgs e)
				{
					Console.WriteLine("Click: " + ((PopupMenuItem)sender).Text);
				};
			}

			menu.Show(new Point(10, 10));
		}
	}
}
