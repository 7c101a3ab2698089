/*
 * File-driven helpers that read a request from a text file, act on it and then overwrite the same
 * file with the answer. Rgbconvert turns each colour line into its complement and writes the
 * results back. Qyesno shows a message box and Qdirectory shows a folder picker; each writes a
 * numeric status line ending in " :". In every case the reader is closed before a writer opens the
 * same path, so the request is fully read before the file is truncated.
 */
namespace TorbeRel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    internal class Rgbconvert
    {
        /// <summary>
        /// Turns the hue half a circle by going to HSB and back. For (1, 0, 0), ConvertToHSB gives
        /// H 0, S 1, B 1; H becomes 180, huePrime is 3, secondary is 1, and the result is (0, 1,
        /// 1).
        /// </summary>
        internal static RGB GetContrast(double red, double green, double blue)
        {
            RGB rgb;
            rgb.R = red;
            rgb.G = green;
            rgb.B = blue;
            HSB hsb = ConvertToHSB(rgb);
            // Adding 180 or subtracting 180 maps a hue in [0, 360) back into [0, 360), which keeps
            // ConvertToRGB inside one of its sextant branches.
            if (hsb.H < 180.0)
            {
                hsb.H += 180.0;
            }
            else
            {
                hsb.H -= 180.0;
            }
            return ConvertToRGB(hsb);
        }

        /// <summary>
        /// Standard HSV-to-RGB conversion. Chroma is S times B, so the channels come out in the
        /// same scale as B. A huePrime outside 0 to 6 matches no branch and gives a grey of B minus
        /// chroma.
        /// </summary>
        internal static RGB ConvertToRGB(HSB hsb)
        {
            double chroma = hsb.S * hsb.B;
            double huePrime = hsb.H / 60.0;
            // Second-largest channel before the offset; at huePrime 3, 3 % 2 is 1, so the factor
            // is 1 and secondary equals chroma.
            double secondary = chroma * (1.0 - Math.Abs(huePrime % 2.0 - 1.0));
            double red = 0.0;
            double green = 0.0;
            double blue = 0.0;
            if (huePrime >= 0.0 && huePrime < 1.0)
            {
                red = chroma;
                green = secondary;
            }
            else if (huePrime >= 1.0 && huePrime < 2.0)
            {
                red = secondary;
                green = chroma;
            }
            else if (huePrime >= 2.0 && huePrime < 3.0)
            {
                green = chroma;
                blue = secondary;
            }
            else if (huePrime >= 3.0 && huePrime < 4.0)
            {
                green = secondary;
                blue = chroma;
            }
            else if (huePrime >= 4.0 && huePrime < 5.0)
            {
                red = secondary;
                blue = chroma;
            }
            else if (huePrime >= 5.0 && huePrime <= 6.0)
            {
                red = chroma;
                blue = secondary;
            }
            // The offset lifts every channel so that the largest one equals B.
            double match = hsb.B - chroma;
            return new RGB{ R = (red + match), G = (green + match), B = (blue + match) };
        }

        /// <summary>
        /// Brightness is the largest channel and saturation is the spread divided by it, so any
        /// non-negative scale (0 to 1 or 0 to 255) survives a round trip. For (0.2, 0.6, 0.4): max
        /// 0.6 is green, delta is 0.4, hue is 0.2 / 0.4 + 2 = 2.5, which gives 150 degrees, with S
        /// about 0.667 and B 0.6.
        /// </summary>
        internal static HSB ConvertToHSB(RGB rgb)
        {
            double r = rgb.R;
            double g = rgb.G;
            double b = rgb.B;
            double max = Max(r, g, b);
            double min = Min(r, g, b);
            double delta = max - min;
            double hue = 0.0;
            // A grey input has delta 0; hue and saturation both stay 0, which avoids dividing by
            // zero.
            if (delta != 0.0)
            {
                if (max == r)
                {
                    hue = (g - b) / delta;
                }
                else if (max == g)
                {
                    hue = (b - r) / delta + 2.0;
                }
                else
                {
                    hue = (r - g) / delta + 4.0;
                }
            }
            double hueDegrees = hue * 60.0;
            // When red is largest and green is below blue, hue comes out negative; adding 360
            // brings it into [0, 360).
            if (hueDegrees < 0.0)
            {
                hueDegrees += 360.0;
            }
            double brightness = max;
            double saturation = 0.0;
            if (delta != 0.0)
            {
                saturation = delta / brightness;
            }
            return new HSB{ H = hueDegrees, S = saturation, B = brightness };
        }

        private static double Max(double d1, double d2, double d3)
        {
            if (d1 <= d2)
            {
                return Math.Max(d2, d3);
            }
            return Math.Max(d1, d3);
        }

        private static double Min(double d1, double d2, double d3)
        {
            if (d1 >= d2)
            {
                return Math.Min(d2, d3);
            }
            return Math.Min(d1, d3);
        }

        public Rgbconvert(string file)
        {
            char[] separators = {' '};
            Regex regex = new Regex("[ ]{2,}", RegexOptions.None);
            List<RGB> colors = new List<RGB>();
            StreamReader streamReader = new StreamReader(file);
            try
            {
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    line = regex.Replace(line.Trim(), " ");
                    string[] parts = line.Split(separators);
                    RGB contrast = GetContrast(Convert.ToDouble(parts[0]), Convert.ToDouble(parts[1]), Convert.ToDouble(parts[2]));
                    colors.Add(contrast);
                }
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Dispose();
                }
            }
            // All results were kept in the list because this opens the same path and truncates it;
            // the trailing ":" line ends the output.
            StreamWriter streamWriter = new StreamWriter(file);
            foreach (RGB color in colors)
            {
                streamWriter.WriteLine("{0} {1} {2}", color.R, color.G, color.B);
            }
            streamWriter.WriteLine(":");
            streamWriter.Close();
        }

        internal struct HSB
        {
            internal double H;

            internal double S;

            internal double B;
        }

        internal struct RGB
        {
            internal double R;

            internal double G;

            internal double B;
        }
    }

        public class Qyesno
    {
        public Qyesno(string file)
        {
            StreamReader streamReader = new StreamReader(file);
            string title = Utils.readString(streamReader);
            // Convert.ToInt16 makes a count above 32767 throw; a count of 0 leaves the message
            // empty.
            int count = Convert.ToInt16(streamReader.ReadLine());
            string message = "";
            for (int i = 0; i < count; i++)
            {
                string part = Utils.readString(streamReader);
                part = part.Replace("@hrt", "\n");
                part = part.Replace("@tab", "\t");
                if (i == 0)
                {
                    message = part;
                }
                else
                {
                    message += part;
                }
            }
            string buttonsText = streamReader.ReadLine();
            // The name is parsed without regard to case, so "yesno" works as well as "YesNo"; an
            // unknown name throws before any dialog appears.
            MessageBoxButtons messageBoxButtons = (MessageBoxButtons)Enum.Parse(typeof(MessageBoxButtons), buttonsText, true);
            string iconText = streamReader.ReadLine();
            MessageBoxIcon messageBoxIcon = (MessageBoxIcon)Enum.Parse(typeof(MessageBoxIcon), iconText, true);
            streamReader.Close();
            DialogResult dialogResult = MessageBox.Show(message, title, messageBoxButtons, messageBoxIcon);
            StreamWriter streamWriter = new StreamWriter(file);
            // Cancel and Abort give -1, No and Ignore give 0, and Yes, OK and Retry give 1; any
            // other result writes nothing and leaves the file empty.
            if (dialogResult == DialogResult.Cancel || dialogResult == DialogResult.Abort)
            {
                streamWriter.WriteLine("-1 :");
            }
            else if (dialogResult == DialogResult.No || dialogResult == DialogResult.Ignore)
            {
                streamWriter.WriteLine("0 :");
            }
            else if (dialogResult == DialogResult.Yes || dialogResult == DialogResult.OK || dialogResult == DialogResult.Retry)
            {
                streamWriter.WriteLine("1 :");
            }
            streamWriter.Close();
        }
    }
        internal class Qdirectory
    {
        /// <summary>
        /// Request lines are title, working directory, root folder, initial folder and a new-folder
        /// flag; the first character of the title, root and initial lines is dropped. Answers are
        /// -1 when the root cannot be entered, -2 when the initial folder cannot be entered, -3 for
        /// any other exception, 0 for cancel, and 1 followed by the quoted path.
        /// </summary>
        public Qdirectory(string file)
        {
            StreamReader streamReader = new StreamReader(file);
            string title = Utils.readString(streamReader).Substring(1);
            string workingDirectory = Utils.readString(streamReader);
            string rootFolder = Utils.readString(streamReader).Substring(1);
            string initialFolder = Utils.readString(streamReader).Substring(1);
            string newFolderAnswer = streamReader.ReadLine();
            bool newFolderButton = true;
            // Only the exact text "NO" hides the new-folder button; any other text leaves it
            // shown.
            if (newFolderAnswer == "NO")
            {
                newFolderButton = false;
            }
            streamReader.Close();
            StreamWriter streamWriter = new StreamWriter(file);
            string selectedPath = "";
            try
            {
                // Setting the working directory first makes relative root and initial paths
                // resolve against it; it stays the process's current directory afterwards.
                Directory.SetCurrentDirectory(workingDirectory);
                if (rootFolder != "")
                {
                    try
                    {
                        if (rootFolder != "")
                        {
                            Directory.SetCurrentDirectory(rootFolder);
                        }
                    }
                    catch (Exception)
                    {
                        streamWriter.WriteLine("-1 :");
                        streamWriter.Close();
                        return;
                    }
                    selectedPath = this.ShowFBD(title, rootFolder, newFolderButton);
                }
                else
                {
                    try
                    {
                        if (initialFolder != "")
                        {
                            Directory.SetCurrentDirectory(initialFolder);
                        }
                    }
                    catch (Exception)
                    {
                        streamWriter.WriteLine("-2 :");
                        streamWriter.Close();
                        return;
                    }
                    {
                        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                        folderBrowserDialog.Description = title;
                        folderBrowserDialog.SelectedPath = initialFolder;
                        folderBrowserDialog.ShowNewFolderButton = newFolderButton;
                        DialogResult dialogResult = folderBrowserDialog.ShowDialog();
                        if (dialogResult == DialogResult.OK)
                        {
                            selectedPath = folderBrowserDialog.SelectedPath;
                        }
                        else
                        {
                            // "*" marks a cancel, so the code below writes 0 instead of a path.
                            selectedPath = "*";
                        }
                        folderBrowserDialog.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                streamWriter.WriteLine("-3 :");
                streamWriter.Close();
                return;
            }
            if (selectedPath == "*")
            {
                streamWriter.WriteLine("0 :");
            }
            else
            {
                streamWriter.WriteLine("1 :");
                // Drops one trailing backslash, so "C:\" is written as 'C:' :.
                if (selectedPath.EndsWith("\\"))
                {
                    selectedPath = selectedPath.Substring(0, selectedPath.Length - 1);
                }
                streamWriter.WriteLine("'" + selectedPath + "' :");
            }
            streamWriter.Close();
        }

        /// <summary>
        /// Uses the Shell.Application BrowseForFolder method through late binding, with window
        /// handle 0, the title, the option bits and the root. A null folder (cancel) leaves the "*"
        /// result.
        /// </summary>
        private string ShowFBD(string title, string rootFolder, bool newfolderButton)
        {
            string path = "*";
            uint options = 0;
            if (!newfolderButton)
            {
                // Sets an option bit only when the new-folder button should be hidden.
                options |= 512u;
            }
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(shellType);
            object folder = shellType.InvokeMember("BrowseForFolder", BindingFlags.InvokeMethod, null, shell, new object[]
			{
				0,
				title,
				options,
				rootFolder
			});
            if (folder != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                // Walks up through ParentFolder and puts each Title in front, so the path reads
                // from the top folder down with a trailing backslash after each name.
                while (folder != null)
                {
                    string folderTitle = folder.GetType().InvokeMember("Title", BindingFlags.GetProperty, null, folder, null).ToString();
                    stringBuilder.Insert(0, string.Format("{0}\\", folderTitle));
                    folder = folder.GetType().InvokeMember("ParentFolder", BindingFlags.GetProperty, null, folder, null);
                }
                path = stringBuilder.ToString();
                // Replaces a display-name prefix with the root's first three characters. For root
                // "D:\data", "Desktop\Computer\Local Disk (D:)\data\" becomes "D:\data\". A root
                // shorter than three characters throws here, and the caller reports that as -3.
                path = Regex.Replace(path, "Desktop\\\\Computer\\\\.*\\(\\w:\\)\\\\", rootFolder.Substring(0, 3));
            }
            return path;
        }
    }

    public class Functions
    {
        /// <summary>
        /// Truncates toward zero as Fortran's INT does, so 2.7 gives 2 and -2.7 gives -2; values
        /// outside the int range make Convert.ToInt32 throw OverflowException.
        /// </summary>
        public int FortranInt(double x)
        {
            return Convert.ToInt32(Math.Truncate(x));
        }
    }
}
