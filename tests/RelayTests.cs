/*
 * Drives the relay service from the assembly reached through the extern alias, mostly by calling
 * ProcessRequest directly with text encrypted under one table key and decrypting the reply under
 * another. T returns StringTable entries by id, and replies are compared with those entries rather
 * than with literal text. One test wires the private OnClientConnect to a real Server through
 * reflection so Teardown can close it; the others build requests on the licence fixture from
 * LibraryTests.
 */
extern alias Relay;

using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BrabeRa.eu.torlevik.webservice;
using TorlevikApi;
using TorlevikClientServer;
using TorlevikCryptorEngine;
using Xunit;
using RelayActivation = Relay::Licensing.Activation;
using RelayService = Relay::Licensing.MercatorRelayService;

public class RelayTests
{
    static string T(int id)
    {
        return StringTable.Get(id);
    }

    static string Decrypt(string text, string key)
    {
        // The key is set only for this call and cleared in finally, even when decryption throws.
        CryptorEngine.SecurityKey = key;
        try
        {
            return CryptorEngine.Decrypt(text, false);
        }
        finally
        {
            CryptorEngine.SecurityKey = "";
        }
    }

    /// <summary>
    /// The decrypted reply of the relay to a request that a client encrypted with the request key.
    /// </summary>
    static string Reply(string request)
    {
        // Requests go in under table key 6726 and replies come back under 7916, so each direction
        // is checked with its own key.
        CryptorEngine.SecurityKey = T(6726);
        request = CryptorEngine.Encrypt(request, false);
        CryptorEngine.SecurityKey = "";
        return Decrypt(new RelayService().ProcessRequest(request), T(7916));
    }

    /// <summary>
    /// A licence request for the licence text at path, sealed with the hash of its parts unless
    /// another hash is given.
    /// </summary>
    static string LicenceRequest(string path, string date, string hash = null, string extra = "")
    {
        // The default seal is Xsha1 of the path, "A" and "V1" joined by two table strings, the
        // same values placed in the request; passing any other hash breaks the match.
        hash = hash ?? Api.Xsha1(path + T(7324) + "A" + T(7331) + "V1");
        return T(6775) + T(6786) + "A" + T(6809) + T(6834) + "V1" + T(6857) + T(6882) + path + T(6899)
            + T(6918) + date + T(6931) + T(3756) + hash + T(3767) + extra;
    }

    [Fact]
    public void APingOverTcpGetsItsEncryptedAnswerUntilTeardown()
    {
        RelayService service = new RelayService();
        MethodInfo onConnect = typeof(RelayService).GetMethod("OnClientConnect", BindingFlags.Instance | BindingFlags.NonPublic);
        int port = LibraryTests.FreePort();
        // CreateDelegate binds the private OnClientConnect to this service as the connect
        // callback, and storing the server in tcpServer lets Teardown close it, which the last
        // assert checks.
        Server server = new Server(port, (ClientConnected)Delegate.CreateDelegate(typeof(ClientConnected), service, onConnect));
        typeof(RelayService).GetField("tcpServer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, server);
        try
        {
            using (TcpClient tcp = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = tcp.GetStream();
                byte[] ping = Encoding.UTF8.GetBytes(T(6574) + T(6534));
                stream.Write(ping, 0, ping.Length);
                stream.ReadTimeout = 5000;
                byte[] buffer = new byte[4096];
                // A single Read is taken as the whole reply, which is then decrypted with table
                // key 6595.
                int count = stream.Read(buffer, 0, buffer.Length);
                Assert.Equal(T(6644), Decrypt(Encoding.UTF8.GetString(buffer, 0, count), T(6595)));
            }
        }
        finally
        {
            service.Teardown();
        }
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
    }

    [Fact]
    public void ARequestThatIsNotBase64OrHasAnotherPrefixIsRefused()
    {
        // Text that is not base64 still gets an encrypted refusal instead of an exception.
        Assert.Contains(T(6651), Decrypt(new RelayService().ProcessRequest("not base64!"), T(7916)));
        Assert.Contains(T(8372), Reply("OTHER" + LicenceRequest(LibraryTests.WriteLicence(), T(6946))));
    }

    [Fact]
    public void ALicenceRequestWithAWrongDateOrHashIsRefused()
    {
        string licence = LibraryTests.WriteLicence();
        Assert.Contains(T(6979), Reply(LicenceRequest(licence, "no date")));
        Assert.Contains(T(7338), Reply(LicenceRequest(licence, T(6946), Api.Xsha1("other"))));
    }

    [Fact]
    public void ACertificateRenewalReportsTheLicenceServiceRefusal()
    {
        string licence = LibraryTests.WriteLicence();
        RelayActivation.BaseDirectory = LibraryTests.NewFolder();
        // The certificate file name is built from K1, P1 and T1, the codes in the licence fixture,
        // so the renewal finds it.
        File.WriteAllText(RelayActivation.BaseDirectory + RelayActivation.BuildFileName("K1", "P1", "T1", false), T(3804) + "SERIAL" + T(7567));
        // The stub replies with the bytes of an "ERR=" text; Substring(4) drops those four
        // characters, and the relay's reply must contain the rest.
        string refusal = Encoding.UTF8.GetString(new ServiceTorlevik().GetLastCertifSsl("SERIAL", "")).Substring(4);
        Assert.Contains(refusal, Reply(LicenceRequest(licence, T(6946), null, T(7425))));
    }
}
