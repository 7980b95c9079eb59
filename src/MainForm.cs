/*
 * A Windows Forms window drives a scanner over a serial port through AudioFeedingClass. The port
 * and its AudioFeedingClass are created by Connect and used by Next, Download and Disconnect. The
 * current file's name and size are set by ShowFile and read later by Download. SetConnected
 * enables the file buttons only while connected.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace SyriLia
{
    /// <summary>
    /// Opens the chosen port, enters audio feeding mode, steps through the scanner's files,
    /// downloads the chosen one and leaves the mode again.
    /// </summary>
    class MainForm : Form
    {
        ComboBox PortBox = new ComboBox { Width = 200 };
        Button ConnectButton = new Button { Text = "Connect" };
        Button NextButton = new Button { Text = "Next" };
        Button DownloadButton = new Button { Text = "Download" };
        Button DisconnectButton = new Button { Text = "Disconnect" };
        Label FileLabel = new Label { AutoSize = true };
        ToolStripProgressBar ProgressBar = new ToolStripProgressBar();
        SerialPort ComPort;
        AudioFeedingClass AudioFeeding;
        /// <summary>
        /// These hold the name and size of the file last reported by ShowFile. Download uses the
        /// size for its progress and the name as the suggested save name.
        /// </summary>
        string FileName;
        ulong FileSize;

        internal MainForm()
        {
            Text = "SyriLia";
            Width = 560;
            Height = 160;
            PortBox.Items.AddRange(SerialPort.GetPortNames());

            var Panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Panel.Controls.AddRange(new Control[] { PortBox, ConnectButton, NextButton, DownloadButton, DisconnectButton, FileLabel });
            var Status = new StatusStrip();
            Status.Items.Add(ProgressBar);
            Controls.Add(Panel);
            Controls.Add(Status);

            ConnectButton.Click += Connect;
            NextButton.Click += Next;
            DownloadButton.Click += Download;
            DisconnectButton.Click += Disconnect;
            // The form starts with only Connect enabled, since the other handlers use
            // AudioFeeding, which is null until Connect runs.
            SetConnected(false);
        }

        void SetConnected(bool Connected)
        {
            ConnectButton.Enabled = !Connected;
            NextButton.Enabled = DownloadButton.Enabled = DisconnectButton.Enabled = Connected;
        }

        void Connect(object sender, EventArgs e)
        {
            ComPort = new SerialPort(PortBox.Text);
            ComPort.Open();
            AudioFeeding = new AudioFeedingClass(ComPort);
            // On failure the port is closed again and the buttons stay as they were, so another
            // port can be picked and tried.
            if (!AudioFeeding.GotoAudioFeedingMode())
            {
                ComPort.Close();
                MessageBox.Show("Could not enter audio feeding mode");
                return;
            }
            SetConnected(true);
            ShowFile();
        }

        void ShowFile()
        {
            if (AudioFeeding.GetInfo(out string[] Info))
            {
                // The reply's third field is taken as the name and the fourth as the byte count.
                // ulong.Parse throws if that field is not a plain number.
                FileName = Info[2];
                FileSize = ulong.Parse(Info[3]);
                FileLabel.Text = FileName + "  " + FileSize + " bytes";
            }
            else
            {
                FileLabel.Text = "No file information";
            }
        }

        void Next(object sender, EventArgs e)
        {
            if (AudioFeeding.GetNextFile())
            {
                ShowFile();
            }
            else
            {
                MessageBox.Show("There is no next file");
            }
        }

        void Download(object sender, EventArgs e)
        {
            AudioFeeding.DecideFile();
            ProgressBar.Value = 0;
            Cursor.Current = Cursors.WaitCursor;
            // The download runs on the UI thread, so the wait cursor is set by hand around it. A
            // null result skips the save dialog.
            byte[] Data = AudioFeeding.GetWaveFile(ProgressBar, FileSize);
            Cursor.Current = Cursors.Default;
            if (Data == null)
            {
                return;
            }
            using (var Dialog = new SaveFileDialog { FileName = FileName })
            {
                if (Dialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllBytes(Dialog.FileName, Data);
                }
            }
        }

        void Disconnect(object sender, EventArgs e)
        {
            // Audio feeding mode is left before the port is closed, as that request needs the port
            // open. Its result is ignored.
            AudioFeeding.ExitAudioFeedingMode();
            ComPort.Close();
            SetConnected(false);
        }
    }
}
