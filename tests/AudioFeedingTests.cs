/*
 * Tests AudioFeedingClass over pseudo-terminal links. Peer starts a helper process and waits for
 * the link it makes. That helper is either a Python stub given the link and a temporary folder of
 * two files, or socat joining two links so a test writes the replies itself. xUnit builds a new
 * ScannerTests for each test, so every test gets fresh files, link and port. Dispose closes, kills
 * and deletes these in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyriLia.Tests
{
    /// <summary>Runs a program that makes a pty link, from when the link is there until disposed.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process Process;
        readonly string Link;

        internal Peer(string FileName, string Arguments, string Link)
        {
            this.Link = Link;
            Process = Process.Start(new ProcessStartInfo(FileName, Arguments) { UseShellExecute = false });
            // This polls every 100 ms for up to about ten seconds. If the link never appears, the
            // constructor returns anyway.
            for (int i = 0; i < 100 && !File.Exists(Link); i++) Thread.Sleep(100);
        }

        internal static SerialPort Open(string Link)
        {
            // The ten-second read timeout makes a silent peer fail the test instead of hanging it.
            var Port = new SerialPort(Link) { ReadTimeout = 10000 };
            Port.Open();
            return Port;
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit();
            File.Delete(Link);
        }
    }

    public class ScannerTests : IDisposable
    {
        readonly Peer Scanner;
        readonly string Link = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// First is all zeros. Second is 32845 bytes of data from a fixed seed, so its content is
        /// the same on every run.
        /// </summary>
        readonly byte[] First = new byte[300], Second = new byte[256 * 128 + 77];
        readonly SerialPort Port;
        readonly AudioFeedingClass AudioFeeding;

        public ScannerTests()
        {
            new Random(1).NextBytes(Second);
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, "a.wav"), First);
            File.WriteAllBytes(Path.Combine(Folder, "b.wav"), Second);
            string Stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/scanner.py"));
            Scanner = new Peer("python3", Stub + " " + Link + " " + Folder, Link);
            Port = Peer.Open(Link);
            AudioFeeding = new AudioFeedingClass(Port);
        }

        public void Dispose()
        {
            Port.Close();
            Scanner.Dispose();
            Directory.Delete(Folder, true);
        }

        [Fact]
        public void EntersAndLeavesAudioFeedingMode()
        {
            Assert.True(AudioFeeding.GotoAudioFeedingMode());
            Assert.True(AudioFeeding.ExitAudioFeedingMode());
        }

        [Fact]
        public void ListsTheFilesUntilTheLast()
        {
            Assert.True(AudioFeeding.GotoAudioFeedingMode());
            Assert.True(AudioFeeding.GetInfo(out string[] Info));
            Assert.Equal(new[] { "a.wav", "300" }, Info.Skip(2).Take(2));
            Assert.True(AudioFeeding.GetNextFile());
            Assert.True(AudioFeeding.GetInfo(out Info));
            Assert.Equal(new[] { "b.wav", Second.Length.ToString() }, Info.Skip(2).Take(2));
            Assert.False(AudioFeeding.GetNextFile());
        }

        [Fact]
        public void DownloadsTheChosenFile()
        {
            Assert.True(AudioFeeding.GotoAudioFeedingMode());
            Assert.True(AudioFeeding.GetNextFile());
            AudioFeeding.DecideFile();
            var ProgressBar = new ToolStripProgressBar();
            string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyriLia.log");
            // Deleting the shared log first means the checks below see only lines written by this
            // download.
            File.Delete(LogFile);

            Assert.Equal(Second, AudioFeeding.GetWaveFile(ProgressBar, (ulong)Second.Length));
            Assert.Equal(100, ProgressBar.Value);
            string Log = File.ReadAllText(LogFile);
            Assert.Contains("\tTx\tAUF\tDATA\tACK\t", Log);
            Assert.Contains("\tRx\tAUF\tDATA\t0\t", Log);
        }
    }

    public class ReplyRuleTests
    {
        static string Packet(string Text)
        {
            // Appends a tab and the sum of the character codes of the text plus that tab, modulo
            // 0x10000. For "A" that is 65 + 9 = 74, giving "A\t74".
            return Text + "\t" + (Text + "\t").Sum(c => c) % 0x10000;
        }

        [Fact]
        public void ReplyRules()
        {
            string A = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), B = A + "b";
            // Peer waits for and later deletes link B only; link A is deleted by hand below.
            using (new Peer("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B, B))
            using (SerialPort ProgramSide = Peer.Open(A), ScannerSide = Peer.Open(B))
            {
                var AudioFeeding = new AudioFeedingClass(ProgramSide);
                Func<string, bool> Answered = Reply =>
                {
                    // The reply is queued on the scanner side before the call, so it is already
                    // waiting when the call reads.
                    ScannerSide.WriteLine(Reply);
                    return AudioFeeding.GotoAudioFeedingMode();
                };

                // This reply's last field is not the computed sum, so it is rejected. Of the
                // replies checked, only STS with OK or with no status field count as success.
                Assert.False(Answered("AUF\tSTS\tOK\t1"));
                Assert.True(Answered(Packet("AUF\tSTS\tOK")));
                Assert.False(Answered(Packet("AUF\tSTS\tERR")));
                Assert.False(Answered(Packet("AUF\tSTS\tNG")));
                Assert.False(Answered(Packet("AUF\tSTS\tBUSY")));
                Assert.True(Answered(Packet("AUF\tSTS")));

                ScannerSide.WriteLine(Packet("AUF\tINFO\tERR"));
                // GetInfo still returns true for an INFO reply whose third field is ERR, so a
                // caller like ShowFile takes ERR as the file name.
                Assert.True(AudioFeeding.GetInfo(out string[] Info));
                Assert.Equal("ERR", Info[2]);
            }
            File.Delete(A);
        }
    }
}
