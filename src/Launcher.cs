/*
 * Checks local game files against a remote manifest, downloads any that are missing or differ, and
 * then starts the game executable. Main opens the form, and the form's Shown event starts
 * CheckForUpdates after a short delay. That method fetches JSON holding a base "url" and a "files"
 * map of relative paths to checksum strings. It uses one Crc32 instance to queue mismatches, then
 * downloads the queue one file at a time through the shared webClient field and checks each result
 * again. Any exception stops the process, shows a message box and leaves the form open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace SyneRen
{
    /// <summary>
    /// The lookup table is built once per instance, so CheckForUpdates creates a single Crc32 and
    /// reuses it for every file.
    /// </summary>
    public class Crc32
    {
        private readonly uint[] table;

        public Crc32()
        {
            uint poly = 0xedb88320u;
            table = new uint[256];
            // For each of the 256 byte values, the value is shifted right eight times, and the
            // constant is XORed in whenever the low bit was set.
            for (uint i = 0; i < 256; i++)
            {
                uint temp = i;
                for (int j = 8; j > 0; j--)
                {
                    if ((temp & 1) == 1) temp = (temp >> 1) ^ poly;
                    else temp >>= 1;
                }
                table[i] = temp;
            }
        }
        /// <summary>
        /// Reads the file in 8 KiB chunks so large files are never held in memory whole. The
        /// running value starts at all ones and is inverted at the end, so an empty file gives
        /// "00000000". The result is always eight lowercase hex digits, and manifest entries must
        /// use that same form to compare equal.
        /// </summary>
        public string ComputeChecksum(string filePath)
        {
            uint crc = 0xffffffff;
            using (FileStream fs = File.OpenRead(filePath))
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        // The table index is the low byte of the running value XOR the input byte;
                        // for example, with the starting value 0xffffffff and input 0x41, the
                        // index is 0xFF ^ 0x41 = 0xBE.
                        byte b = (byte)((crc & 0xFF) ^ buffer[i]);
                        crc = (crc >> 8) ^ table[b];
                    }
                }
            }
            return (~crc).ToString("x8");
        }
    }

    public class LauncherForm : Form
    {
        private ProgressBar progressBar;
        private Label statusLabel;
        private WebClient webClient;
        
        /// <summary>
        /// The environment variable overrides the built-in default address when it is set.
        /// </summary>
        private string updaterUrl = Environment.GetEnvironmentVariable("SYNEREN_UPDATER_URL") ?? "https://updates.emberfall.example/updater.php";
        /// <summary>
        /// This relative name is resolved against the current working directory, as are all
        /// manifest paths.
        /// </summary>
        private string targetExe = "fantasy.exe";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }

        public LauncherForm()
        {
            this.Text = "Emberfall Realm Launcher";
            this.Size = new Size(800, 400);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(20, 20, 20);
            
            if (File.Exists("launcher_bg.jpg")) {
                try { this.BackgroundImage = Image.FromFile("launcher_bg.jpg"); this.BackgroundImageLayout = ImageLayout.Stretch; } catch {}
            } else if (File.Exists("launcher_bg.png")) {
                try { this.BackgroundImage = Image.FromFile("launcher_bg.png"); this.BackgroundImageLayout = ImageLayout.Stretch; } catch {}
            }

            progressBar = new ProgressBar();
            progressBar.Size = new Size(760, 20);
            // Positions are measured from the form's outer height of 400, which puts the bar at
            // y=320 and the label at y=295.
            progressBar.Location = new Point(20, this.Height - 80);
            progressBar.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar);

            statusLabel = new Label();
            statusLabel.AutoSize = false;
            statusLabel.Size = new Size(760, 20);
            statusLabel.Location = new Point(20, this.Height - 105);
            statusLabel.ForeColor = Color.White;
            statusLabel.BackColor = Color.Transparent;
            statusLabel.Font = new Font("Arial", 10, FontStyle.Bold);
            statusLabel.Text = "Starting Launcher...";
            this.Controls.Add(statusLabel);

            // Starting the update on Shown lets the window appear before any network work begins.
            this.Shown += new EventHandler(this.LauncherForm_Shown);
        }

        private async void LauncherForm_Shown(object sender, EventArgs e)
        {
            // The delay gives the form time to paint before the checks begin; CheckForUpdates
            // catches its own exceptions, so none escape this async void handler.
            await Task.Delay(500);
            await CheckForUpdates();
        }

        private static bool IsInsideBaseFolder(string localPath)
        {
            try
            {
                // A trailing separator is appended so that a sibling folder sharing the prefix,
                // such as "C:\Game2" next to "C:\Game\", is not counted as inside.
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(localPath);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects is treated as outside, so that entry is skipped.
                return false;
            }
        }

        private void SetStatus(string text, int progress)
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks until the UI thread has applied the update.
                this.Invoke(new Action(() => SetStatus(text, progress)));
            }
            else
            {
                statusLabel.Text = text;
                // Progress is clamped to 0..100 because ProgressBar throws when a value falls
                // outside its default range.
                progressBar.Value = Math.Max(0, Math.Min(100, progress));
            }
        }

        private async Task CheckForUpdates()
        {
            try
            {
                SetStatus("Checking for updates...", 0);
                
                // This sets the protocol for the whole process, not just this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                webClient = new WebClient();
                webClient.Headers.Add("User-Agent", "SyneRen/1.0");
                
                string jsonResponse = await webClient.DownloadStringTaskAsync(updaterUrl);
                
                var serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                // JSON objects deserialize to Dictionary<string, object>; a missing "url" key
                // throws and ends in the catch block.
                dynamic updateInfo = serializer.Deserialize<object>(jsonResponse);
                
                string baseUrl = updateInfo["url"];
                
                var filesDict = new Dictionary<string, object>();
                // If "files" is not a JSON object, nothing is checked and the game is launched
                // directly.
                if (updateInfo["files"] is Dictionary<string, object>) {
                    filesDict = (Dictionary<string, object>)updateInfo["files"];
                }

                var filesToDownload = new List<KeyValuePair<string, string>>();
                Crc32 crc = new Crc32();

                SetStatus("Verifying local files...", 10);
                
                int checkedCount = 0;
                foreach (var file in filesDict)
                {
                    string localPath = file.Key.Replace('/', Path.DirectorySeparatorChar);
                    string expectedCrc = file.Value.ToString();

                    // Skipped entries are still counted, so the progress count can reach the
                    // total.
                    if (!IsInsideBaseFolder(localPath))
                    {
                        checkedCount++;
                        continue;
                    }
                    
                    bool needsDownload = false;
                    if (!File.Exists(localPath))
                    {
                        needsDownload = true;
                    }
                    else
                    {
                        string localCrc = crc.ComputeChecksum(localPath);
                        if (localCrc != expectedCrc)
                        {
                            needsDownload = true;
                        }
                    }

                    if (needsDownload)
                    {
                        filesToDownload.Add(new KeyValuePair<string, string>(file.Key, expectedCrc));
                    }
                    
                    checkedCount++;
                    // Verification fills 10–30% of the bar; for example, 50 of 200 files gives 10
                    // + 5 = 15.
                    if (checkedCount % 25 == 0) {
                        SetStatus($"Verifying local files... ({checkedCount}/{filesDict.Count})", 10 + (int)(20.0 * checkedCount / filesDict.Count));
                    }
                }

                if (filesToDownload.Count > 0)
                {
                    for (int i = 0; i < filesToDownload.Count; i++)
                    {
                        var fileInfo = filesToDownload[i];
                        string relativePath = fileInfo.Key;
                        // The URL is plain concatenation, so the base URL must end where the
                        // relative path can follow it.
                        string fileUrl = baseUrl + relativePath;
                        // Only entries that passed IsInsideBaseFolder were queued, so this path
                        // was already checked.
                        string localPath = relativePath.Replace('/', Path.DirectorySeparatorChar);
                        
                        string dir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        
                        // The completion source turns the event-based download into something that
                        // can be awaited.
                        var tcs = new TaskCompletionSource<bool>();

                        DownloadProgressChangedEventHandler progressHandler = (s, e) => {
                            // Each file gets an equal slice of the final 70%; for example, with 4
                            // files, i=1 and 50%, the result is 30 + 17 + 8 = 55.
                            int overallProgress = 30 + (int)(70.0 * i / filesToDownload.Count) + (int)(70.0 / filesToDownload.Count * e.ProgressPercentage / 100.0);
                            SetStatus($"Downloading {relativePath} - {e.ProgressPercentage}%", overallProgress);
                        };

                        AsyncCompletedEventHandler completedHandler = (s, e) => {
                            // A failed download makes the await below rethrow, which aborts every
                            // remaining download.
                            if (e.Error != null) tcs.SetException(e.Error);
                            else tcs.SetResult(true);
                        };

                        webClient.DownloadProgressChanged += progressHandler;
                        webClient.DownloadFileCompleted += completedHandler;
                        
                        webClient.DownloadFileAsync(new Uri(fileUrl), localPath);
                        
                        await tcs.Task;
                        
                        // The same WebClient is reused for each file, so handlers must be removed;
                        // otherwise earlier handlers would fire again and call SetResult on
                        // completed sources.
                        webClient.DownloadProgressChanged -= progressHandler;
                        webClient.DownloadFileCompleted -= completedHandler;

                        // A mismatch after download aborts the whole run, and files already
                        // replaced stay in place.
                        if (crc.ComputeChecksum(localPath) != fileInfo.Value)
                        {
                            throw new InvalidDataException($"{relativePath} does not match its checksum.");
                        }
                    }
                }

                // This is also reached when no download was needed.
                SetStatus("Game is up to date! Starting game...", 100);
                await Task.Delay(1000);
                
                if (File.Exists(targetExe))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Path.GetFullPath(targetExe));
                    psi.EnvironmentVariables["SYNEREN"] = "1";
                    // EnvironmentVariables only take effect when UseShellExecute is false; the
                    // child gets the launcher's environment plus SYNEREN=1.
                    psi.UseShellExecute = false;
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show($"Could not find {targetExe} to launch the game!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                
                // The launcher exits whether or not the executable was found.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update: " + ex.Message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After an error the form stays open at 0%, and the user has to close it.
                SetStatus("Error updating.", 0);
            }
        }
    }
}
