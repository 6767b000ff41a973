/*
 * Builds the main window with fixed-position controls and fills the xdelta box from the saved
 * settings. Start copies the folder box into nnaDir, saves the xdelta path and runs Nna's start,
 * built around this form, on a background thread. A click while that thread is alive does nothing.
 * The run reports through update, which hands each line to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace xdeltagui
{
    // The main window: the ROM folder, the xdelta executable, Start and the log that Nna writes to.
    public class NnaForm : Form
    {
        public string nnaDir;
        internal TextBox dirBox = new TextBox();
        internal TextBox xdeltaBox = new TextBox();
        internal Button startButton = new Button();
        internal TextBox logBox = new TextBox();
        /// <summary>
        /// The current run's thread, null before the first Start.
        /// </summary>
        private Thread worker;

        public NnaForm()
        {
          Text = "No-Intro NDS patcher";
          ClientSize = new Size(560, 380);
          Label dirLabel = new Label();
          dirLabel.Text = "ROM folder";
          dirLabel.SetBounds(10, 13, 90, 20);
          dirBox.SetBounds(100, 10, 450, 20);
          Label xdeltaLabel = new Label();
          xdeltaLabel.Text = "xdelta path";
          xdeltaLabel.SetBounds(10, 43, 90, 20);
          xdeltaBox.SetBounds(100, 40, 450, 20);
          xdeltaBox.Text = Settings.Default.xdeltaPath;
          startButton.Text = "Start";
          startButton.SetBounds(10, 70, 75, 25);
          startButton.Click += new EventHandler(startButton_Click);
          logBox.Multiline = true;
          logBox.ReadOnly = true;
          logBox.ScrollBars = ScrollBars.Vertical;
          logBox.SetBounds(10, 105, 540, 265);
          Controls.AddRange(new Control[] { dirLabel, dirBox, xdeltaLabel, xdeltaBox, startButton, logBox });
        }

        private void startButton_Click(object sender, EventArgs e)
        {
          if (worker != null && worker.IsAlive)
            return; // a run is still working on the folder
          nnaDir = dirBox.Text;
          Settings.Default.xdeltaPath = xdeltaBox.Text;
          Settings.Default.Save();
          worker = new Thread(new Nna(this).start);
          // A background thread lets the process exit when the window closes, even in the middle
          // of a run.
          worker.IsBackground = true;
          worker.Start();
        }

        // adds a line to the log; any thread may call it
        public void update(string line)
        {
          // Invoke waits until the UI thread has appended the line, so the caller stalls whenever
          // the UI thread isn't pumping messages.
          Invoke((MethodInvoker)delegate { logBox.AppendText(line + Environment.NewLine); });
        }
    }
}
