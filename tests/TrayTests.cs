/*
 * Tests the tray form, service-status texts, licence hashing and validation in Activation, the
 * small translator and the update wizard. xUnit builds a new instance per test, so the constructor
 * sets Api.IsWeb before each one, and D returns StringDecoder entries by id for expected texts.
 * Tests that write files first point the static Activation.BaseDirectory at a fresh folder, so
 * nothing leaks between them. Private handlers, fields and a timer are reached through reflection,
 * while the wizard's buttons, pages and index are read directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Licensing;
using Localization;
using StartGui;
using TorlevikApi;
using Xunit;

public class TrayTests
{
    public TrayTests()
    {
        Api.IsWeb = true;
    }

    static string D(int id)
    {
        return StringDecoder.Decode(id);
    }

    [Fact]
    public void TrayStartWritesTheCaCertificateAndTheMenuStartsAndStopsTheService()
    {
        Activation.BaseDirectory = LibraryTests.NewFolder();
        using (TrayServiceForm tray = new TrayServiceForm(new string[0]))
        {
            // Merely constructing the tray form writes the CA certificate into BaseDirectory under
            // the decoded name, byte for byte equal to the resource.
            Assert.Equal(Resources2.TorlevikShieldCA, File.ReadAllBytes(Activation.BaseDirectory + D(13762)));
            Localization.ServiceController service = new Localization.ServiceController(D(15471), D(14575));
            foreach (string handler in new[] { "menuDemarrer", "menuStopper" })
            {
                // Each private menu handler is called with a null sender; start must leave the
                // service Running and stop must leave it Stopped.
                typeof(TrayServiceForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray, new object[] { null, EventArgs.Empty });
                Assert.Equal(handler == "menuDemarrer" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, service.Status);
            }
        }
    }

    [Fact]
    public void TrayLoadArmsTheAutoStartCheckThatRunsOnce()
    {
        Activation.BaseDirectory = LibraryTests.NewFolder();
        using (TrayServiceForm tray = new TrayServiceForm(new string[0]))
        {
            // Show raises Load, which arms startTimer; the loop pumps messages with DoEvents until
            // the field is null or ten seconds pass, and a null field shows the check ran and was
            // dropped.
            tray.Show();
            FieldInfo startTimer = typeof(TrayServiceForm).GetField("startTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            for (DateTime end = DateTime.Now.AddSeconds(10); startTimer.GetValue(tray) != null && DateTime.Now < end; Thread.Sleep(50))
            {
                Application.DoEvents();
            }
            Assert.Null(startTimer.GetValue(tray));
            // One last pump handles messages still queued before the form is disposed.
            Application.DoEvents();
        }
    }

    [Fact]
    public void ServiceStatusTextTranslatesInEachLanguageAndFallsBack()
    {
        // CurrentLanguage is static, so it is restored in finally.
        ApiLangues saved = ServiceStatusText.CurrentLanguage;
        try
        {
            ServiceStatusText.CurrentLanguage = ApiLangues.Eng;
            Assert.Equal(D(26), ServiceStatusText.Translate(D(1)));
            Assert.Equal(D(3283), ServiceStatusText.Translate(D(3264)));
            // The known text padded with dots to at least nine characters and followed by "tail"
            // gives the English text followed by "tail": the padding is dropped and the remainder
            // kept.
            Assert.Equal(D(3283) + "tail", ServiceStatusText.Translate(D(3264).PadRight(9, '.') + "tail"));
            // Text with no entry comes back unchanged, and a status with no entry comes back as
            // its name in lower case, "pausepending".
            Assert.Equal("unknown", ServiceStatusText.Translate("unknown"));
            Assert.Equal(D(9466), ServiceStatusText.Translate(ServiceControllerStatus.Running));
            Assert.Equal("pausepending", ServiceStatusText.Translate(ServiceControllerStatus.PausePending));
            ServiceStatusText.CurrentLanguage = ApiLangues.Fra;
            // In French, as later in German, D(1) comes back as it is, while English maps it to
            // D(26).
            Assert.Equal(D(1), ServiceStatusText.Translate(D(1)));
            Assert.Equal(D(4687), ServiceStatusText.Translate(D(65)));
            Assert.Equal(D(9597), ServiceStatusText.Translate(ServiceControllerStatus.Running));
            ServiceStatusText.CurrentLanguage = ApiLangues.Esp;
            Assert.Equal(D(4857), ServiceStatusText.Translate(D(347)));
            Assert.Equal(D(9732), ServiceStatusText.Translate(ServiceControllerStatus.Running));
            ServiceStatusText.CurrentLanguage = ApiLangues.Deu;
            Assert.Equal(D(1), ServiceStatusText.Translate(D(1)));
            Assert.Equal(D(9857), ServiceStatusText.Translate(ServiceControllerStatus.Running));
        }
        finally
        {
            ServiceStatusText.CurrentLanguage = saved;
        }
    }

    [Fact]
    public void ComputeLicenseHashReadsTheLicenceTextWithItsMemoIniAndKeyServer()
    {
        string licence = LibraryTests.WriteLicence();
        // The hash is Xsha1 of CentralName and CentralPasswd joined by "-", read from sip.ini in
        // the folder the licence names, so "SRV" and "PW" give "SRV-PW".
        Assert.Equal(Api.Xsha1("SRV-PW"), Activation.ComputeLicenseHash(licence, null));
        // These four come from ENIGMAKEY and SCHLPASSWD in the licence text and from TNTID and
        // POSID in memo.ini.
        Assert.Equal(new[] { "K1", "P1", "T1", "V1" }, new[] { Activation.CustomerCode, Activation.ProductCode, Activation.LicenseKind, Activation.LicenseVersion });
    }

    [Fact]
    public void ComputeLicenseHashRefusesWithoutMemoIniOrKeyServer()
    {
        string licence = LibraryTests.WriteLicence();
        // Without memo.ini the hash is empty and LastMessage names the missing file.
        File.Delete(Path.Combine(Path.GetDirectoryName(licence), "memo.ini"));
        Assert.Equal("", Activation.ComputeLicenseHash(licence, null));
        Assert.Contains("memo.ini", Activation.LastMessage);

        string folder = LibraryTests.NewFolder();
        // Here memo.ini exists but is empty and the named key-server folder holds no sip.ini,
        // which gives an empty hash and the message about the path.
        File.WriteAllText(folder + "licence.txt", "Path1 " + LibraryTests.NewFolder() + ";ENIGMAKEY:K1 ");
        File.WriteAllText(folder + "memo.ini", "");
        Assert.Equal("", Activation.ComputeLicenseHash(folder + "licence.txt", null));
        Assert.Contains("weder unter dem Pfad", Activation.LastMessage);
    }

    [Fact]
    public void VerifySignedLicenseRefusesAMissingOrWrongSeal()
    {
        // The first licence has no seal in brackets and the second has a forty-digit one; both are
        // refused.
        Assert.False(Activation.VerifySignedLicense("CUS-1 -RSA-ABC {x}", "00-00-00-00-00-00", DateTime.Now));
        Assert.False(Activation.VerifySignedLicense("CUS-1 -RSA-ABC  [" + new string('0', 40) + "] {x}", "00-00-00-00-00-00", DateTime.Now));
    }

    [Fact]
    public void VerifyCertificateRefusesWithTheReason()
    {
        Activation.BaseDirectory = LibraryTests.NewFolder();
        string certificate = Activation.BaseDirectory + "activation.cer";
        File.WriteAllBytes(certificate, Resources2.TorlevikShieldCA);
        // The same check fails three ways, each with its own ValidationMessage: no sys.sip yet,
        // then a sys.sip that does not match this computer, then a file that is not a certificate.
        Assert.False(Activation.VerifyCertificate(certificate, "00-00-00-00-00-00", DateTime.Now));
        Assert.Contains("keinen Lizenzschl", Activation.ValidationMessage);

        File.WriteAllBytes(Activation.BaseDirectory + "\\sys.sip", Resources2.TorlevikShieldCA);
        Assert.False(Activation.VerifyCertificate(certificate, "00-00-00-00-00-00", DateTime.Now));
        Assert.Contains("nicht mit diesem Computer", Activation.ValidationMessage);

        File.WriteAllText(certificate, "no certificate");
        Assert.False(Activation.VerifyCertificate(certificate, "00-00-00-00-00-00", DateTime.Now));
        Assert.Contains("nicht gelesen werden", Activation.ValidationMessage);
    }

    [Fact]
    public void AutoTranslaTranslatesTheKnownTextsOfItsLanguages()
    {
        // "N" maps "Next" to "Volgende", text with no entry comes back unchanged, and under "f"
        // "Next" stays as it is.
        AutoTransla.Langue = "N";
        Assert.Equal("Volgende", AutoTransla.Translate("Next"));
        Assert.Equal("Other", AutoTransla.Translate("Other"));
        AutoTransla.Langue = "f";
        Assert.Equal("Next", AutoTransla.Translate("Next"));
    }

    [Fact]
    public void WizardInFrenchStaysOnTheCheckWithoutTheMainFileAndMovesPageByPage()
    {
        CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
        // The culture is set before the form is built, which is why its buttons come out in
        // French.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
        try
        {
            using (WizardForm wizard = new WizardForm())
            {
                wizard.Show();
                Assert.Equal("Annuler", wizard.cancelButton.Text);
                Assert.False(wizard.backButton.Enabled);
                wizard.nextButton.PerformClick();
                // Without the main file, Next on the first page leaves the wizard on page 0.
                Assert.Equal(0, wizard.currentIndex);

                wizard.pages[0].GoToNextPage();
                // Back from page 1 returns to page 0 and swaps which page is visible.
                wizard.backButton.PerformClick();
                Assert.Equal(0, wizard.currentIndex);
                Assert.True(wizard.pages[0].Visible);
                Assert.False(wizard.pages[1].Visible);

                wizard.pages[0].GoToNextPage();
                wizard.pages[1].GoToNextPage();
                wizard.nextButton.PerformClick();
                // On the last page, index 3, Next and Back are disabled and Cancel becomes
                // "Fermer".
                Assert.Equal(3, wizard.currentIndex);
                Assert.False(wizard.nextButton.Enabled);
                Assert.False(wizard.backButton.Enabled);
                Assert.Equal("Fermer", wizard.cancelButton.Text);
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = saved;
        }
    }

    [Fact]
    public void WizardVersionCheckMarksFilesThatAreNotThereForDownload()
    {
        using (WizardForm wizard = new WizardForm())
        {
            wizard.Show();
            string result = D(18945) + "2.0" + D(18992) + D(19041) + "2.0" + D(19080);
            // The event arguments are built through their non-public constructor with the result
            // text, no error, not cancelled and no state, and the private handler is invoked on
            // page 0 as if the version download had finished.
            object e = Activator.CreateInstance(typeof(System.Net.DownloadStringCompletedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { result, null, false, null }, null);
            typeof(UpdateForm).GetMethod("OnVersionInfoDownloaded", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(wizard.pages[0], new object[] { new System.Net.WebClient(), e });
            FileCheckPanel files = (FileCheckPanel)wizard.pages[1];
            Assert.Equal(1, wizard.currentIndex);
            // The wizard moves to the file page and checks both boxes because neither file is
            // present.
            Assert.True(files.mainFileCheckBox.Checked);
            Assert.True(files.secondaryFileCheckBox.Checked);
        }
    }
}
