/*
 * Brings numbered .nds ROM files in a user-chosen folder up to the checksums listed in a
 * downloaded clrmamepro-format dat by fetching and applying xdelta patches. start drives one fixed
 * sequence: download the dat (with retries), parse it into the games table, extract any archives
 * in nnaForm.nnaDir with 7za, then patch each .nds file whose number is known. The games table
 * must be filled by parseDat before patchRoms reads it, and sevenzip is set once in the
 * constructor. The temp "nna" folder is shared by dat extraction, patch extraction and
 * findFileName, and all progress goes to the owning form through nnaForm.update.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace xdeltagui
{
    public class Nna : Form
    {
        /// <summary>
        /// Owning form that supplies the ROM folder (nnaDir) and receives every status message.
        /// </summary>
        private NnaForm nnaForm;
        /// <summary>
        /// One row per dat chunk, each holding [name, crc, size]; a field whose pattern did not
        /// match stays null.
        /// </summary>
        private string[][] games;          
        /// <summary>
        /// Full path to 7za.exe, used both for unpacking ROM archives and for .7z patch archives.
        /// </summary>
        private string sevenzip;

        public Nna(NnaForm objref)
        {
            nnaForm = objref;

            try
          {
            Microsoft.Win32.RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\7zFM.exe");
            sevenzip = myKey.GetValue("Path").ToString() + "\\7za.exe";
          }
          catch (Exception ex)
          {
            // If the key or value is missing, the exception is only logged and sevenzip stays
            // null.
            Console.WriteLine(ex.ToString());
          }
        }
        
        public void start()
        {
          // Nothing else runs without the ROM folder, so the method stops here with a message.
          if (!Directory.Exists(nnaForm.nnaDir))
          {
            nnaForm.update("I can't find the folder " + nnaForm.nnaDir);
            return;
          }
          nnaForm.update("Getting current NDS dat...");
          string dat = string.Empty;
          int attempts = 0;
          // Up to five download attempts: attempts is 0 on the first pass, so there is no sleep;
          // passes 2 to 5 each wait 3 s, at most 12 s of waiting in total. An empty string is the
          // failure signal from getNdsDat.
          do
          {
            if (attempts++ > 0)
            {
              Thread.Sleep(3000);
            }
            dat = getNdsDat();
          } while (dat == string.Empty && attempts < 5);
          if (dat == string.Empty)
          {
            nnaForm.update("Couldn't get the NDS dat.  Giving up.");
            return;
          }
          
          //parse contents
          nnaForm.update("Parsing data...");
          // Must run before patchRoms, which looks up games by ROM number.
          games = parseDat(dat);
          
          //unzip archives
          nnaForm.update("Unzipping any archives...");
          // Extraction comes first so that ROMs delivered inside archives are present as .nds
          // files when patchRoms lists the folder.
          unzipRoms();
          
          //check for patch
          nnaForm.update("Checking directory for roms to patch...");
          patchRoms();
          
          nnaForm.update("Finished.");
          // Closes this form once the whole sequence has run.
          Close();

        }
        
        /// <summary>
        /// Posts the dat request form, saves the zipped response to a random temp file, extracts it
        /// into the temp "nna" folder and returns the text of the extracted .dat entry. Any
        /// exception along the way yields string.Empty, which start treats as a failed attempt.
        /// </summary>
        private string getNdsDat()
          {
          try
          {
            // Create a request using a URL that can receive a post. 
            WebRequest request = WebRequest.Create("http://datomatic.no-intro.org/index.php?page=download&fun=dat");
            // Set the Method property of the request to POST.
            request.Method = "POST";
            // Create POST data and convert it to a byte array.
            byte[] byteArray = Encoding.UTF8.GetBytes("datset_id=28&numbered=yes&inc_unl=yes&format=clrmamepro&Download=&dbutton=Download");
            // Set the ContentType property of the WebRequest.
            request.ContentLength = byteArray.Length;
            request.ContentType = "application/x-www-form-urlencoded";
            // Get the request stream.
            Stream dataStream = request.GetRequestStream();
            // Write the data to the request stream.
            dataStream.Write(byteArray, 0, byteArray.Length);
            // Close the Stream object.
            dataStream.Close();
            
            // Get the response.
            WebResponse response = request.GetResponse();
            // Get the stream containing content returned by the server.
            dataStream = response.GetResponseStream();
            // Save the result
            string zipFile = Path.GetTempPath() + Path.GetRandomFileName();
            // The response is copied in 256-byte chunks until Read returns 0.
            FileStream fs = new FileStream(zipFile, FileMode.Create,FileAccess.Write);
            int bufferSize = 256;
            byte[] buffer = new byte[bufferSize];
            int length = dataStream.Read(buffer, 0, bufferSize);
            while (length > 0)
            {
              fs.Write(buffer, 0, length);
              length = dataStream.Read(buffer, 0, bufferSize);
            }
            fs.Close();
            
            // Cleanup the streams and the response.
            dataStream.Close();
            response.Close();

            // unzip it up
            string datFile = Path.GetTempPath() + "nna";
            using (ZipFile zip1 = ZipFile.Read(zipFile))
            {
              foreach (ZipEntry e in zip1)
              {
                // Entries whose names would resolve outside the extraction folder are skipped.
                if (!isInsideFolder(datFile, e.FileName))
                {
                  continue;
                }
                e.Extract(datFile, ExtractExistingFileAction.OverwriteSilently);
                // The entry whose name ends in "dat" becomes the file that is read back, by
                // appending its name to the folder path.
                if (e.FileName.Substring(e.FileName.Length - 3) == "dat")
                {
                  datFile = datFile + "\\" + e.FileName; 
                }
              }
            }
            
            // read the dat file
            FileStream fs1 = new FileStream(datFile,FileMode.Open,FileAccess.Read);
            StreamReader sr = new StreamReader(fs1);
            string returncontent = sr.ReadToEnd();
            sr.Close();
            fs1.Close();
            
            //clean up temp files
            File.Delete(zipFile);
            // Both the downloaded archive and the extracted dat are removed before returning the
            // text.
            File.Delete(datFile);
            
            return returncontent;
          }
          catch (Exception)
          {
            nnaForm.update("Attempt Failed.  Trying again...");
            return string.Empty;
          }
        }
        
        /// <summary>
        /// Splits the dat on "\r\ngame " so the text before the first game block lands at index 0
        /// and game blocks start at index 1. patchRoms indexes by the ROM number, so lookups line
        /// up only when the dat lists games in numbered order.
        /// </summary>
        private string[][] parseDat(string dat)
        {
          //first split it into games
          string[] gamelist = Regex.Split(dat, "\r\ngame ");
          
          //prepare the arrays
          string[][] returnArr = new string[gamelist.Length][];
          
          int i = 0;
          foreach (string game in gamelist)
          {
            // Slot 0 holds the name, slot 1 the CRC, slot 2 the size.
            string[] gamedata = new string[3];
            
            // get name
            Match name = Regex.Match(game, "\tname \"(.*)\"\r\n");
            // Matches the first tab-indented name line in the block, which is the game name and
            // not a ROM entry name.
            if (name.Success)
            {
              gamedata[0] = name.Groups[1].Value;
            }
            
            // get crc
            Match crc = Regex.Match(game, "crc ([0-9A-F]{8})");
            if (crc.Success)
            {
              gamedata[1] = crc.Groups[1].Value;
            }
            
            // get size
            Match size = Regex.Match(game, "size ([0-9]+) ");
            if (size.Success)
            {
              gamedata[2] = size.Groups[1].Value;
            }
            
            returnArr[i] = gamedata;
            i++;
          }
          
          return returnArr;
        }

        /// <summary>
        /// Lists the folder once before extracting, so files pulled out of archives are not
        /// revisited by this loop; patchRoms lists the folder again and sees them.
        /// </summary>
        private void unzipRoms()
        {
          string[] files = Directory.GetFiles(nnaForm.nnaDir);
          foreach (string file in files)
          {
            string ext = Path.GetExtension(file);
            // The extension is lowercased, so ".ZIP" and ".zip" are handled the same way.
            switch (ext.ToLower())
            {
              case ".nds":
                break;
              case ".zip":
              case ".7z":
                nnaForm.update("Extracting " + file + "...");
                ProcessStartInfo StartInfo = new ProcessStartInfo();
                StartInfo.FileName = sevenzip;
                // "e" extracts without the archive's folder structure into the ROM folder; -y
                // answers yes to every overwrite prompt.
                StartInfo.Arguments = "e \"" + file + "\" -o\"" + nnaForm.nnaDir + "\" -y";
                StartInfo.RedirectStandardOutput = true;
                StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                StartInfo.UseShellExecute = false;
                StartInfo.CreateNoWindow = true;
                Process process = Process.Start(StartInfo);
                process.WaitForExit();
                // The archive is deleted only when 7za exits with code 0, so a failed extraction
                // keeps the source.
                if (process.ExitCode == 0)
                {
                  File.Delete(file);
                }
                break;
              case ".rar":
                nnaForm.update("I don't support rar files yet.");
                break;
              default:
                nnaForm.update("don't recognize file " + file);
                break;
            }
          }
        }

        /// <summary>
        /// For each .nds file, finds its expected CRC by ROM number, downloads a matching patch
        /// archive, extracts it, finds the xdelta file for this old-to-new CRC pair and writes
        /// "&lt;name&gt;-patched.nds" beside the original.
        /// </summary>
        private void patchRoms()
        {
          string[] files = Directory.GetFiles(nnaForm.nnaDir);
          foreach (string file in files)
          {
            // This comparison is case-sensitive, unlike the lowercased check in unzipRoms.
            if (Path.GetExtension(file) == ".nds")
            {
              nnaForm.update("Checking file " + file);
              int index = 0;
              string name = Path.GetFileNameWithoutExtension(file);
              // The first four characters of the file name are the ROM number: "0123 - Game.nds"
              // gives "0123", which parses to 123.
              string romnum = name.Length >= 4 ? name.Substring(0,4) : string.Empty;
              try {
                // A name shorter than four characters, or a prefix that is not a number, throws
                // here and leaves index at 0, so the file is reported as unrecognised.
                index = Int32.Parse(romnum);
              } catch (Exception ex) {
                Console.WriteLine(ex.ToString());
              }
              
              if (index > 0)
              {
                string[] goodRom = games[index];
                string fileCrc = getCrc(file);
                string goodCrc = goodRom[1];
                nnaForm.update("The old crc for this rom is " + fileCrc);
                nnaForm.update("The new crc for this rom is " + goodCrc);
                
                // Slot 0 of the result is the downloaded archive path, or null if every URL
                // failed; slot 1 is the last three characters of the URL that worked.
                string[] foundPatch = findPatch(romnum, fileCrc, goodCrc);
                
                if (foundPatch[0] != null)
                {
                  nnaForm.update("Found an archive containing patches for " + file);
                  nnaForm.update("Extracting patches...");
                  string fileName = String.Empty;
                  // The values match what findPatch yields: a .zip URL ends in "zip", while one
                  // ending "0123.7z" yields ".7z".
                  switch (foundPatch[1].ToLower())
                  {
                  case "zip":
                    using (ZipFile zip1 = ZipFile.Read(foundPatch[0]))
                    {
                      foreach (ZipEntry e in zip1)
                      {
                        // Patches are extracted into the same temp "nna" folder that findFileName
                        // searches.
                        string patchDir = Path.GetTempPath() + "nna" + Path.DirectorySeparatorChar;
                        if (!isInsideFolder(patchDir, e.FileName))
                        {
                          continue;
                        }
                        e.Extract(patchDir, ExtractExistingFileAction.OverwriteSilently);
                      }
                    }
                    break;
                  case ".7z":
                    ProcessStartInfo StartInfo = new ProcessStartInfo();
                    StartInfo.FileName = sevenzip;
                    StartInfo.Arguments = "e \"" + foundPatch[0] + "\" -o\"" + Path.GetTempPath() + "nna" + Path.DirectorySeparatorChar + "\" -y";
                    StartInfo.RedirectStandardOutput = true;
                    StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    StartInfo.UseShellExecute = false;
                    StartInfo.CreateNoWindow = true;
                    Process process = Process.Start(StartInfo);
                    process.WaitForExit();
                    break;
                  default:
                    nnaForm.update("don't recognize file " + foundPatch);
                    break;
                  }
                  
                  // search for xdelta file in tempdir/nna
                  fileName = findFileName(fileCrc, goodCrc);
                  
                  // findFileName returns an empty string when no file matches, which skips
                  // patching.
                  if (fileName != "" && File.Exists(fileName))
                  {
                    // found the patch file
                    nnaForm.update("Found a patch for " + file + "!");
                    nnaForm.update("patching...");
                    
                    if (!File.Exists(Settings.Default.xdeltaPath))
                    {
                      MessageBox.Show("XDelta executable not found.  Check the paths settings.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                      
                      // The original ROM is deleted only when xdelta reports success, leaving the
                      // patched copy in its place.
                      if (applyPatch(file, fileName, nnaForm.nnaDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file) + "-patched.nds"))
                      {
                        File.Delete(file);
                      }
                    }
                  }
                }
                else
                {
                  nnaForm.update("I can't find a patch for " + file);
                }
                
              }
              else
              {
                nnaForm.update("I don't recognize " + file + " as a rom.  Make sure it's numbered via no-intro. (e.g. '0001')");
              }
            }
          }
        }
        
        /// <summary>
        /// Resolves entryName against baseDir and accepts it only if the result stays under that
        /// folder; for example, "../x.dat" resolves outside and gives false. Any path error also
        /// gives false.
        /// </summary>
        private static bool isInsideFolder(string baseDir, string entryName)
        {
          try
          {
            // Adding a trailing separator stops a sibling such as "nnaX" from passing the prefix
            // test for "nna".
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
          }
          catch (Exception)
          {
            return false;
          }
        }
        
        /// <summary>
        /// Builds the checksum as two uppercase hex digits per hash byte, in the order ComputeHash
        /// returns them, matching the dat's CRC format.
        /// </summary>
        private string getCrc(string file) {
          Crc32 crc32 = new Crc32();
          String hash = String.Empty;

          using (FileStream fs = File.Open(file, FileMode.Open))
            foreach (byte b in crc32.ComputeHash(fs))
              hash += b.ToString("x2").ToUpper();

          return hash;
        }
        
        /// <summary>
        /// Tries a list of patch archive URLs in order and stops at the first that downloads. The
        /// zip names cover both "_Old-"/"_Old_" separators and every upper/lower combination of the
        /// two CRCs.
        /// </summary>
        private string[] findPatch(string num, string oldcrc, string newcrc) {
          nnaForm.update("Checking nointro.megadrive.org...");
          
          // urls to try and download
          string[] returnArr = new string[2];
          string[] possibleUrls = new string[]
          {
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old-" + oldcrc.ToLower() + "_to_New-" + newcrc.ToLower() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old-" + oldcrc.ToLower() + "_to_New-" + newcrc.ToUpper() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old-" + oldcrc.ToUpper() + "_to_New-" + newcrc.ToLower() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old-" + oldcrc.ToUpper() + "_to_New-" + newcrc.ToUpper() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old_" + oldcrc.ToLower() + "_to_New_" + newcrc.ToLower() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old_" + oldcrc.ToLower() + "_to_New_" + newcrc.ToUpper() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old_" + oldcrc.ToUpper() + "_to_New_" + newcrc.ToLower() + ".zip",
            "http://nointro.megadrive.org/Header Fix/" + num + "_Old_" + oldcrc.ToUpper() + "_to_New_" + newcrc.ToUpper() + ".zip",
            "http://nointro.megadrive.org/" + num + ".7z"
          };
          
          // One temp file is reused for every attempt, so each download overwrites the previous
          // one.
          string tempFile = Path.GetTempFileName();
          
          foreach (string url in possibleUrls)
          {
            if (download(new Uri(url), tempFile))
            {
              returnArr[0] = tempFile; // location of the downloaded archive
              returnArr[1] = url.Substring(url.Length - 3); // file extension
              break;
            }
          }
          
          return returnArr;
        }
        
        /// <summary>
        /// Returns true only if DownloadFile completes; any exception, such as a 404, is logged and
        /// gives false.
        /// </summary>
        private bool download(Uri url, string local)
        {
          try
          {
            WebClient wc = new WebClient();
            wc.DownloadFile(url, local);
          }
          catch (Exception ex)// fail
          {
            Console.WriteLine(ex.ToString());
            return false;
          }
          return true; // success
        }
        
        private string findFileName(string oldcrc, string newcrc)
        {
          string[] files = Directory.GetFiles(Path.GetTempPath() + "nna" + Path.DirectorySeparatorChar);
          foreach (string file in files)
          {
            // Matches file names that contain the old CRC, then "to", then the new CRC, and end in
            // xdelta or xdelta3, ignoring case. For example,
            // "0123_Old-1A2B3C4D_to_New-5E6F7A8B.xdelta" matches, and the first match in the
            // listing wins.
            Regex regex = new Regex("^.*" + oldcrc + ".*to.*" + newcrc + ".xdelta3?$", RegexOptions.IgnoreCase);
            if (regex.IsMatch(Path.GetFileName(file)))
            {
              return file;
            }
          }
          return String.Empty;
        }
        
        private bool applyPatch(string orig, string patch, string newfile)
        {
          ProcessStartInfo StartInfo = new ProcessStartInfo(Settings.Default.xdeltaPath);
          // xdelta's -d decodes, -s names the source ROM, and the last two arguments are the patch
          // and the output file.
          StartInfo.Arguments = StartInfo.Arguments + " -d -s \"" + orig + "\" \"" + patch + "\" \"" + newfile + "\"";
          StartInfo.RedirectStandardError = true;
          StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
          StartInfo.UseShellExecute = false;
          StartInfo.CreateNoWindow = true;
          Process process = Process.Start(StartInfo);
          StreamReader srErr = process.StandardError;
          process.WaitForExit();
          if (process.HasExited) {
            // Any error output is shown to the user, but success is judged only by the exit code.
            string errMsg = srErr.ReadToEnd();
            if (errMsg != "") {
              MessageBox.Show(errMsg);
            }
            
          }
          return process.ExitCode == 0;
        }
    }
}
