/*
 * Reads a delay in seconds from the file's first line and blocks the current thread for that long,
 * rounded to whole milliseconds: 0.25 sleeps 250 ms.
 */
namespace TorbeRel
{
    using System;
    using System.Threading;
    using System.IO;
    internal class Qtimedelay
    {
        public Qtimedelay(string file)
        {
            StreamReader reader = new StreamReader(file);
            var rtimedelay = Convert.ToDouble(reader.ReadLine());
            reader.Close();
            int sleepTime = Convert.ToInt32(Math.Round(1000 * rtimedelay));
            Thread.Sleep(sleepTime);
        }
    }
}
