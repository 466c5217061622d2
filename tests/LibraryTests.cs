/*
 * Exercises the shared library helpers: substring extraction, SHA-1 text, path endings, the
 * cryptor keyed through a static property, ini lookup, UI-language detection, file download and
 * the delimited TCP server. NewFolder, FreePort and WriteLicence are internal so the relay and
 * tray test classes reuse them for fresh temp folders, free loopback ports and a licence fixture.
 * The assembly attribute turns off parallel runs, which matters because tests change process-wide
 * state such as CryptorEngine.SecurityKey, the thread's UI culture and Activation.BaseDirectory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TorlevikApi;
using TorlevikClientServer;
using TorlevikCryptorEngine;
using TorlevikIni;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests
{
    internal static string NewFolder()
    {
        // AddBS gives the folder a closing separator, so callers append file names by plain
        // concatenation, as in folder + "licence.txt".
        string folder = Api.AddBS(Path.Combine(Path.GetTempPath(), Api.Ident()));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port; the probe is stopped at once so the
        // test's own listener can bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A licence text with its memo.ini, and the key server's sip.ini in the folder it names.
    /// </summary>
    internal static string WriteLicence()
    {
        string folder = NewFolder();
        string keyServer = NewFolder();
        // The text before ';' is the key-server folder, and every value is followed by a space
        // because StrExtract needs an end delimiter; the tray tests read K1, P1, T1 and V1 back
        // from this licence and memo.ini, and the hash from sip.ini.
        File.WriteAllText(folder + "licence.txt", "Path1 " + keyServer + ";ENIGMAKEY:K1 SCHLPASSWD:P1 SCHLASSWD:P2 \r\n");
        File.WriteAllText(folder + "memo.ini", "TNTID=T1\r\nPOSID=V1\r\n");
        File.WriteAllText(keyServer + "sip.ini", "CentralName:SRV CentralPasswd:PW \r\n");
        return folder + "licence.txt";
    }

    [Fact]
    public void StrExtractTakesTheTextUpToTheNextEndAndIsEmptyWhenADelimiterIsMissing()
    {
        // The first "KEY:" wins and the text up to the next space is "b"; the later "KEY:d" is
        // never reached.
        Assert.Equal("b", Api.StrExtract("a;KEY:b c KEY:d e", "KEY:", " "));
        Assert.Equal("", Api.StrExtract("a b", "KEY:", " "));
        // The start is found but no space follows "b", so the result is empty rather than the rest
        // of the text.
        Assert.Equal("", Api.StrExtract("KEY:b", "KEY:", " "));
    }

    [Fact]
    public void Xsha1IsFortyUpperCaseHexDigits()
    {
        // This is the standard SHA-1 digest of "abc", written as hex with no separators and in
        // upper case.
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Api.Xsha1("abc"));
    }

    [Fact]
    public void AddBSEndsAPathWithOneSeparator()
    {
        // The separator comes from the platform so the test holds on any OS; the second case shows
        // an existing separator is not doubled.
        string sep = Path.DirectorySeparatorChar.ToString();
        Assert.Equal("data" + sep, Api.AddBS("data"));
        Assert.Equal("data" + sep, Api.AddBS("data" + sep));
    }

    [Fact]
    public void CryptorEngineDecryptsWithTheSameKeyOnly()
    {
        // SecurityKey is static and read by both Encrypt and Decrypt, which is why the test resets
        // it to empty at its end.
        CryptorEngine.SecurityKey = "first key";
        string secret = CryptorEngine.Encrypt("relay reply", false);
        Assert.Equal("relay reply", CryptorEngine.Decrypt(secret, false));
        CryptorEngine.SecurityKey = "other key";
        // A wrong key makes Decrypt throw rather than return other text; ThrowsAny also accepts
        // subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => CryptorEngine.Decrypt(secret, false));
        CryptorEngine.SecurityKey = "";
    }

    [Fact]
    public void IniFileReadsTheKeyOfItsSectionOnly()
    {
        string file = NewFolder() + "test.ini";
        // The section and key differ in case from the lookup, the value has spaces around it, a
        // ';' line sits between, and PORT=1 belongs to another section; only "5022" may come back.
        File.WriteAllText(file, "[OTHER]\r\nPORT=1\r\n[Relay]\r\n; comment\r\nport = 5022 \r\n");
        IniFile ini = new IniFile(file);
        Assert.Equal("5022", ini.IniReadValue("RELAY", "PORT"));
        Assert.Equal("", ini.IniReadValue("RELAY", "PATH"));
        // A missing key and a missing file both give an empty string, not an exception.
        Assert.Equal("", new IniFile(file + ".missing").IniReadValue("RELAY", "PORT"));
    }

    [Fact]
    public void OsLanguageFollowsTheUiCulture()
    {
        // The UI culture belongs to the thread, so it is restored in finally for the tests that
        // follow; a Japanese culture falls back to English.
        CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal(ApiLangues.Fra, Api.OsLanguage());
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-ES");
            Assert.Equal(ApiLangues.Esp, Api.OsLanguage());
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal(ApiLangues.Eng, Api.OsLanguage());
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = saved;
        }
    }

    [Fact]
    public void FileDownloaderSavesTheFileNamedByTheAddressIntoTheFolder()
    {
        // The source is a local file given as a file URI, and the saved name main.exe comes from
        // the last segment of that address.
        string source = NewFolder() + "main.exe";
        File.WriteAllText(source, "new version");
        string folder = NewFolder();
        ManualResetEvent completed = new ManualResetEvent(false);
        FileDownloader downloader = new FileDownloader();
        downloader.DownloadCompleted += (sender, e) => completed.Set();
        downloader.DownloadAsync(new Uri(source).AbsoluteUri, folder);
        // WaitOne returns false after ten seconds, so a download that never completes fails the
        // assert instead of hanging the run.
        Assert.True(completed.WaitOne(10000));
        Assert.Equal("new version", File.ReadAllText(folder + "main.exe"));
    }

    [Fact]
    public void ServerRaisesOnReadOncePerDelimitedMessageThenOnCloseAndCloses()
    {
        // OnRead may be raised off the test thread, so the list is only touched under a lock.
        List<string> messages = new List<string>();
        ManualResetEvent closed = new ManualResetEvent(false);
        int port = FreePort();
        Server server = new Server(port, (s, client) =>
        {
            client.Delimiter = "|";
            client.OnRead += (c, text) => { lock (messages) messages.Add(text); };
            client.OnClose += c => closed.Set();
            return true;
        });
        using (TcpClient tcp = new TcpClient("127.0.0.1", port))
        {
            // "thr" stays buffered until "ee|" arrives, so the third message comes out whole as
            // "three|", and each message keeps its delimiter.
            byte[] bytes = Encoding.UTF8.GetBytes("one|two|thr");
            tcp.GetStream().Write(bytes, 0, bytes.Length);
            Thread.Sleep(200);
            bytes = Encoding.UTF8.GetBytes("ee|");
            tcp.GetStream().Write(bytes, 0, bytes.Length);
            Thread.Sleep(200);
        }
        // Disposing the TcpClient closes the connection, which is what raises OnClose.
        Assert.True(closed.WaitOne(5000));
        Assert.Equal(new[] { "one|", "two|", "three|" }, messages.ToArray());
        server.Close();
        // After Close nothing listens on the port, so connecting fails with a SocketException.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
    }
}
