namespace TalraDex
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args[0] == "Genbatch")
            {
                Application.Run(new Genbatch(args[1]));
            }
            else
            {
                Activator.CreateInstance(Type.GetType("TorbeRel." + args[0]), args[1]);
            }
        }
    }
}
