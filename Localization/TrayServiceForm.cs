/*
 * Runs a hidden form whose system-tray icon and context menu control one Windows service, show its
 * status, install a bundled CA certificate, request or export license files and install activation
 * files, and open a setup wizard. The constructor builds the menu and icon, reads a base directory
 * from an ini file beside the executable, and drops the bundled certificate there if it is absent.
 * OnLoad may then arm a one-shot timer that starts a stopped service. Most handlers clear
 * enableMenu while they run, and the menu's Popup handler greys out every item while it is false.
 * On OS major version 6 or later without admin rights, file writes and service actions go through
 * the Api Uac helpers, usually by writing a temp file that is then moved into place.
 */
namespace Localization {
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.IO;
    using System.ServiceProcess;
    using System.Text;
    using TorlevikApi;
    using System.Security.Cryptography.X509Certificates;
    using System.Net;
    using System.Management;
    using BrabeRa.eu.torlevik.webservice;
    using TorlevikCryptorEngine;
    using Licensing;

    /// <summary>
    /// The form itself is never shown. The tray icon and its menu are the whole user interface, and
    /// the form only keeps the message loop alive for Application.Run.
    /// </summary>
    public class TrayServiceForm : Form
    {
        private NotifyIcon NotifyIcon1;
        private ContextMenu cm;
        /// <summary>
        /// Set only by the constructor from the command line, then read and cleared once in OnLoad.
        /// </summary>
        private bool showWizardOnLoad;
        /// <summary>
        /// Read by the Popup handler each time the menu opens. A handler that shows a modal dialog
        /// keeps the message loop running, so the tray menu can still open, and this flag stops a
        /// second action from starting in the meantime.
        /// </summary>
        private bool enableMenu = true;
        /// <summary>
        /// Only armed by OnLoad, and only under certain conditions. The tick handler disposes it
        /// and sets it to null, so it fires at most once.
        /// </summary>
        private System.Windows.Forms.Timer startTimer = new System.Windows.Forms.Timer();

        public TrayServiceForm(string[] args)
        {
            Application.EnableVisualStyles();
            // Set before the handle exists: changing it later recreates the handle, and Mono then
            // raises OnLoad a second time.
            ShowInTaskbar = false;
            // Turns off the Expect: 100-continue handshake for HTTP requests in this process, so
            // the web-service calls in menuGestionLicence send their request bodies at once.
            ServicePointManager.Expect100Continue = false;

            // Item order matters: the Popup handler reaches Start and Stop by index 3 and 4.
            // Inserting or removing an item before them changes which items it enables.
            cm = new ContextMenu();
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(1)), new EventHandler(menuApropos));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(65)), new EventHandler(menuDevelop));
            // Items added with this text and no handler sit at index 2, 5, 9 and 11. Clicking them
            // does nothing.
            cm.MenuItems.Add(StringDecoder.Decode(13588));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(231)), new EventHandler(menuDemarrer));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(291)), new EventHandler(menuStopper));
            cm.MenuItems.Add(StringDecoder.Decode(13588));
            // Both sub-items call the same handler. menuGestionLicence compares the sender's Text
            // with the translated Decode(405) to choose the export path, so the two texts must
            // stay different.
            MenuItem[] menuLicence = new MenuItem[]
            {
                new MenuItem(ServiceStatusText.Translate(StringDecoder.Decode(347)), new EventHandler(menuGestionLicence)),
                new MenuItem(ServiceStatusText.Translate(StringDecoder.Decode(405)), new EventHandler(menuGestionLicence))
            };
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(447)), menuLicence);
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(525)), new EventHandler(menuActivation));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(141)), new EventHandler(menuAddCA));
            cm.MenuItems.Add(StringDecoder.Decode(13588));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(593)), new EventHandler(menuAssistant));
            cm.MenuItems.Add(StringDecoder.Decode(13588));
            cm.MenuItems.Add(ServiceStatusText.Translate(StringDecoder.Decode(667)), new EventHandler(menuQuitter));
            // Runs every time the menu opens, so the enabled state always reflects the service's
            // current status rather than a cached one.
            cm.Popup += (sender, e) =>
            {
                // Every item follows the flag, including Quit, so the program cannot be exited
                // from the menu while an action is running.
                foreach (MenuItem oMenuItem in cm.MenuItems)
                {
                    oMenuItem.Enabled = enableMenu;
                }
                if (!enableMenu)
                {
                    return;
                }

                // The second argument is the machine name for ServiceController. The same name and
                // machine pair is used everywhere in this form.
                ServiceController srv1 = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
                // Both items start disabled. If reading the status throws, or the service is
                // paused or pending, neither Start nor Stop is offered.
                cm.MenuItems[3].Enabled = false;
                cm.MenuItems[4].Enabled = false;
                ServiceControllerStatus status;
                try
                {
                    status = srv1.Status;
                }
                catch
                {
                    // Returning from catch still runs the finally block, so the controller is
                    // disposed on both paths.
                    return;
                }
                finally
                {
                    srv1.Dispose();
                }

                if (status == ServiceControllerStatus.Running)
                {
                    cm.MenuItems[4].Enabled = true;
                }
                else if (status == ServiceControllerStatus.Stopped)
                {
                    cm.MenuItems[3].Enabled = true;
                }
            };

            NotifyIcon1 = new NotifyIcon();
            NotifyIcon1.Text = StringDecoder.Decode(15471);
            // PrimaryScreen can be null when no display is attached. A colour depth of 16 bits or
            // less selects the alternate icon resource.
            if (Screen.PrimaryScreen != null && Screen.PrimaryScreen.BitsPerPixel <= 16)
            {
                NotifyIcon1.Icon = Resources2.shield2;
            }
            else
            {
                NotifyIcon1.Icon = Resources2.shield;
            }

            NotifyIcon1.ContextMenu = cm;
            NotifyIcon1.Visible = true;

            // The ini file is expected in the executable's own folder, not in the base directory.
            string fileIni = Api.AddBS(System.Windows.Forms.Application.StartupPath) + StringDecoder.Decode(16625);
            if (!System.IO.File.Exists(fileIni))
            {
                // Execution continues after this message, so the default BaseDirectory stays in use
                // when the ini file is missing.
                Api.Stop(StringDecoder.Decode(9985) + fileIni);
            }
            else
            {
                TorlevikIni.IniFile inifileTorlevik = new TorlevikIni.IniFile(fileIni);
                // The value is trimmed, so a key holding only spaces counts as empty and the
                // default base directory is kept.
                string cs = inifileTorlevik.IniReadValue(StringDecoder.Decode(15411), StringDecoder.Decode(16676)).Trim();
                if (cs != "")
                {
                    // Later paths append file names straight onto BaseDirectory, so the configured
                    // value goes through Api.AddBS, as StartupPath does above.
                    Activation.BaseDirectory = Api.AddBS(cs);
                }
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists. If it fails, the
                // message is shown and construction carries on.
                Directory.CreateDirectory(Activation.BaseDirectory);
            }
            catch (Exception e3)
            {
                Api.Stop(StringDecoder.Decode(16697) + Activation.BaseDirectory + StringDecoder.Decode(16730) + e3.Message);
            }

            // Guards the certificate write below, because creation above may have failed.
            if (Directory.Exists(Activation.BaseDirectory))
            {
                // The bundled certificate is written only when the file is missing, and any error
                // is ignored. menuAddCA can write it again later, through an elevated move if
                // needed.
                if (!File.Exists(Activation.BaseDirectory + StringDecoder.Decode(13762)))
                {
                    try
                    {
                        File.WriteAllBytes(Activation.BaseDirectory + StringDecoder.Decode(13762), Resources2.TorlevikShieldCA);
                    }
                    catch
                    {
                    }
                }
            }

            // The wizard flag is set only by exactly one argument equal to Decode(16502).
            // menuAssistant passes this same argument to the program it launches with elevation.
            if (args.Length == 1)
            {
                if (args[0] == StringDecoder.Decode(16502))
                {
                    showWizardOnLoad = true;
                }
            }
        }

        /// <summary>
        /// Application.Run shows the form and pumps messages until Application.Exit is called,
        /// which only happens from menuQuitter or menuAssistant.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Bootstrapper.Initialize();
            // This must run before any window is created, which is why the form is constructed
            // only after it.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayServiceForm(args));
        }

        protected override void OnLoad(EventArgs e)
        {
            // Hides the form that Application.Run made visible, leaving only the tray icon.
            Visible = false;
            base.OnLoad(e);

            ServiceController srv = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
            // Tracks whether the status read failed, so an unreadable status is not taken for
            // Stopped, which is the value st starts with.
            bool statusUnreadable = false;
            ServiceControllerStatus st = ServiceControllerStatus.Stopped;
            try
            {
                st = srv.Status;
            }
            catch
            {
                statusUnreadable = true;
            }

            if (!statusUnreadable && st == ServiceControllerStatus.Stopped)
            {
                // Auto-start is only armed where starting needs no elevation prompt, so the
                // timer's call to menuDemarrer takes the direct ServiceController path. The 3000
                // ms interval delays the attempt by three seconds after load.
                if (Environment.OSVersion.Version.Major < 6 || Api.UacIsAdmin())
                {
                    startTimer.Interval = 3000;
                    startTimer.Tick += new System.EventHandler(startTimer_Tick);
                    startTimer.Enabled = true;
                }
            }

            if (showWizardOnLoad)
            {
                // The flag is cleared before the wizard opens, so a repeated OnLoad does not open
                // the wizard a second time.
                showWizardOnLoad = false;
                menuAssistant(null, null);
            }

        }

        /// <summary>
        /// Passes the base directory path to Process.Start, which opens the folder in the shell.
        /// Any failure is reported through Api.Stop.
        /// </summary>
        private void menuDevelop(object sender, EventArgs e)
        {
            enableMenu = false;

            try
            {
                Process.Start(Activation.BaseDirectory);
            }
            catch (Exception e2)
            {
                Api.Stop(e2.Message);
            }
            enableMenu = true;
        }

        /// <summary>
        /// Writes the bundled certificate into the base directory, elevating the write when needed.
        /// It then asks the user whether to add that certificate to the current user's Root store.
        /// </summary>
        private void menuAddCA(object sender, EventArgs e)
        {
            enableMenu = false;
            try
            {
                // Without admin rights on OS major version 6 or later, the bytes go to a temp file
                // first and Api.UacMoveFile moves them into the base directory.
                if (Environment.OSVersion.Version.Major >= 6 && !Api.UacIsAdmin())
                {
                    string tf = Api.TmpFilename();
                    File.WriteAllBytes(tf, Resources2.TorlevikShieldCA);
                    Api.UacMoveFile(tf, Activation.BaseDirectory + StringDecoder.Decode(13762), Activation.BaseDirectory + StringDecoder.Decode(13762), ServiceStatusText.CurrentLanguage);
                }
                else
                {
                    File.WriteAllBytes(Activation.BaseDirectory + StringDecoder.Decode(13762), Resources2.TorlevikShieldCA);
                }

                // Reports the file's location only when it actually exists after the write or
                // move.
                if (File.Exists(Activation.BaseDirectory + StringDecoder.Decode(13762)))
                {
                    Api.Stop(Activation.BaseDirectory + StringDecoder.Decode(15500));
                }
            }
            catch (Exception e4)
            {
                Api.Stop(e4.Message);
            }
            // Runs even when the write above threw, so a certificate already present from the
            // constructor can still be added to the store.
            if (File.Exists(Activation.BaseDirectory + StringDecoder.Decode(13762)))
            {
                if (Api.Answer(ServiceStatusText.Translate(StringDecoder.Decode(4404))))
                {
                    try
                    {
                        using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                        {
                            using (X509Certificate2 cert = new X509Certificate2(Activation.BaseDirectory + StringDecoder.Decode(13762)))
                            {
                                // The store must be opened ReadWrite before Add. Both the store
                                // and the certificate are disposed by the using blocks.
                                store.Open(OpenFlags.ReadWrite);
                                store.Add(cert);

                                Api.Stop(string.Format(ServiceStatusText.Translate(StringDecoder.Decode(2392)), StringDecoder.Decode(13762)));
                            }
                        }
                    }
                    catch (Exception e5)
                    {
                        Api.Stop(e5.Message);
                    }
                }
            }
            enableMenu = true;
        }

        /// <summary>
        /// Exiting ends Application.Run, and Dispose then removes the tray icon.
        /// </summary>
        private void menuQuitter(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Wraps the About dialog so the menu stays disabled while the modal dialog is open.
        /// </summary>
        private void menuApropos(object sender, EventArgs e)
        {
            enableMenu = false;
            menuAbout(sender, e);
            enableMenu = true;
        }

        /// <summary>
        /// Fills the About form with a description and the service's current status. If the status
        /// cannot be read, the exception message is shown in its place.
        /// </summary>
        private void menuAbout(object sender, EventArgs e)
        {
            AboutForm sApropos = new AboutForm();
            sApropos.descriptionLabel.Text = ServiceStatusText.Translate(StringDecoder.Decode(691));

            ServiceController srv = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
            try
            {
                ServiceControllerStatus status = srv.Status;
                sApropos.warningLabel.Text = ServiceStatusText.Translate(StringDecoder.Decode(861)) + StringDecoder.Decode(12624) + ServiceStatusText.Translate(status);
            }
            catch (Exception e2)
            {
                sApropos.warningLabel.Text = e2.Message;
            }

            sApropos.ShowDialog();
            // ShowDialog does not dispose the form when it closes, so it is disposed here.
            sApropos.Dispose();
        }

        /// <summary>
        /// Also called from startTimer_Tick with null arguments, so it must not use sender. Start
        /// only asks the service to start and does not wait for the Running state.
        /// </summary>
        private void menuDemarrer(object sender, EventArgs e)
        {
            enableMenu = false;
            // Without admin rights on OS major version 6 or later, Api.UacService performs the
            // start with the translated prompt text. Otherwise the service is started directly.
            if (Environment.OSVersion.Version.Major >= 6 && !Api.UacIsAdmin())
            {
                Api.UacService(StringDecoder.Decode(15471), Api.UacServiceAction.Start, ServiceStatusText.Translate(StringDecoder.Decode(911)), ServiceStatusText.CurrentLanguage);
            }
            else
            {
                ServiceController srv1 = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
                try
                {
                    srv1.Start();
                }
                catch (Exception e1)
                {
                    Api.Stop(e1.Message);
                }
            }
            enableMenu = true;
        }

        /// <summary>
        /// Stops the service. Only the non-admin case on OS major version 6 or later goes through
        /// Api.UacService; the admin case and older versions stop it directly through
        /// ServiceController.
        /// </summary>
        private void menuStopper(object sender, EventArgs e)
        {
            enableMenu = false;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                if (!Api.UacIsAdmin())
                {
                    Api.UacService(StringDecoder.Decode(15471), Api.UacServiceAction.Stop, ServiceStatusText.Translate(StringDecoder.Decode(1081)), ServiceStatusText.CurrentLanguage);
                }
                else
                {
                    ServiceController srv1 = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
                    try
                    {
                        srv1.Stop();
                    }
                    catch (Exception e1)
                    {
                        Api.Stop(e1.Message);
                    }
                }
            }
            else
            {
                ServiceController srv1 = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
                try
                {
                    srv1.Stop();
                }
                catch (Exception e1)
                {
                    Api.Stop(e1.Message);
                }
            }
            enableMenu = true;
        }

        /// <summary>
        /// Handles both license sub-items. The first asks the web service for a certificate file,
        /// and the second writes an encrypted license request to disk. Both start from a
        /// user-chosen file that is hashed by Activation.ComputeLicenseHash.
        /// </summary>
        private void menuGestionLicence(object sender, EventArgs e)
        {
            string fileSourceEncrypt = "";
            using (OpenFileDialog OpenFileDialog2 = new OpenFileDialog())
            {
                OpenFileDialog2.Title = StringDecoder.Decode(15471);
                OpenFileDialog2.RestoreDirectory = true;
                OpenFileDialog2.Filter = StringDecoder.Decode(15555);
                if (OpenFileDialog2.ShowDialog() == DialogResult.OK)
                {
                    if (OpenFileDialog2.FileName != "")
                    {
                        // The file is accepted only when its upper-cased name, as returned by
                        // Api.JustFName, equals one of two expected names. Any other choice, or a
                        // cancelled dialog, leaves the path empty and the method returns silently.
                        if (Api.JustFName(OpenFileDialog2.FileName).ToUpper() == StringDecoder.Decode(15701) || Api.JustFName(OpenFileDialog2.FileName).ToUpper() == StringDecoder.Decode(15722))
                        {
                            fileSourceEncrypt = OpenFileDialog2.FileName;
                        }
                    }
                }
            }

            if (fileSourceEncrypt == "")
            {
                return;
            }

            string reso = Activation.ComputeLicenseHash(fileSourceEncrypt, null);
            // An empty hash signals failure, and Activation.LastMessage holds the reason.
            if (reso == "")
            {
                Api.Stop(Activation.LastMessage);
                return;
            }

            Api.WaitWindow(ServiceStatusText.Translate(StringDecoder.Decode(1247)));
            string licenceMAC = Activation.GetMacAddress();

            // The sender must be a MenuItem. The timer and wizard calls never reach this handler,
            // so the cast holds.
            if (((MenuItem)sender).Text == ServiceStatusText.Translate(StringDecoder.Decode(405)))
            {
                string s = "";
                s = s + StringDecoder.Decode(15761) + Activation.CustomerCode + StringDecoder.Decode(15772);
                s = s + StringDecoder.Decode(15785) + Activation.ProductCode + StringDecoder.Decode(15798);
                s = s + StringDecoder.Decode(15813) + Activation.LicenseKind + StringDecoder.Decode(15826);
                s = s + StringDecoder.Decode(13594) + reso + StringDecoder.Decode(13611);
                s = s + StringDecoder.Decode(15841) + licenceMAC + StringDecoder.Decode(15858);
                // The checksum covers the string as built so far, so the order and content of the
                // fields above are part of what it protects.
                s = s + StringDecoder.Decode(13670) + Api.Xsha1(StringDecoder.Decode(15877) + s + StringDecoder.Decode(15880)) + StringDecoder.Decode(13681);

                // SecurityKey is shared state on CryptorEngine. It is set just before encrypting
                // and reset to empty on both the success and the failure path.
                CryptorEngine.SecurityKey = StringDecoder.Decode(15891);
                string licenceFile = Activation.BaseDirectory + Activation.BuildFileName(Activation.CustomerCode, Activation.ProductCode, Activation.LicenseKind, false);
                // The name comes from BuildFileName with its last argument false, and its
                // extension is then replaced with Decode(15940).
                licenceFile = Api.ForceExt(licenceFile, StringDecoder.Decode(15940));

                string licenceFileWrite = licenceFile;

                if (Environment.OSVersion.Version.Major >= 6)
                {
                    if (!Api.UacIsAdmin())
                    {
                        // Without admin rights on OS major version 6 or later, the file is written
                        // to a temp path and moved into the base directory with elevation below.
                        licenceFileWrite = Api.TmpFilename();
                    }
                }

                try
                {
                    Api.StrToFile(CryptorEngine.Encrypt(s, false), licenceFileWrite);
                }
                catch (Exception e1)
                {
                    CryptorEngine.SecurityKey = "";
                    Api.WaitClear();
                    Api.Stop(string.Format(StringDecoder.Decode(15963) + e1.Message, licenceFileWrite));
                    return;
                }
                CryptorEngine.SecurityKey = "";

                Api.WaitClear();
                // continue si ok
                bool licenceMoved = true;
                if (licenceFileWrite != licenceFile)
                {
                    licenceMoved = Api.UacMoveFile(licenceFileWrite, licenceFile, ServiceStatusText.Translate(StringDecoder.Decode(1349)) + StringDecoder.Decode(16036) + licenceFile + StringDecoder.Decode(16041), ServiceStatusText.CurrentLanguage);
                }

                // Success is reported only if the move, when one was needed, returned true and the
                // target file now exists. Any other outcome falls through to the failure message.
                if (licenceMoved)
                {
                    if (File.Exists(licenceFile))
                    {
                        Api.Stop(string.Format(ServiceStatusText.Translate(StringDecoder.Decode(1411)), licenceFile));
                        return;
                    }
                }
                Api.Stop(string.Format(ServiceStatusText.Translate(StringDecoder.Decode(1651)), licenceFile));
                return;
            }

            Api.WaitWindow(ServiceStatusText.Translate(StringDecoder.Decode(1912)));
            ServiceTorlevik webService = new ServiceTorlevik();
            string reps = "";

            try
            {
                // The fourth argument is a checksum over the customer and product codes, computed
                // with Api.Xsha1.
                reps = webService.TestLicence(Activation.CustomerCode, Activation.ProductCode, Activation.LicenseKind, Api.Xsha1(StringDecoder.Decode(16048) + Activation.CustomerCode + StringDecoder.Decode(16051) + Activation.ProductCode + StringDecoder.Decode(15877)));
            }
            catch (Exception e1)
            {
                Api.WaitClear();
                Api.Stop(StringDecoder.Decode(16054) + e1.Message);
                return;
            }

            // The reply must be at least 13 characters and start with one of two 3-character
            // prefixes. For example, a 20-character reply keeps characters 3 through 12 below, and
            // the rest is dropped.
            if (reps.Length < 13 || (reps.Substring(0, 3) != StringDecoder.Decode(16093) && reps.Substring(0, 3) != StringDecoder.Decode(16100)))
            {
                Api.WaitClear();
                Api.Stop(ServiceStatusText.Translate(StringDecoder.Decode(2022)));
                return;
            }

            reps = reps.Substring(3, 10);

            Api.WaitWindow(ServiceStatusText.Translate(StringDecoder.Decode(2118)));

            byte[] certificate = null;
            string datagram = "";
            datagram = datagram + StringDecoder.Decode(13718) + reps + StringDecoder.Decode(16107);
            datagram = datagram + StringDecoder.Decode(15841) + licenceMAC + StringDecoder.Decode(15858);
            datagram = datagram + StringDecoder.Decode(13594) + reso + StringDecoder.Decode(13611);
            // The checksum covers the MAC address, the hash and the 10-character reply in that
            // order, so it must match the fields appended above.
            datagram = datagram + StringDecoder.Decode(13670) + Api.Xsha1(StringDecoder.Decode(16118) + licenceMAC + StringDecoder.Decode(16123) + reso + StringDecoder.Decode(16051) + reps + StringDecoder.Decode(15877)) + StringDecoder.Decode(13681);

            CryptorEngine.SecurityKey = StringDecoder.Decode(15891);
            try
            {
                // The encrypted datagram goes to the service, which answers with raw bytes: either
                // certificate content or an error text.
                certificate = webService.GetCertifSsl(CryptorEngine.Encrypt(datagram, false));
            }
            catch (Exception e2)
            {
                CryptorEngine.SecurityKey = "";
                Api.WaitClear();
                Api.Stop(StringDecoder.Decode(16128) + e2.Message);
                return;
            }
            CryptorEngine.SecurityKey = "";
            // A reply longer than four bytes whose first four bytes match the marker is treated as
            // an error. Its remaining text, decoded as UTF-8 after the first four characters, is
            // translated and shown. Replies of four bytes or fewer are always written as a
            // certificate.
            if (certificate.Length > 4)
            {
                if (certificate[0] == 69 && certificate[1] == 82 && certificate[2] == 82 && certificate[3] == 61)
                {
                    Api.WaitClear();
                    Api.Stop(ServiceStatusText.Translate(Api.BytesToString(certificate, Encoding.UTF8).Substring(4)));
                    return;
                }
            }
            // The target name uses the same BuildFileName call as the export path, with
            // Decode(16173) appended instead of an extension change.
            string writeFilename = Activation.BaseDirectory + Activation.BuildFileName(Activation.CustomerCode, Activation.ProductCode, Activation.LicenseKind, false) + StringDecoder.Decode(16173);

            string phonyFile = writeFilename;

            if (Environment.OSVersion.Version.Major >= 6)
            {
                if (!Api.UacIsAdmin())
                {
                    // Same temp-file and elevated-move scheme as the license export above.
                    phonyFile = Api.TmpFilename();
                }
            }

            try
            {
                File.WriteAllBytes(phonyFile, certificate);
            }
            catch (Exception e3)
            {
                Api.WaitClear();
                Api.Stop(string.Format(StringDecoder.Decode(16182) + e3.Message, phonyFile));
                return;
            }
            Api.WaitClear();

            bool certificateMoved = true;
            if (phonyFile != writeFilename)
            {
                certificateMoved = Api.UacMoveFile(phonyFile, writeFilename, ServiceStatusText.Translate(StringDecoder.Decode(2316)) + StringDecoder.Decode(16036) + writeFilename + StringDecoder.Decode(16041), ServiceStatusText.CurrentLanguage);
            }
            if (certificateMoved)
            {
                if (File.Exists(writeFilename))
                {
                    Api.Stop(string.Format(ServiceStatusText.Translate(StringDecoder.Decode(2392)), writeFilename));
                    return;
                }
            }
            Api.Stop(string.Format(ServiceStatusText.Translate(StringDecoder.Decode(2596)), writeFilename));
        }

        /// <summary>
        /// Wraps the activation install so the menu stays disabled during its dialogs.
        /// </summary>
        private void menuActivation(object sender, EventArgs e)
        {
            enableMenu = false;
            menuInstallActivation(sender, e);
            enableMenu = true;
        }

        /// <summary>
        /// Lets the user pick a file starting in the base directory, reads this machine's MAC
        /// address, and checks the file against it and the current time. Both success paths show
        /// the same message.
        /// </summary>
        private void menuInstallActivation(object sender, EventArgs e)
        {
            using (OpenFileDialog OpenFileDialog1 = new OpenFileDialog())
            {
                OpenFileDialog1.Title = StringDecoder.Decode(15471);
                OpenFileDialog1.InitialDirectory = Activation.BaseDirectory;
                OpenFileDialog1.Filter = StringDecoder.Decode(16239);

                string selectedFile = "";
                if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    if (OpenFileDialog1.FileName != "")
                    {
                        selectedFile = OpenFileDialog1.FileName;
                    }
                }

                OpenFileDialog1.Dispose();
                if (selectedFile == "")
                {
                    return;
                }

                Api.WaitWindow(ServiceStatusText.Translate(StringDecoder.Decode(1247)));
                string currentMacAdress = Activation.GetMacAddress();
                Api.WaitClear();
                // Files with this ending are tried first as activation files. If that fails, or
                // the ending differs, the contents are read as text and passed to
                // VerifySignedLicense. The ending check is case-sensitive.
                if (selectedFile.EndsWith(StringDecoder.Decode(14578)))
                {
                    if (Activation.VerifyCertificate(selectedFile, currentMacAdress, DateTime.Now, null, null, null))
                    {
                        Api.Stop(ServiceStatusText.Translate(StringDecoder.Decode(2820)));
                        return;
                    }
                }
                if (Activation.VerifySignedLicense(Api.FileToStr(selectedFile), currentMacAdress, DateTime.Now))
                {
                    Api.Stop(ServiceStatusText.Translate(StringDecoder.Decode(2820)));
                    return;
                }
                // ValidationMessage is appended after the attempt above, so it holds the reason
                // for the text-install failure.
                Api.Stop(ServiceStatusText.Translate(StringDecoder.Decode(2920)) + StringDecoder.Decode(12624) + ServiceStatusText.Translate(Activation.ValidationMessage) + StringDecoder.Decode(10020));
            }
        }

        /// <summary>
        /// Without admin rights on OS major version 6 or later, the executable at Decode(16459) is
        /// started with elevation and the wizard argument. If it starts, this instance exits; if
        /// not, the menu is re-enabled and nothing else happens.
        /// </summary>
        private void menuAssistant(object sender, EventArgs e)
        {
            enableMenu = false;
            if (Environment.OSVersion.Version.Major >= 6 && !Api.UacIsAdmin())
            {
                if (Api.UacStartExe(Api.AddBS(System.Windows.Forms.Application.StartupPath) + StringDecoder.Decode(16459), StringDecoder.Decode(16502), ServiceStatusText.Translate(StringDecoder.Decode(2984)), ServiceStatusText.CurrentLanguage))
                {
                    Application.Exit();
                    return;
                }
                enableMenu = true;
                return;
            }

            // With enough rights, the wizard runs modally in this process and is disposed when it
            // closes.
            using (WizardForm wizard = new WizardForm())
            {
                wizard.ShowDialog();
            }
            enableMenu = true;
        }

        /// <summary>
        /// One-shot auto-start. The timer is stopped, disposed and cleared first so it cannot fire
        /// again, even if an exception is swallowed below.
        /// </summary>
        private void startTimer_Tick(object sender, EventArgs e)
        {
            startTimer.Enabled = false;
            startTimer.Dispose();
            startTimer = null;

            ServiceController srv = new ServiceController(StringDecoder.Decode(15471), StringDecoder.Decode(14575));
            ServiceControllerStatus st;
            try
            {
                // The status is read again because the service may have been started during the
                // three-second delay. A failed read simply ends the attempt.
                st = srv.Status;
            }
            catch
            {
                return;
            }

            if (st == ServiceControllerStatus.Stopped)
            {
                try
                {
                    ManagementObject classObject = new ManagementObject(new ManagementPath(StringDecoder.Decode(16515)));
                    // The value of property Decode(16586) on the WMI object at path Decode(16515)
                    // is upper-cased and has Decode(16605) appended, and its first four characters
                    // are compared with Decode(16616). Any exception, such as a missing property
                    // or a short string, is swallowed and the service stays stopped.
                    if ((classObject[StringDecoder.Decode(16586)].ToString().ToUpper() + StringDecoder.Decode(16605)).Substring(0, 4) == StringDecoder.Decode(16616))
                    {
                        menuDemarrer(null, null);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Disposing the NotifyIcon removes the icon from the notification area, so it does not
        /// linger after the program exits.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                NotifyIcon1.Dispose();
            }

            base.Dispose(isDisposing);
        }
    }
}
