namespace TorlevikApi
{
    using System;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Languages that OsLanguage can answer.
    /// </summary>
    public enum ApiLangues
    {
        Eng,
        Fra,
        Esp,
        Deu,
        Nld
    }

    /// <summary>
    /// Static helpers named after the FoxPro functions whose semantics they keep.
    /// </summary>
    public static class Api
    {
        public enum UacServiceAction
        {
            Start,
            Stop
        }

        /// <summary>
        /// Text of the last error caught by a helper that answers with an empty or null value.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// When true, no dialog is shown: Stop does nothing and Answer says no.
        /// </summary>
        public static bool IsWeb = false;

        private static Form waitForm;

        public static string AddBS(string path)
        {
            if (path == "" || path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                return path;
            }
            return path + Path.DirectorySeparatorChar;
        }

        public static string JustFName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        public static string JustStem(string path)
        {
            string name = JustFName(path);
            int dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        public static string JustPath(string path)
        {
            int slash = path.LastIndexOfAny(new char[] { '\\', '/' });
            return slash < 0 ? "" : path.Substring(0, slash);
        }

        public static string ForceExt(string path, string extension)
        {
            string stem = JustStem(path);
            return path.Substring(0, path.Length - JustFName(path).Length) + stem + "." + extension.TrimStart('.');
        }

        /// <summary>
        /// The text between the first begin and the next end after it; "" when either is missing.
        /// </summary>
        public static string StrExtract(string text, string begin, string end)
        {
            int start = text.IndexOf(begin, StringComparison.Ordinal);
            if (start < 0)
            {
                return "";
            }
            start += begin.Length;
            int stop = text.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0)
            {
                return "";
            }
            return text.Substring(start, stop - start);
        }

        public static string FileToStr(string file)
        {
            try
            {
                return File.ReadAllText(file, Encoding.Default);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return "";
            }
        }

        /// <summary>
        /// Returns the number of bytes written, 0 on failure with LastError set.
        /// </summary>
        public static int StrToFile(string text, string file)
        {
            try
            {
                byte[] bytes = Encoding.Default.GetBytes(text);
                File.WriteAllBytes(file, bytes);
                return bytes.Length;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return 0;
            }
        }

        public static void FileDelete(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
        }

        public static string TmpFilename()
        {
            return Path.Combine(Path.GetTempPath(), Ident() + ".tmp");
        }

        public static string Ident()
        {
            return "_" + Guid.NewGuid().ToString("N").ToUpper();
        }

        public static string GetGuid()
        {
            return Guid.NewGuid().ToString();
        }

        public static string Xsha1(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static string MD5(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static int Asc(char c)
        {
            return c;
        }

        public static int Asc(string text)
        {
            return text[0];
        }

        public static string Chr(int code)
        {
            return ((char)code).ToString();
        }

        public static string BytesToString(byte[] bytes, Encoding encoding)
        {
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// The decoded text, or "" when the text is not Base64.
        /// </summary>
        public static string DecodeFrom64(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        /// <summary>
        /// Each character combined with the key's characters in turn, as Base64.
        /// </summary>
        public static string CryptStr(string text, string key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= keyBytes[i % keyBytes.Length];
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The value of a NAME=value line of a memo file, "" when the file or the name is missing.
        /// </summary>
        public static string MemFileReadString(string file, string name)
        {
            foreach (string line in FileToStr(file).Split('\n'))
            {
                int equal = line.IndexOf('=');
                if (equal > 0 && line.Substring(0, equal).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equal + 1).Trim();
                }
            }
            return "";
        }

        public static DataSet Zselect(SqlConnection connection, SqlCommand command)
        {
            try
            {
                DataSet result = new DataSet();
                command.Connection = connection;
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(result);
                }
                return result;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Runs the query on the free tables of a folder.
        /// </summary>
        public static DataSet Zselect(string folder, string sql)
        {
            try
            {
                DataSet result = new DataSet();
                using (OleDbConnection connection = new OleDbConnection("Provider=VFPOLEDB.1;Data Source=" + folder))
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sql, connection))
                {
                    adapter.Fill(result);
                }
                return result;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }

        public static void Stop(string message)
        {
            if (!IsWeb)
            {
                MessageBox.Show(message);
            }
        }

        public static bool Answer(string question)
        {
            return !IsWeb && MessageBox.Show(question, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Shows a modeless window with the text until WaitClear.
        /// </summary>
        public static void WaitWindow(string text)
        {
            if (IsWeb)
            {
                return;
            }
            if (waitForm == null)
            {
                waitForm = new Form();
                waitForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                waitForm.StartPosition = FormStartPosition.CenterScreen;
                waitForm.ControlBox = false;
                waitForm.TopMost = true;
                waitForm.Size = new System.Drawing.Size(360, 80);
                waitForm.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            }
            waitForm.Controls[0].Text = text;
            waitForm.Show();
            Application.DoEvents();
        }

        public static void WaitClear()
        {
            if (waitForm != null)
            {
                waitForm.Close();
                waitForm = null;
            }
        }

        public static bool UacIsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        public static bool UacService(string serviceName, UacServiceAction action, string message, ApiLangues language)
        {
            return RunElevated("net.exe", (action == UacServiceAction.Start ? "start \"" : "stop \"") + serviceName + "\"", message, true);
        }

        public static bool UacMoveFile(string source, string target, string message, ApiLangues language)
        {
            return RunElevated("cmd.exe", "/c move /y \"" + source + "\" \"" + target + "\"", message, true);
        }

        public static bool UacStartExe(string exe, string arguments, string message, ApiLangues language)
        {
            return RunElevated(exe, arguments, message, false);
        }

        /// <summary>
        /// Asks the user, then starts the program with the elevation prompt. Waits for its end
        /// when asked to, and answers whether it started (and ended with code 0).
        /// </summary>
        private static bool RunElevated(string exe, string arguments, string message, bool wait)
        {
            if (!Answer(message))
            {
                return false;
            }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
                info.UseShellExecute = true;
                info.Verb = "runas";
                info.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(info))
                {
                    if (!wait)
                    {
                        return true;
                    }
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The language of the current UI culture; languages without their own value answer Eng.
        /// </summary>
        public static ApiLangues OsLanguage()
        {
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "fr":
                    return ApiLangues.Fra;
                case "es":
                    return ApiLangues.Esp;
                case "de":
                    return ApiLangues.Deu;
                case "nl":
                    return ApiLangues.Nld;
                default:
                    return ApiLangues.Eng;
            }
        }
    }
}
