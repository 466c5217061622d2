/*
 * Derives license hashes, a machine fingerprint and license validity from local key files,
 * databases, hardware data and X.509 certificates. ComputeLicenseHash reads local key data from an
 * .mdb source (through a SqlConnection or Api.Zselect) or from text and ini files, and may switch
 * to a central key directory. It stores the codes it used in static fields and returns an
 * Api.Xsha1 hash of a location string. GetMachineFingerprint passes six hardware and OS values
 * through successive Scramble passes and returns them with a checksum. VerifySignedLicense and
 * VerifyCertificate check a license string or certificate against a machine id and an optional
 * encoded expiry. All state is static, so each call overwrites the results and messages of the one
 * before.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using System.Data;
using TorlevikApi;
using TorlevikIni;

namespace Licensing
{
    /// <summary>
    /// Every member is static. Callers read LastMessage, ValidationMessage and the code fields
    /// after a call, so each call replaces what the previous one left there.
    /// </summary>
    internal static class Activation
    {

        /// <summary>
        /// One text substitution for ApplyPathMap. Find is matched without regard to case, and
        /// Replace2 is inserted exactly as written.
        /// </summary>
        internal struct ReplacementPair
        {
            internal string Find;
            internal string Replace2;
        }

        /// <summary>
        /// Values that the ProductType field of OsVersionInfo can hold. IsNotWindows9x compares
        /// ProductType with the literal 1, which is the same value as VerNtWorkstation.
        /// </summary>
        const int VerNtWorkstation = 1;
        const int VerNtDomainController = 2;
        const int VerNtServer = 3;

        /// <summary>
        /// GetVersionEx fills OsVersionInfo, and StructSize must already hold the marshalled size,
        /// as IsNotWindows9x sets it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetVersionEx")]
        private static extern bool GetVersionEx(ref Activation.OsVersionInfo osVersionInfo);

        /// <summary>
        /// Computed once when the type initializes. VerifyCertificate looks for the base
        /// certificate sys.sip under this folder.
        /// </summary>
        internal static string BaseDirectory = TorlevikApi.Api.AddBS(TorlevikApi.Api.AddBS(System.Windows.Forms.Application.StartupPath) + "sys.dll");
        /// <summary>
        /// Applied to the path argument of ComputeLicenseHash. Null leaves the path untouched.
        /// </summary>
        internal static List<Activation.ReplacementPair> PrimaryPathMap = null;
        /// <summary>
        /// Applied to the data directory that ComputeLicenseHash derives. Null leaves it untouched.
        /// </summary>
        internal static List<Activation.ReplacementPair> SecondaryPathMap = null;
        /// <summary>
        /// ComputeLicenseHash sets these four codes, either from the central SYSTEM row or from the
        /// local values. The local values are written before the last location checks run, so they
        /// stay set even when those checks fail and the method returns an empty string.
        /// </summary>
        internal static string CustomerCode = "";
        internal static string ProductCode = "";
        internal static string LicenseKind = "";
        internal static string LicenseVersion = "";
        /// <summary>
        /// Cleared when ComputeLicenseHash starts and set on each path where it returns an empty
        /// string.
        /// </summary>
        internal static string LastMessage = "";
        /// <summary>
        /// Holds the reason the last verification failed. It is empty after a successful expiry
        /// check or a license with no expiry.
        /// </summary>
        internal static string ValidationMessage = "";
        /// <summary>
        /// Filled from the license string or from the certificate subject during verification.
        /// </summary>
        internal static string SubjectIdentifier = null;
        internal static string SubjectCompany = null;
        /// <summary>
        /// Scramble increments this before each pass. GetMachineFingerprint resets it to 2, so its
        /// six passes use steps 3 through 8.
        /// </summary>
        static int scrambleStep = 2;

        /// <summary>
        /// Mirrors the native OSVERSIONINFOEX layout. Field order, field types and the
        /// 128-character CsdVersion buffer must match the native structure for marshalling to work.
        /// </summary>
        private struct OsVersionInfo
        {
            public int StructSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;

            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;

            public short ServicePackMajor;
            public short ServicePackMinor;
            public short SuiteMask;
            public byte ProductType;

            public byte Reserved;
        }

        /// <summary>
        /// A path ending in .MDB (in any case) selects database mode, and any other path selects
        /// text-file mode, which needs a memo.ini beside the file. On every failure it returns ""
        /// and sets LastMessage. On success it returns Api.Xsha1 of either "centralName-password"
        /// or a local location string.
        /// </summary>
        internal static string ComputeLicenseHash(string path, System.Data.SqlClient.SqlConnection connection)
        {
            bool a = path.ToUpper().EndsWith(".MDB");
            LastMessage = "";
            // The map is applied before the file is read, so the memo.ini path below also comes
            // from the rewritten path.
            path = ApplyPathMap(path, PrimaryPathMap);
            string b = TorlevikApi.Api.FileToStr(path);
            string c = TorlevikApi.Api.AddBS(TorlevikApi.Api.JustPath(path)) + "memo.ini";
            // Only text mode requires memo.ini here. Database mode goes on without it.
            if (!System.IO.File.Exists(c))
                if (!a)
                {
                    LastMessage = "Das Programm liefert den Schlüssel: \"" + c + "\" nicht.";
                    return "";
                }
            string d;
            string e;
            string f;
            string g;
            string h;
            string i;
            // j is the central key directory and stays empty when none is found. k is the
            // USERGROUP value and is only filled in database mode.
            string j = "";
            string k = null;
            if (a)
            {
                d = TorlevikApi.Api.AddBS(TorlevikApi.Api.JustPath(path));
                d = ApplyPathMap(d, SecondaryPathMap);
                string l = "SELECT ENIGMAKEY, SCHLPASSWD, SCHLASSWD, SCHLTNTID, SCHLPOSID FROM SYSTEM";
                System.Data.DataSet m;
                // With a connection the query runs through SqlCommand. Without one, Api.Zselect
                // reads it from directory d.
                if (connection != null)
                    using (System.Data.SqlClient.SqlCommand n = new System.Data.SqlClient.SqlCommand(l, connection))
                    {
                        m = TorlevikApi.Api.Zselect(connection, n);
                    }
                else
                    m = TorlevikApi.Api.Zselect(d, l);
                // Both a null result and an empty first table end the call.
                if (m == null || m.Tables[0].Rows.Count == 0)
                {
                    LastMessage = "Beim Lese der lokalen Datei ist ein Fehler aufgetreten: (" + (!string.IsNullOrEmpty(TorlevikApi.Api.LastError) ? TorlevikApi.Api.LastError : "Zugriff verweigert");
                    return "";
                }
                e = m.Tables[0].Rows[0]["ENIGMAKEY"].ToString().TrimEnd();
                f = m.Tables[0].Rows[0]["SCHLPASSWD"].ToString().TrimEnd();
                g = m.Tables[0].Rows[0]["SCHLASSWD"].ToString().TrimEnd();
                h = m.Tables[0].Rows[0]["SCHLTNTID"].ToString().TrimEnd();
                i = m.Tables[0].Rows[0]["SCHLPOSID"].ToString().TrimEnd();
                // k comes from the second table of the result, not the first.
                k = m.Tables[1].Rows[0]["USERGROUP"].ToString().TrimEnd();
            }
            else
            {
                // In text mode the data directory is the text after "Path1" up to ";" in the file
                // content, and the key values are the tokens after their labels up to a space.
                d = TorlevikApi.Api.AddBS(TorlevikApi.Api.StrExtract(b, "Path1", ";").Trim());
                d = ApplyPathMap(d, SecondaryPathMap);
                e = TorlevikApi.Api.StrExtract(b, "ENIGMAKEY:", " ").Trim();
                f = TorlevikApi.Api.StrExtract(b, "SCHLPASSWD:", " ").Trim();
                g = TorlevikApi.Api.StrExtract(b, "SCHLASSWD:", " ").Trim();
                h = TorlevikApi.Api.MemFileReadString(c, "TNTID");
                i = TorlevikApi.Api.MemFileReadString(c, "POSID");
            }
            // A SCHLUESSELPFAD entry in psw.ini takes priority. Without it, the parent of d is
            // used: for d = "C:\App\Data\" the parent is "C:\App".
            string l1 = ReadPswSetting("SCHLUESSELPFAD");
            if (l1 != "") j = l1;
            if (j == "")
                try
                {
                    System.IO.DirectoryInfo kc = new System.IO.DirectoryInfo(d);
                    j = TorlevikApi.Api.AddBS(kc.Parent.FullName);
                }
                catch
                {
                    // An invalid d, or a root directory (whose Parent is null), leaves j empty,
                    // and the central lookup is skipped.
                    j = "";
                }
            if (j != "")
                if (!a && System.IO.File.Exists(j + "enigma.ini") || a && IsKeyServer(j))
                {
                    string l = "SELECT ENIGMAKEY, SCHLTNTID, SCHLPOSID FROM SYSTEM";
                    System.Data.DataSet m = TorlevikApi.Api.Zselect(j, l);
                    // A null DataSet means the read failed, while an empty table means this
                    // machine has no central record. The two cases give different messages.
                    if (m == null)
                    {
                        LastMessage = "Beim Lese der zentralen Datei ist ein Fehler aufgetreten: (" + TorlevikApi.Api.LastError;
                        return "";
                    }
                    if (m.Tables.Count == 0 || m.Tables[0].Rows.Count == 0)
                    {
                        LastMessage = "Der angegebene Rechner ist nicht zentral angelegt.";
                        return "";
                    }
                    string n = m.Tables[0].Rows[0]["ENIGMAKEY"].ToString().Trim();
                    string o = m.Tables[0].Rows[0]["SCHLTNTID"].ToString().Trim();
                    string p = m.Tables[0].Rows[0]["SCHLPOSID"].ToString().Trim();
                    string s = m.Tables[0].Rows[0]["SCHLIESSER"].ToString().Trim();
                    // Central values are used when local SCHLASSWD is empty, or when the central
                    // ENIGMAKEY, SCHLTNTID and SCHLPOSID equal local e, h and f. Otherwise control
                    // falls through to the local location logic below.
                    if (g == "" || n == e && o == h && p == f)
                    {
                        string u;
                        string v;
                        // In text mode the central name and password come from labelled tokens in
                        // enigma.ini. Either one being missing ends the call.
                        if (!a)
                        {
                            string t = TorlevikApi.Api.FileToStr(j + "enigma.ini");
                            u = TorlevikApi.Api.StrExtract(t, "CentralName:", " ").Trim();
                            if (u == "")
                            {
                                LastMessage = "Der Name der Zentrale wurde nicht in der Datei \"" + j + "enigma.ini\" gefunden.";
                                return "";
                            }
                            v = TorlevikApi.Api.StrExtract(t, "CentralPasswd:", " ").Trim();
                            if (v == "")
                            {
                                LastMessage = "Das Passwort der Zentrale wurde nicht in der Datei \"" + j + "enigma.ini\" gefunden.";
                                return "";
                            }
                        }
                        else
                        {
                            // In database mode both values come from the [CENTRAL] section of the
                            // central memo.ini.
                            TorlevikIni.IniFile z = new TorlevikIni.IniFile(j + "memo.ini");
                            u = z.IniReadValue("CENTRAL", "ADMIN").Trim();
                            if (u == "")
                            {
                                LastMessage = "Der Name der Zentrale wurde nicht in der Datei \"" + j + "memo.ini\" gefunden.";
                                return "";
                            }
                            // An ADMIN value naming an .mdb that splits on ':' into exactly three
                            // non-empty parts (for example "A:B:C.MDB") is replaced by the
                            // USERGROUP value k. A value like "A::C.MDB" fails the second test and
                            // is kept as it is.
                            if (u.ToUpper().Contains(".MDB"))
                                if (u.Split(':').Length == 3 && u.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Length == 3)
                                {
                                    u = k;
                                }
                            v = z.IniReadValue("CENTRAL", "PASSWD").Trim();
                            if (v == "")
                            {
                                LastMessage = "Das Passwort der Zentrale wurde nicht in der Datei \"" + j + "memo.ini\" gefunden.";
                                return "";
                            }
                        }
                        // The central codes are published, and the hash ties the license to the
                        // central name and password.
                        CustomerCode = n;
                        ProductCode = p;
                        LicenseKind = o;
                        LicenseVersion = s;
                        return TorlevikApi.Api.Xsha1(u + "-" + v);
                    }
                }
            string location;
            // The local codes are published before the location string is chosen.
            CustomerCode = e;
            ProductCode = f;
            LicenseKind = h;
            LicenseVersion = i;
            // With a SQL connection the location is the server and catalog taken from the
            // connection string. The catalog is only found when ";Initial Catalog=" is preceded by
            // a semicolon.
            if (a && connection != null)
            {
                string zh = TorlevikApi.Api.StrExtract(connection.ConnectionString, "Data Source=", ";");
                string ab = TorlevikApi.Api.StrExtract(connection.ConnectionString, ";Initial Catalog=", ";");
                location = zh + "-" + ab;
            }
            else if (a)
            {
                // A database without a connection needs enigma.ini in the data directory, and its
                // [CENTRAL] ADMIN and PASSWD form the location.
                if (!System.IO.File.Exists(d + "enigma.ini"))
                {
                    LastMessage = "Der Schlüsselserver kann unter dem Pfad \"" + d + "\" nicht ermittelt werden.";
                    return "";
                }
                TorlevikIni.IniFile ab = new TorlevikIni.IniFile(d + "enigma.ini");
                string ac = ab.IniReadValue("CENTRAL", "ADMIN").Trim();
                // A three-part .mdb ADMIN value, the same form accepted at the central step, is
                // refused here with a message.
                if (ac.ToUpper().Contains(".MDB"))
                    if (ac.Split(':').Length == 3)
                        if (ac.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Length == 3)
                        {
                            LastMessage = "Die Lizenz ist lokal hinterlegt und an ein bestimmtes Zentralverzeichnis gebunden. Bitte wenden Sie sich an Ihren Systembetreuer.";
                            return "";
                        }
                string ad = ab.IniReadValue("CENTRAL", "PASSWD").Trim();
                if (ac == "" || ad == "")
                {
                    LastMessage = "Die Schlüsseldatei \"" + d + "enigma.ini\" kann nicht gelesen werden.";
                    return "";
                }
                location = ac + "-" + ad;
            }
            else if (System.IO.File.Exists(d + "sip.ini"))
            {
                string ae = TorlevikApi.Api.FileToStr(d + "sip.ini");
                string af = TorlevikApi.Api.StrExtract(ae, "CentralName:", " ").Trim();
                if (af == "")
                {
                    LastMessage = "Der Name des Schlüsselservers wurde nicht in der Datei \"" + d + "sip.ini\" gefunden.";
                    return "";
                }
                string ag = TorlevikApi.Api.StrExtract(ae, "CentralPasswd:", " ").Trim();
                if (ag == "")
                {
                    LastMessage = "Das Passwort des Schlüsselservers wurde nicht in der Datei \"" + d + "sip.ini\" gefunden.";
                    return "";
                }
                location = af + "-" + ag;
            }
            else
            {
                // The last option needs memo.ini in the data directory.
                if (!System.IO.File.Exists(d + "memo.ini"))
                {
                    LastMessage = "Der Schlüsselserver kann weder unter dem Pfad \"" + d + "\", noch unter dem SYS-Verzeichnis der Installation gefunden werden.";
                    return "";
                }
                // A SCHLUESSELPFAD value of DB2 gives the fixed location "DB2". Otherwise the
                // creation dates of memo.ini and of the directory, each as yyyyMMdd and joined by
                // '-', form the location, so the hash depends on when those were created on this
                // disk.
                if (ReadPswSetting("SCHLUESSELPFAD").ToUpper() == "DB2")
                {
                    location = "DB2";
                }
                else
                {
                    System.IO.FileInfo ju = new System.IO.FileInfo(d + "memo.ini");
                    DateTime ah = System.IO.Directory.GetCreationTime(d);
                    DateTime ai = ju.CreationTime;
                    location = ai.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "-" + ah.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                }
            }
            return TorlevikApi.Api.Xsha1(location);
        }

        /// <summary>
        /// Returns true only when both sip.ini and enigma.ini exist in the directory and [SIP]
        /// ISSERVER in sip.ini is exactly "1" after trimming.
        /// </summary>
        private static bool IsKeyServer(string directory)
        {
            if (!System.IO.File.Exists(directory + "sip.ini") || !System.IO.File.Exists(directory + "enigma.ini"))
                return false;
            TorlevikIni.IniFile aj = new TorlevikIni.IniFile(directory + "sip.ini");
            string ak = aj.IniReadValue("SIP", "ISSERVER").Trim();
            if (ak != "1")
                return false;
            return true;
        }

        /// <summary>
        /// Returns 150 characters, then '-' and a 4-digit checksum of those characters. Shorter
        /// scrambled text is padded with '0', so 120 characters get 30 zeros, and longer text is
        /// cut off.
        /// </summary>
        internal static string GetMachineFingerprint()
        {
            scrambleStep = 2;
            // The innermost call runs first. The pieces in order are the product name (with the
            // "SOFTWARE\" and "Microsoft\" parts removed), the MD5 of the MAC address, the BIOS
            // serial, the Xsha1 of the machine name, the volume id, and the OS version. Version
            // 10.0 becomes "010000". All pieces except the version are uppercased, and every pass
            // appends to the same SecureString.
            System.IntPtr bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(Activation.Scramble(Activation.Scramble(Activation.Scramble(Activation.Scramble(Activation.Scramble(Activation.ScrambleNew(Activation.GetWindowsProductName().Replace("SOFTWARE\\", "").Replace("Microsoft\\", "").ToUpper()), TorlevikApi.Api.MD5(Activation.GetMacAddress()).ToUpper()), Activation.GetBiosSerial().ToUpper()), TorlevikApi.Api.Xsha1(System.Environment.MachineName).ToUpper()), Activation.GetVolumeId().Replace("Op:", "").ToUpper()), System.Environment.OSVersion.Version.Major.ToString().PadLeft(3, '0') + System.Environment.OSVersion.Version.Minor.ToString().PadLeft(3, '0')));
            string a = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstr);
            // ZeroFreeBSTR clears and frees the unmanaged copy. The managed string a keeps the
            // value.
            System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(bstr);
            if (a.Length > 150)
            {
                a = a.Substring(0, 150);
            }
            else
            {
                a = a.PadRight(150, '0');
            }
            return a + "-" + ComputeChecksum(a);
        }

        /// <summary>
        /// The bracketed value must be 40 characters and equal Xsha1 of "CUS-value " (trailing
        /// space included) + "-" + machineId + "-" + the -RSA- identifier + "-" + the braced expiry
        /// text. Empty braces mean the license has no expiry and is valid.
        /// </summary>
        internal static bool VerifySignedLicense(string license, string machineId, System.DateTime now)
        {
            ValidationMessage = "";
            SubjectIdentifier = TorlevikApi.Api.StrExtract(license, "-RSA-", " ");
            SubjectCompany = TorlevikApi.Api.StrExtract(license, "-ENIGMAFB-", " ");
            string a = TorlevikApi.Api.StrExtract(license, " [", "]");
            string b = TorlevikApi.Api.StrExtract(license, "{", "}");
            string c = "CUS-" + TorlevikApi.Api.StrExtract(license, "CUS-", " ") + " ";
            if (a.Length != 40 || TorlevikApi.Api.Xsha1(c + "-" + machineId + "-" + SubjectIdentifier + "-" + b) != a)
                return false;
            if (b == "")
                return true;
            // The message is set before parsing, so a failed decode or parse returns false with it
            // still set. It is cleared only when parsing succeeds.
            ValidationMessage = "Ungültige Gültigkeit";
            System.DateTime d = DateTime.Now;
            try
            {
                d = System.DateTime.ParseExact(DecodeExpiry(b), "yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
                return false;
            }
            ValidationMessage = "";
            // The license stays valid through one day after the expiry: an expiry at noon accepts
            // now up to noon of the next day.
            return now <= d.AddDays(1.0);
        }

        /// <summary>
        /// Checks a user certificate against the base certificate sys.sip and against this machine.
        /// Any failure sets ValidationMessage and returns false. After the checks, the
        /// certificate's STREET field is used as an optional encoded expiry, handled as in
        /// VerifySignedLicense.
        /// </summary>
        internal static bool VerifyCertificate(string certificatePath, string machineId, DateTime now, string name = null, string givenName = null, string surname = null)
        {
            if (!System.IO.File.Exists(Activation.BaseDirectory + "\\sys.sip"))
            {
                ValidationMessage = "Die Installation enthält keinen Lizenzschlüssel.";
                return false;
            }
            ValidationMessage = "";
            string a;
            DateTime b;

            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Certificate2 c = new System.Security.Cryptography.X509Certificates.X509Certificate2(Activation.BaseDirectory + "\\sys.sip"))
                {
                    using (System.Security.Cryptography.X509Certificates.X509Certificate2 d = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath))
                    {
                        // The base certificate is rejected here only when all three hold: its
                        // thumbprint differs from the fixed value, its issuer contains CN=DK-DEMO,
                        // and its serial equals the fixed value.
                        if (c.Thumbprint != "56FC238FF413D9CC1DD3170354BA25471E62C9CB")
                            if (c.Issuer.Contains("CN=DK-DEMO"))
                                if (c.SerialNumber == "17067C57E1BFD3E17587E06D9D565F58")
                                {
                                    ValidationMessage = "Das Dekretzertifikat ist den Ausstellerdaten unbekannt.";
                                    return false;
                                }

                        using (System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain())
                        {
                            // Revocation is not checked and an unknown root is allowed. The base
                            // certificate goes into ExtraStore so the chain can be built through
                            // it. The root check below then requires the chain to end at that base
                            // certificate.
                            chain.ChainPolicy = new System.Security.Cryptography.X509Certificates.X509ChainPolicy { RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck, VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority };
                            chain.ChainPolicy.ExtraStore.Add(c);

                            bool chainBuilt = chain.Build(d);
                            System.Security.Cryptography.X509Certificates.X509Certificate2 rootCert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;

                            if (!chainBuilt)
                            {
                                // Each chain status is written as "status: information", one per
                                // line, into the message.
                                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus chainStatus in chain.ChainStatus)
                                {
                                    if (sb.Length > 0)
                                        sb.Append("\r\n");
                                    sb.AppendFormat("{0}: {1}", chainStatus.Status, chainStatus.StatusInformation);
                                }
                                ValidationMessage = string.Format("Die Kette mit Zertifikaten konnte nicht verifiziert werden:\r\n{0}", sb);
                                return false;
                            }
                            chainBuilt = chainBuilt && rootCert.Thumbprint.Equals(c.Thumbprint);
                            if (!chainBuilt)
                            {
                                ValidationMessage = "Die Kette mit dem Basiszertifikat stimmt nicht überein.";
                                return false;
                            }
                        }

                        // The machine id must equal the subject text after "C=DE, ST=" up to the
                        // next space.
                        if (machineId != TorlevikApi.Api.StrExtract(d.Subject, "C=DE, ST=", " "))
                        {
                            ValidationMessage = "Das Zertifikat wurde nicht mit diesem Computer exportiert.";
                            return false;
                        }

                        // Each name check runs only when its argument is not null. An empty string
                        // is still compared.
                        if (name != null)
                            if (ExtractSubjectField(d.Subject, "CN=") != name)
                            {
                                ValidationMessage = "Das Zertifikat wurde von einem Inhaber mit anderem Namen ausgestellt.";
                                return false;
                            }
                        if (givenName != null)
                            if (ExtractSubjectField(d.Subject, "GIVENNAME=") != givenName)
                            {
                                ValidationMessage = "Das Zertifikat wurde von einer Person mit anderem Vornamen ausgestellt.";
                                return false;
                            }
                        if (surname != null)
                            if (ExtractSubjectField(d.Subject, "SURNAME=") != surname)
                            {
                                ValidationMessage = "Das Zertifikat wurde von einer Person mit anderem Nachnamen ausgestellt.";
                                return false;
                            }

                        // The UPN must start with the fixed prefix.
                        if (!d.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.UpnName, false).StartsWith("E95A4D2F407C6F70111F5C80E35ABED3"))
                        {
                            ValidationMessage = "Das Zertifikat enthält die falsche Angabe des Server Computers.";
                            return false;
                        }

                        // These are published only after every check has passed. STREET carries
                        // the encoded expiry.
                        SubjectIdentifier = TorlevikApi.Api.StrExtract(d.Subject, "-RSA-", " ");
                        SubjectCompany = ExtractSubjectField(d.Subject, "E=");
                        a = ExtractSubjectField(d.Subject, "STREET=");
                    }
                }
            }
            catch (System.Exception e)
            {
                Activation.ValidationMessage = "Das Zertifkat konnte nicht gelesen werden: " + e.Message + ".";
                return false;
            }

            if (a == "")
                return true;
            ValidationMessage = "Ungültige Gültigkeit";
            b = DateTime.Now;
            try
            {
                b = System.DateTime.ParseExact(DecodeExpiry(a), "yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            }
            catch
            {
                return false;
            }
            ValidationMessage = "";
            return now <= b.AddDays(1.0);
        }

        /// <summary>
        /// Returns the decoded serial, or an error text if the certificate cannot be read. Callers
        /// can tell the two apart only by the content.
        /// </summary>
        internal static string ReadCertificateSerial(string certificatePath)
        {
            try
            {
                using (System.Security.Cryptography.X509Certificates.X509Certificate2 c = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath))
                {
                    return DecodeSerialNumber(c.SerialNumber);
                }
            }
            catch (System.Exception e)
            {
                return "Das Zertifkat konnte nicht gelesen werden: " + e.Message;
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one character and stops at byte 0x7C or at the end:
        /// "41427C43" gives "AB". An odd-length input makes Substring throw on the last digit.
        /// </summary>
        private static string DecodeSerialNumber(string hex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (; hex != ""; hex = hex.Substring(2))
            {
                byte b = System.Convert.ToByte(hex.Substring(0, 2), 16);
                if (b == 0x7C)
                    break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" when the key is missing. When a space follows the key, the value runs to the
        /// next space. Otherwise it runs to the next '.' found by StrExtract, and the '.' appended
        /// to the subject makes sure one exists. Trailing spaces are trimmed and commas become
        /// spaces.
        /// </summary>
        private static string ExtractSubjectField(string subject, string key)
        {
            if (!subject.Contains(key))
                return "";
            subject = subject + ".";
            int k01 = subject.IndexOf(key);
            string y02;
            if (subject.Substring(k01 + key.Length, 1) == " ")
                y02 = TorlevikApi.Api.StrExtract(subject, key + " ", " ");
            else
                y02 = TorlevikApi.Api.StrExtract(subject, key, ".");
            y02 = y02.TrimEnd().Replace(',', ' ');
            return y02;
        }

        /// <summary>
        /// For each 1-based position, the character code minus the position and minus the key
        /// character at the mirrored index gives an output character. Only codes from 2 to 254 are
        /// kept. The key is padded with spaces to the input length, so a 14-character input uses a
        /// space (code 32) for its first character.
        /// </summary>
        private static string DecodeExpiry(string encoded)
        {
            string a = "";
            string b = "";
            if (b == "")
                b = TorlevikApi.Api.Chr(1) + TorlevikApi.Api.Chr(2) + TorlevikApi.Api.Chr(1) + TorlevikApi.Api.Chr(0) + TorlevikApi.Api.Chr(1) + TorlevikApi.Api.Chr(2) + TorlevikApi.Api.Chr(4) + TorlevikApi.Api.Chr(0) + TorlevikApi.Api.Chr(2) + TorlevikApi.Api.Chr(1);
            b = b.PadRight(encoded.Length);
            for (int x8 = 1; x8 <= encoded.Length; x8++)
            {
                int z8 = TorlevikApi.Api.Asc(encoded[x8 - 1]) - x8;
                z8 -= TorlevikApi.Api.Asc(b[encoded.Length - x8 + 1 - 1]);
                if (z8 > 1)
                    if (z8 < 255)
                        a += TorlevikApi.Api.Chr(z8);
            }
            return a;
        }

        /// <summary>
        /// Newlines are first turned into '-' separators, and only then are invalid file-name
        /// characters removed. In the other order the separators would be stripped. For example,
        /// "A, B", "C", "D" gives "A B-C-D.cer".
        /// </summary>
        internal static string BuildFileName(string name, string givenName, string surname, bool keyFile = false)
        {
            string oc = name + "\r" + givenName + "\r" + surname;
            oc = oc.Replace(",", "");
            oc = oc.Replace("\r", "-");
            oc = oc.Replace("\n", "-");
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                oc = oc.Replace(c.ToString(), "");
            if (keyFile)
                return oc + "{F9D2A6003B9FB036BE4D8966E3E31B3CE593D67F}";
            return oc + ".cer";
        }

        /// <summary>
        /// A VOLUMEID setting of JA gives "0x0". Otherwise the SerialNumber of the first Win32_BIOS
        /// instance is returned, "" when there is no instance, and "0x0" on any exception, such as
        /// a null value.
        /// </summary>
        private static string GetBiosSerial()
        {
            if (ReadPswSetting("VOLUMEID").ToUpper() == "JA")
                return "0x0";
            try
            {
                string serial = string.Empty;
                System.Management.ManagementClass biosClass = new System.Management.ManagementClass("Win32_BIOS");
                using (System.Management.ManagementObjectCollection.ManagementObjectEnumerator enumerator = biosClass.GetInstances().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        System.Management.ManagementObject bios = (System.Management.ManagementObject)enumerator.Current;
                        if (serial == "")
                        {
                            serial += bios.Properties["SerialNumber"].Value.ToString();
                            break;
                        }
                    }
                }
                return serial;
            }
            catch
            {
                return "0x0";
            }
        }

        /// <summary>
        /// Matches the uppercased first character of the drive root against the trimmed list
        /// entries. Roots on Z and B never count as listed, so they stay selectable.
        /// </summary>
        static bool IsListedDrive(System.IO.DriveInfo drive, string[] listedDrives)
        {
            string letter = drive.RootDirectory.ToString().Trim();
            if (letter.Length < 1)
                return false;
            letter = letter.Substring(0, 1).ToUpper();
            if (letter == "" || letter == "Z" || letter == "B")
                return false;
            foreach (string listed in listedDrives)
                if (listed.Trim().ToUpper() == letter)
                    return true;
            return false;
        }

        /// <summary>
        /// A VOLUMEID setting of JA gives "0:0". Otherwise the first ready drive not listed in
        /// PARTITIONHDD is chosen, with "c:\" as the default, and its NTFS logical-disk serial and
        /// size are returned as "serial:size". Any failure gives "0:0".
        /// </summary>
        private static string GetVolumeId()
        {
            if (ReadPswSetting("VOLUMEID").ToUpper() == "JA")
                return "0:0";
            try
            {
                string[] listedDrives = ReadPswSetting("PARTITIONHDD").Split(';');
                string root = "c:\\";
                foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
                    if (drive.IsReady)
                        if (!Activation.IsListedDrive(drive, listedDrives))
                        {
                            root = drive.RootDirectory.ToString();
                            break;
                        }
                if (root.EndsWith("\\"))
                    root = root.Substring(0, root.Length - 2);
                System.Management.ManagementObject disk = new System.Management.ManagementObject("Win32_LogicalDisk.DeviceID=\"" + root + "\",FileSystem=\"NTFS\"");
                disk.Get();
                return disk["VolumeSerialNumber"].ToString() + ":" + disk["Size"].ToString();
            }
            catch
            {
                return "0:0";
            }
        }

        /// <summary>
        /// A MACADRESS setting of JA gives all zeros, and a false IsNotWindows9x gives another
        /// fixed value. Otherwise the result is the MAC of the first adapter with a description
        /// that does not contain KASPERSKY, TAP-WIN, VIRTUAL or VPN, with colons removed. It
        /// returns "" when no adapter qualifies.
        /// </summary>
        internal static string GetMacAddress()
        {
            if (ReadPswSetting("MACADRESS").ToUpper() == "JA")
                return "00-00-00-00-00-00";
            if (!Activation.IsNotWindows9x())
            {
                return "00-00-00-00-00-12";
            }
            System.Management.ManagementClass adapterClass = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
            System.Management.ManagementObjectCollection adapters = adapterClass.GetInstances();
            string macAddress = "";

            foreach (System.Management.ManagementObject adapter in adapters)
            {
                if (macAddress == "")
                    if (adapter["MacAddress"] != null)
                    {
                        if (adapter["Description"] != null)
                        {
                            string description = adapter["Description"].ToString().ToUpper();
                            if (description.IndexOf("KASPERSKY") == -1 && description.IndexOf("TAP-WIN") == -1 && description.IndexOf("VIRTUAL") == -1)
                            {
                                if (description.IndexOf("VPN") == -1)
                                    macAddress = adapter["MacAddress"].ToString();
                            }
                        }
                    }
                // Every adapter object is disposed, including those skipped after a match.
                adapter.Dispose();
            }
            macAddress = macAddress.Replace(":", "");
            return macAddress;
        }

        private static string GetWindowsProductName()
        {

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            // ProductName and ReleaseId are joined directly, with no separator.
            string productName = key.GetValue("ProductName").ToString() + key.GetValue("ReleaseId").ToString();
            key.Close();
            return productName;
        }

        /// <summary>
        /// Starts a new SecureString that later Scramble passes append to.
        /// </summary>
        static System.Security.SecureString ScrambleNew(string value)
        {
            return Activation.Scramble(new System.Security.SecureString(), value);
        }

        /// <summary>
        /// Characters whose 1-based position is a multiple of the step are moved to the end. With
        /// step 3, "ABCDEFG" is appended as "ABDEGCF".
        /// </summary>
        static System.Security.SecureString Scramble(System.Security.SecureString target, string value)
        {
            scrambleStep++;
            int position = 1;
            int remainder = 0;
            string deferred = "";
            foreach (char c in value)
            {
                Math.DivRem(position, scrambleStep, out remainder);
                if (remainder == 0)
                    deferred += c.ToString();
                else
                    target.AppendChar(c);
                position += 1;
            }
            foreach (char c in deferred)
                target.AppendChar(c);
            return target;
        }

        /// <summary>
        /// Goes from the last character to the first and weights characters at even 1-based
        /// positions by 3. The result is the amount that brings the sum up to a multiple of 10000,
        /// as four digits. For "AB" (codes 65 and 66) the sum is 198 + 65 = 263, giving "9737", and
        /// a sum of exactly 10000 gives "0000".
        /// </summary>
        private static string ComputeChecksum(string value)
        {
            int sum = 0;
            for (int index = value.Length; index >= 1; index += -1)
            {
                int code = TorlevikApi.Api.Asc(value.Substring(index - 1, 1));
                if (index % 2 == 0)
                    sum += code * 3;
                else
                    sum += code;
            }
            int checksum = (10000 - sum % 10000) % 10000;
            return checksum.ToString().PadLeft(4, '0');
        }

        /// <summary>
        /// A non-empty map returns the path lowercased, except for replacement text, which keeps
        /// its case. An empty list returns the path unchanged. Each pair works on the result of the
        /// pair before it, and Find must not be empty, or Replace throws.
        /// </summary>
        static string ApplyPathMap(string path, List<Activation.ReplacementPair> pathMap)
        {
            if (pathMap == null)
                return path;
            foreach (Activation.ReplacementPair c in pathMap)
            {
                Activation.ReplacementPair c8 = c;
                path = path.ToLower().Replace(c8.Find.ToLower(), c8.Replace2);
            }
            return path;
        }

        /// <summary>
        /// True only when GetVersionEx succeeds and ProductType is not 1.
        /// </summary>
        public static bool IsNotWindows9x()
        {
            OsVersionInfo ob;
            ob = new OsVersionInfo();
            ob.StructSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OsVersionInfo));
            if (!GetVersionEx(ref ob))
                return false;
            return !(ob.ProductType == 1);
        }

        /// <summary>
        /// Reads [CRYPDISKS] from psw.ini in the folder of the executing assembly. A missing file
        /// gives "", so a missing setting turns off every feature it controls.
        /// </summary>
        private static string ReadPswSetting(string key)
        {
            string c = System.Reflection.Assembly.GetExecutingAssembly().Location;
            int lastDot = c.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            string iniPath = c.Substring(0, lastDot) + "\\psw.ini";
            if (!System.IO.File.Exists(iniPath))
                return "";
            TorlevikIni.IniFile e = new TorlevikIni.IniFile(iniPath);
            return e.IniReadValue("CRYPDISKS", key).Trim();
        }
    }

}
