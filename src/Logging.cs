using System;
using System.IO;

namespace SyriLia
{
    /// <summary>
    /// Appends each line, behind the local time and a tab, to SyriLia.log beside the program.
    /// </summary>
    static class Logging
    {
        internal static void WriteLine(string Text)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyriLia.log"),
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + Text + Environment.NewLine);
        }
    }
}
