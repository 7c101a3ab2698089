/*
 * Reads a request file that describes a file-open dialog, shows that dialog, and then overwrites
 * the same file with the outcome, so the request and the reply share one path. Utils.readString
 * strips the delimiter characters that wrap each quoted line of the request. Qfilename reads its
 * inputs in a fixed line order: title, target directory, starting directory, multiselect flag,
 * help flag, extension, filter count and then the filter entries. The reply's first line is a
 * status count or a negative code. Utils also holds helpers that place a form on its screen and
 * build an operating-system label.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace TorbeRel
{
public static class Utils
{

    /// <summary>
    /// Drops the first and last character of the line, so 'abc' becomes abc; an empty line makes
    /// Substring(1) throw ArgumentOutOfRangeException.
    /// </summary>
    public static string readString(StreamReader sr)
    {
        string s = sr.ReadLine().Substring(1);
        return s.Substring(0, s.Length - 1);
    }

    public static string readString(string text)
    {
        string s = text.Substring(1);
        return s.Substring(0, s.Length - 1);
    }
    #region "Form Positioning"
    /// <summary>
    /// Works inside the working area of the screen that holds the form's current location. For
    /// example, with a working area starting at 0 and 1920 wide, a form 800 wide and a border 2
    /// wide, Center gives (1920 - 800 - 2) / 2 = 559.
    /// </summary>
    public static void positionForm(Form form, horizontalPosition hP, verticalPosition vP)
    {
        Screen theScreen = Screen.FromPoint(form.Location);
        Size border = SystemInformation.Border3DSize;
        int newLeft = 0;
        int newTop = 0;
        int margin = 3;

        if (hP == horizontalPosition.Left)
            newLeft = theScreen.WorkingArea.Left + margin;
        else if (hP == horizontalPosition.Center)
            newLeft = theScreen.WorkingArea.Left + (theScreen.WorkingArea.Width - form.Width - border.Width) / 2;
        else if (hP == horizontalPosition.Right)
            newLeft = theScreen.WorkingArea.Right - form.Width - border.Width - margin;

        if (vP == verticalPosition.Top)
            newTop = theScreen.WorkingArea.Top + margin;
        else if (vP == verticalPosition.Center)
            newTop = theScreen.WorkingArea.Top + (theScreen.WorkingArea.Height - form.Height - border.Height) / 2;
        else if (vP == verticalPosition.Bottom)
            newTop = theScreen.WorkingArea.Bottom - form.Height - border.Height;

        form.Top = newTop;
        form.Left = newLeft;
    }

    public enum horizontalPosition
    {

        Left,
        Center,
        Right
    }

    public enum verticalPosition
    {

        Top,
        Center,
        Bottom
    }
    #endregion

    #region " Version Info"
    public static string getOSInfo(bool appendServicePack)
    {
        OperatingSystem os = Environment.OSVersion;
        Version vs = os.Version;

        string OsString = "";

        // Determine the platform. 
        if (os.Platform == PlatformID.Win32Windows)
        {

            // Least common denominator for 'regular' Windows OSes: Win95
            switch (vs.Minor)
            {
                case 0:
                    OsString = "95";
                    break;
                case 10:
                    if (vs.Revision.ToString() == "2222A")
                        OsString = "98SE";
                    else
                        OsString = "98";
                    break;
                case 90:
                    OsString = "Me";
                    break;
                default:
                    break;
            }
        }
        else if (os.Platform == PlatformID.Win32NT)
        {

            switch (vs.Major)
            {
                case 3:
                    OsString = "NT 3.51";
                    break;
                case 4:
                    OsString = "NT 4.0";
                    break;
                case 5:
                    if (vs.Minor == 0)
                        OsString = "2000";
                    else
                        OsString = "XP";
                    break;
                case 6:
                    if (vs.Minor == 0)
                        OsString = "Vista";
                    else
                        OsString = "7";
                    break;
                default:
                    break;
            }
        }

        // The "Windows " prefix, service pack and bitness are added only when a label was found
        // and appendServicePack is true; otherwise the bare label such as "XP" is returned.
        if (OsString != "" & appendServicePack)
        {
            OsString = "Windows " + OsString;
            if (os.ServicePack != "")
            {
                OsString += " " + os.ServicePack;
            }

            string WOW;
            // PROCESSOR_ARCHITEW6432 is set for a 32-bit process on 64-bit Windows, so it takes
            // precedence and reports the real machine architecture.
            WOW = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // Any non-empty value whose first three characters are not "x86" (case-insensitive)
            // counts as 64-bit.
            int WOWvalue =  (!String.IsNullOrEmpty(WOW) & String.Compare(WOW, 0, "x86", 0, 3, true) != 0) ? 64 : 32;
            OsString += " " + WOWvalue.ToString() + "-bit";
        }
        return OsString;
        #endregion

    }
}
class Qfilename
{
	public Qfilename(string file)
	{
        string MyTitle, Oldpath, Newpath, Ext, thePath;
        bool MyMultiselect, MyShowHelp;
        int MyCount;
        string MyFilter = "";

        StreamReader sr = new StreamReader(file);
        MyTitle = Utils.readString(sr);                 // dialog title
        Newpath = Utils.readString(sr);                 // where to go
        Oldpath = Utils.readString(sr);                 // starting directory
        // Only the exact text "YES" enables multiselect; any other line, including a null at end
        // of file, leaves it off.
        MyMultiselect = (sr.ReadLine() == "YES");       // multi file select
        MyShowHelp = (sr.ReadLine() == "OLD");          // show the help btn
        Ext = sr.ReadLine();                            // file extension
        // Convert.ToInt16 on a null line gives 0, so no filter entries are read.
        MyCount = Convert.ToInt16(sr.ReadLine());       // number of filter entries

        int i;
        // Entries are joined with "|", so "Text|*.txt" and "All|*.*" become "Text|*.txt|All|*.*",
        // the pair format the dialog's Filter expects.
        for (i = 0; i < MyCount; i++)
        {
            string MyFilterValue = Utils.readString(sr);
            if (i == 0)
                MyFilter = MyFilterValue;
            else
                MyFilter = MyFilter + "|" + MyFilterValue;
        }
        sr.Close();

        // open the file for writing
        StreamWriter sw = new StreamWriter(file);
        
        try
        {
            // The starting directory is set first so that a relative Newpath resolves against it;
            // a failure here falls through to the outer catch and yields "-2 :".
            Directory.SetCurrentDirectory(Oldpath);
            if (Newpath != "")
            {
                try
                {
                    Directory.SetCurrentDirectory(Newpath);
                }
                catch (Exception)
                {
                    // The requested directory is not available: report it and stop.
                    sw.WriteLine("-1 :"); sw.Close();
                    return;
                }
            }

            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Title = MyTitle;
            ofd.InitialDirectory = Directory.GetCurrentDirectory();
            ofd.Filter = MyFilter;
            ofd.FilterIndex = 0;
            ofd.Multiselect = MyMultiselect;
            ofd.ShowHelp = MyShowHelp;

            DialogResult MyDialogResult = ofd.ShowDialog();
            ofd.Dispose();

            if (MyDialogResult == DialogResult.OK)
            {
                string[] sel = ofd.FileNames;
                // The reported directory is taken from the first selected file only.
                thePath = Path.GetDirectoryName(sel[0]);


                // The reply holds the count, the quoted directory and three quoted lines per file.
                // For example, C:\a\b.txt gives 'C:\a\b.txt', 'b' and 'txt'. A lone ":" ends the
                // reply.
                sw.WriteLine(sel.Length + " :");
                sw.WriteLine("'" + thePath + "' :");

                //write out the full and short filenames...

                foreach (string fileName in sel)
                {
                    sw.WriteLine("'" + fileName + "'");
                    sw.WriteLine("'" + Path.GetFileNameWithoutExtension(fileName) + "'");
                    sw.WriteLine("'" + Path.GetExtension(fileName).Replace(".", "") + "'");

                }
                sw.WriteLine(":");
            }
            else
            {
                //no files selected
                sw.WriteLine("0 :");
            }
        }
        catch (Exception)
        {
            sw.WriteLine("-2 :");
        }
        sw.Close();
        
        }
}
}
