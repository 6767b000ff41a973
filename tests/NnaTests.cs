/*
 * Each test copies sample ROMs into a fresh temp folder, fills the window's boxes and presses
 * Start. It then pumps messages until an expected log line appears, and checks the folder and the
 * log. Two tests rename the dat file under the data folder so that fetching it fails, and rename
 * it back in finally. Pressing Start also saves the xdelta path to user settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Force.Crc32;
using Xunit;

namespace xdeltagui.Tests
{
    // Runs the window's Start against the stand-ins (stubs/with-stubs), 7za and xdelta3.
    public class NnaTests
    {
        /// <summary>
        /// Four levels above the test output directory; its roms and data folders feed every test.
        /// </summary>
        private static readonly string stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs");

        // a fresh ROM folder holding the sample ROMs that match pattern
        private static string romFolder(string pattern)
        {
          string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
          foreach (string file in Directory.GetFiles(stubs + "/roms", pattern))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
          return dir;
        }

        private static NnaForm start(string romDir, string xdelta = "/usr/bin/xdelta3")
        {
          NnaForm form = new NnaForm();
          // Showing the form creates its handle, which the Invoke in update needs.
          form.Show();
          form.dirBox.Text = romDir;
          form.xdeltaBox.Text = xdelta;
          form.startButton.PerformClick();
          return form;
        }

        // pumps the window until its log holds line
        private static string waitFor(NnaForm form, string line)
        {
          // After one minute the loop stops, and the assertion below fails with the log text.
          DateTime end = DateTime.Now.AddMinutes(1);
          while (!form.logBox.Text.Contains(line) && DateTime.Now < end)
          {
            // DoEvents lets the worker's pending Invoke calls run; without it the log never grows.
            Application.DoEvents();
            Thread.Sleep(10);
          }
          Assert.Contains(line, form.logBox.Text);
          return form.logBox.Text;
        }

        [Fact]
        public void Start_GetsDat_UnpacksFolder_PatchesRoms()
        {
          string dir = romFolder("*");
          File.WriteAllText(dir + "/Broken.zip", "not a zip");
          // Removes any nna folder that an earlier run left in the temp path.
          string patchDir = Path.GetTempPath() + "nna";
          if (Directory.Exists(patchDir))
            Directory.Delete(patchDir, true);

          NnaForm form = start(dir);
          form.startButton.PerformClick(); // a second Start while the run works
          // No messages have been pumped yet, so any line the worker sends is still waiting on the
          // UI thread.
          Assert.Equal("", form.logBox.Text); // start() runs off the UI thread, waiting on it to log
          string log = waitFor(form, "Finished.");

          Assert.Equal(0xFD13E2A9, Crc32Algorithm.Compute(File.ReadAllBytes(dir + "/0001 - Alpha (USA)-patched.nds")));
          Assert.Equal(0xEA7437A7, Crc32Algorithm.Compute(File.ReadAllBytes(dir + "/0002 - Beta (Europe)-patched.nds")));
          // Ordinal order puts digits, then capitals, then lowercase, so readme.txt sorts last. No
          // unpatched 0001 or 0002 file remains.
          Assert.Equal(new[] { "0001 - Alpha (USA)-patched.nds", "0002 - Beta (Europe)-patched.nds", "0003 - Gamma (Japan).nds", "Broken.zip", "Extras.rar", "Homebrew.nds", "readme.txt" },
                       Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
          foreach (string name in new[] { "0003 - Gamma (Japan).nds", "Extras.rar", "Homebrew.nds", "readme.txt" })
            Assert.Equal(File.ReadAllBytes(stubs + "/roms/" + name), File.ReadAllBytes(dir + "/" + name));
          Assert.Equal("not a zip", File.ReadAllText(dir + "/Broken.zip")); // kept: 7za could not extract it
          // A last match at index 0 means the line appears once, at the very start of the log.
          Assert.Equal(0, log.LastIndexOf("Getting current NDS dat...")); // one run only
          Assert.Contains("I can't find a patch for " + dir + "/0003 - Gamma (Japan).nds", log);
          Assert.Contains("I don't recognize " + dir + "/Homebrew.nds as a rom.", log);
          Assert.Contains("I don't support rar files yet.", log);
          Assert.Contains("don't recognize file " + dir + "/readme.txt", log);
        }

        [Fact]
        public void GetDat_AfterFailedAttempt_TriesAgain()
        {
          string dat = stubs + "/data/datomatic.no-intro.org/28.dat";
          File.Move(dat, dat + ".hidden");
          string dir = romFolder("0002*");
          NnaForm form;
          try
          {
            form = start(dir);
            // The dat comes back only after a failure is logged, so a later attempt can succeed;
            // finally restores it even if the wait fails.
            waitFor(form, "Attempt Failed.  Trying again...");
          }
          finally
          {
            File.Move(dat + ".hidden", dat);
          }
          Assert.Contains("The new crc for this rom is EA7437A7", waitFor(form, "Finished."));
        }

        [Fact]
        public void GetDat_EveryAttemptFails_GivesUp()
        {
          string dat = stubs + "/data/datomatic.no-intro.org/28.dat";
          File.Move(dat, dat + ".hidden");
          string log;
          try
          {
            log = waitFor(start(romFolder("0002*")), "Couldn't get the NDS dat.  Giving up.");
          }
          finally
          {
            File.Move(dat + ".hidden", dat);
          }
          // Once the run gives up, it never reaches parsing.
          Assert.DoesNotContain("Parsing data...", log);
        }

        [Fact]
        public void Start_NoSuchFolder_SaysSo()
        {
          // An empty folder path fails before any dat is fetched.
          string log = waitFor(start(""), "I can't find the folder ");
          Assert.DoesNotContain("Getting current NDS dat...", log);
        }

        [Fact]
        public void Patch_XdeltaFails_KeepsRom()
        {
          string dir = romFolder("0002*");
          // /bin/false exits with failure, so the folder keeps just the original ROM and gains no
          // patched file.
          waitFor(start(dir, "/bin/false"), "Finished.");
          Assert.Equal(new[] { dir + "/0002 - Beta (Europe).nds" }, Directory.GetFiles(dir));
        }
    }
}
