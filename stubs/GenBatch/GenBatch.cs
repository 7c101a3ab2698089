// Stand-in for DaldeVo's batch interpreter GenBatch.exe, a whole host program that can't be had here.
// It takes the files named after IN= and OUT= in its arguments, relative to its working folder,
// and writes the IN file's lines to the OUT file: exit code 0, or 3 when the IN file can't be read.
namespace GenBatch
{
    using System;
    using System.IO;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            string input = null;
            string output = null;
            foreach (string arg in args)
            {
                string value = arg.Substring(arg.IndexOf('=') + 1).TrimEnd(',');
                int width = value.LastIndexOf('/');
                if (width > 0)
                {
                    value = value.Substring(0, width);
                }
                value = value.Trim('"');
                if (arg.StartsWith("IN="))
                {
                    input = value;
                }
                else if (arg.StartsWith("OUT="))
                {
                    output = value;
                }
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(input);
            }
            catch (Exception)
            {
                return 3;
            }
            File.WriteAllLines(output, lines);
            return 0;
        }
    }
}
