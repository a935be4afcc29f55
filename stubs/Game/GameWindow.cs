/*
 * Stand-in for the game window: shows the text of the item file given as its argument, as if the
 * pointer rested on that item, and on Ctrl+C, with or without Alt held, puts the whole text on the
 * clipboard, as the game does for the item under its cursor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Game
{
    public class GameWindow : Form
    {
        public GameWindow(string itemText)
        {
            Text = "Game";
            KeyPreview = true;
            Size = new Size(480, 360);
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = itemText });
            KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C) Clipboard.SetText(itemText);
            };
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new GameWindow(File.ReadAllText(args[0])));
        }
    }
}
