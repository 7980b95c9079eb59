/*
 * Runs a line-based serial protocol with a device that feeds audio files. Each request is a
 * tab-separated text packet: "AUF", a command, optional tokens, then a 16-bit character-sum
 * checksum. Each reply is read as one line and checked the same way. Mode switching, file queries
 * and accept/skip calls each write one packet, and most then block for one reply, so calls must
 * run one at a time on the shared port. GetWaveFile downloads a file as numbered blocks,
 * acknowledging each one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;

namespace SyriLia
{
    class AudioFeedingClass
    {
        /// <summary>
        /// Every packet goes through this one port, which this class never opens or closes.
        /// </summary>
        SerialPort ComPort;
        internal AudioFeedingClass(SerialPort ComPort)
        {
            this.ComPort = ComPort;
        }

        internal bool GotoAudioFeedingMode()
        {
            TransferPacket("STS", new string[] { "ON" });
            // Passing true also requires the reply's third token to be "OK", but only when the
            // reply has at least four tokens.
            return ReceivePacket(true);
        }

        internal bool ExitAudioFeedingMode()
        {
            TransferPacket("STS", new string[] { "OFF" });
            return ReceivePacket(true);
        }

        internal bool GetInfo(out string[] Parameters)
        {
            TransferPacket("INFO", null);
            // Only the checksum decides success here, and Parameters receives the whole token
            // array, including "AUF", the command and the checksum, or null on failure.
            return ReceivePacket(out Parameters, false);
        }

        internal void DecideFile()
        {
            // No reply is read after accepting a file, so the next call's ReadLine sees the
            // device's next line.
            TransferPacket("INFO", new string[] { "ACK" });
        }

        internal bool GetNextFile()
        {
            TransferPacket("INFO", new string[] { "NAK" });
            return ReceivePacket(true);
        }

        internal byte[] GetWaveFile(ToolStripProgressBar ProgressBar, ulong FileSize)
        {
            // Block numbers start at 1 and wrap modulo 256, so after block 255 the next expected
            // number is 0.
            uint ExpectBlockNum = 1;
            List<byte> WaveData = new List<byte>();

            TransferPacket("DATA", null);

            for (; ; )
            {
                string[] Reply;

                if (ReceivePacket(out Reply, false))
                {
                    if (Reply[2] == "EOT")  //回答COMMANDが"EOT(終了)"だった場合
                    {
                        TransferPacket("DATA", new string[] { "ACK" });
                        return WaveData.ToArray();
                    }
                    else if (Reply[2] == "CAN")  //回答COMMANDが"CAN(キャンセル)"だった場合
                    {
                        TransferPacket("DATA", new string[] { "ACK" });

                        MessageBox.Show("Recied \"Cancel\" response");
                        return null;
                    }
                    else if (UInt16.TryParse(Reply[2], out UInt16 CurrentBlockNum))    //blk_numにデータがあるか
                    {
                        if (ExpectBlockNum == CurrentBlockNum)  //blk_numが期待値かどうか
                        {
                            string Data = Reply[3];
                            // The payload is read two hex digits per byte, so "0A1F" adds 0x0A and
                            // then 0x1F.
                            for (int i = 0; i < Data.Length; i += 2)
                            {
                                if (byte.TryParse(Data.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out byte bData))
                                {
                                    WaveData.Add(bData);
                                }
                                else
                                {
                                    MessageBox.Show("Recied Data Error\n" + Data);
                                    return null;
                                }
                            }

                            // The device gets ACK only after the whole block has been decoded.
                            TransferPacket("DATA", new string[] { "ACK" });

                            ExpectBlockNum += 1;
                            ExpectBlockNum &= 0xFF;

                            if (ProgressBar != null)
                            {
                                try
                                {
                                    //進行度の表示
                                    ulong PerCent = ((ulong)WaveData.Count * 100 * 10 / FileSize + 5) / 10;

                                    // PerCent rounds to the nearest whole percent: 1234 of 10000
                                    // bytes gives 1234*1000/10000 = 123, plus 5 is 128, divided by
                                    // 10 is 12.
                                    int PerCentValue = (int)PerCent;

                                    // Updating only when the value changes keeps DoEvents calls to
                                    // about one per percent.
                                    if (ProgressBar.Value != PerCentValue)
                                    {
                                        ProgressBar.Value = PerCentValue;

                                        var Cur = Cursor.Current;

                                        // DoEvents lets the form repaint during this blocking
                                        // loop, and the cursor from before it is put back
                                        // afterwards.
                                        Application.DoEvents();
                                        Cursor.Current = Cur;
                                    }
                                }
                                catch (System.NullReferenceException) { return null; }
                            }
                        }
                        else
                        {
                            // A valid number that is out of sequence ends the download; the branch
                            // below handles a non-numeric command token.
                            MessageBox.Show("blk_num Error\nrcev=" + Reply[2] + "\nexpectation=" + ExpectBlockNum);
                            return null;
                        }
                    }
                    else
                    {
                        MessageBox.Show("blk_num Error\nrcev=" + Reply[2] + "\nexpectation=" + ExpectBlockNum);
                        return null;
                    }
                }
                else
                {
                    // With response checking off, false here means the line failed the checksum or
                    // had no parsable checksum.
                    MessageBox.Show("Check sum error\n");
                    return null;
                }
            }
        }

        /// <summary>
        /// Sums every character, tabs included, into a 16-bit checksum and appends it in decimal
        /// with no trailing tab. For example, "AUF\tINFO\t" sums to 538, so the line sent is
        /// "AUF\tINFO\t538" followed by the port's newline.
        /// </summary>
        private void TransferPacket(string Command, string[] Tokens)
        {
            StringBuilder sb = new StringBuilder("AUF\t");

            sb.Append(Command + '\t');

            if (Tokens != null)
            {
                foreach (string s in Tokens)
                {
                    sb.Append(s + '\t');
                }
            }

            //CheckSum生成
            uint CheckSum = 0;
            for (int i = 0; i < sb.Length; i++)
            {
                CheckSum += sb[i];
                // Masking at each step keeps the sum in 0..65535, the same as 16-bit wraparound.
                CheckSum &= 0xFFFF;
            }

            sb.Append(CheckSum);

            string send = sb.ToString();
            ComPort.WriteLine(send);

            Logging.WriteLine("Tx\t" + send);
        }

        private bool ReceivePacket(bool bCheckResponse)
        {
            return ReceivePacket(out _, bCheckResponse);
        }

        /// <summary>
        /// Recomputes the checksum over every token except the last, adding one tab per token to
        /// mirror TransferPacket, and compares it with the last token read as a decimal number. A
        /// line with fewer than two tokens always fails.
        /// </summary>
        private bool ReceivePacket(out string[] response, bool bCheckResponse)
        {
            bool bResult = false;
            // This message stands unless the response check below replaces it.
            string ErrorMsg = "Checksum Error";

            string receive = ComPort.ReadLine();

            //CheckSum生成
            string[] Tokens = receive.Split('\t');
            if (2 <= Tokens.Length)
            {
                uint CheckSum = 0;

                for (int i = 0; i < Tokens.Length - 1; i++)
                {
                    foreach (char ch in Tokens[i])
                    {
                        CheckSum += ch;
                        CheckSum &= 0xFFFF;
                    }
                    CheckSum += '\t';
                    CheckSum &= 0xFFFF;
                }

                //最後のパラメータはCheckSum
                if (uint.TryParse(Tokens[Tokens.Length - 1], out uint ReceiveCheckSum))
                {
                    bResult = (CheckSum == ReceiveCheckSum);
                }
            }

            if ((4 <= Tokens.Length) && bCheckResponse )
            {
                switch (Tokens[2])  //CMD番号
                {
                    case "OK":
                        // "OK" leaves the checksum result as it was rather than forcing success.
                        break;

                    case "ERR":
                        bResult = false;
                        ErrorMsg = "ERR Response";
                        break;

                    case "NG":
                        bResult = false;
                        ErrorMsg = "NG Response";
                        break;

                    default:
                        bResult = false;
                        ErrorMsg = "Illegal Response";
                        break;
                }
            }

            if (bResult)
            {
                // Tokens are handed out only on success; failures yield null.
                response = Tokens;
                Logging.WriteLine("Rx\t" + receive);
            }
            else
            {
                response = null;
                Logging.WriteLine(ErrorMsg + "\t" + receive);
            }

            return bResult;
        }
    }
}
