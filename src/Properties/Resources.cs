namespace TalraDex.Properties
{
    using System.Drawing;

    internal class Resources
    {
        internal static Icon Jalririo
        {
            get
            {
                return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("TalraDex.Properties.Jalririo.ico"));
            }
        }
    }
}
