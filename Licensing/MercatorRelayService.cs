/*
 * Runs a Windows service that answers encrypted license requests over TCP. OnStart runs RunServer
 * on its own thread. RunServer reads an INI file next to the executable for the port, path
 * replacement maps and a base directory, loads the machine fingerprint into a SecureString, and
 * starts the server with OnClientConnect as its callback. Each delimited request goes through
 * ProcessRequest, which decrypts it, checks a digest, optionally opens a SQL Server connection,
 * and then either fetches a certificate from a web service or verifies a local license or
 * certificate file. Every encrypt or decrypt sets the static CryptorEngine.SecurityKey just before
 * the call and clears it just after.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Configuration.Install;
using System.Management;
using TorlevikIni;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using TorlevikApi;
using System.Data.SqlClient;
using TorlevikCryptorEngine;
using TorlevikClientServer;
using BrabeRa.eu.torlevik.webservice;
namespace Licensing
{
	[DesignerCategory("")]
	internal class MercatorRelayService: ServiceBase
	{
		/// <summary>
		/// Holds the machine fingerprint. It stays null until LoadSecurePassword succeeds, and
		/// ProcessRequest retries the load when it is still null.
		/// </summary>
		internal SecureString SecurePassword;
		Server tcpServer;
		/// <summary>
		/// When true, startup failures call Stop() and Log prints nothing. When false, failures
		/// only return and Log writes to the console.
		/// </summary>
		internal bool StopOnError = true;
		public MercatorRelayService()
		{
			// The service name is the executable's file name without its folder or extension.
			ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);
		}
		internal void RunServer()
		{
			Api.IsWeb = true;
			string location = Assembly.GetExecutingAssembly().Location;
			// The INI path is the executable's folder, cut at the last separator, with a fixed
			// file name appended.
			int slashIndex = location.LastIndexOf(StringTable.Get(4695));
			Log(StringTable.Get(6161) + System.DateTime.Now.ToString());
			string iniPath = location.Substring(0, slashIndex) + StringTable.Get(6202);
			if (!File.Exists(iniPath))
			{
				Log(StringTable.Get(52) + iniPath);
				if (StopOnError)
					Stop();
				return;
			}
			IniFile ini = new IniFile(iniPath);
			string portText = ini.IniReadValue(StringTable.Get(5531), StringTable.Get(6211));
			// An empty port value stops startup. A value that is present but unparsable, such as
			// "abc", falls back to 5022 below.
			if (portText == "")
			{
				Log(StringTable.Get(6220) + iniPath);
				if (StopOnError)
					Stop();
				return;
			}
			int port=5022;
			if (!int.TryParse(portText, out port))
				port = 5022;
			Log(StringTable.Get(6247) + port.ToString());
			// A failed fingerprint load is only logged, so the server still starts with
			// SecurePassword null.
			LoadSecurePassword();
			try
			{
				// If creating the server throws, the method returns before the replacement maps
				// and base directory are read, leaving them unchanged.
				tcpServer = new Server(port, OnClientConnect);
				Console.WriteLine(StringTable.Get(6262));
			}
			catch (Exception ex)
			{
				Console.WriteLine(StringTable.Get(6299) + ex.Message);
				if (StopOnError)
					Stop();
				return;
			}
			ParseReplacements(ini.IniReadValue(StringTable.Get(5531), StringTable.Get(6324)), ref Activation.PrimaryPathMap);
			ParseReplacements(ini.IniReadValue(StringTable.Get(5531), StringTable.Get(6351)), ref Activation.SecondaryPathMap);
			// The base directory is trimmed and passed through Api.AddBS. An empty value leaves
			// Activation.BaseDirectory as it was.
			string baseDirectory = ini.IniReadValue(StringTable.Get(5531), StringTable.Get(6378)).Trim();
			if (baseDirectory!="")
				Activation.BaseDirectory=Api.AddBS(baseDirectory);
		}
		/// <summary>
		/// Splits the text on ';'. Each entry yields its text before the first separator string as
		/// Find and the text between the first and second separators as Replace2. Prefixing or
		/// suffixing the separator makes both extractions start or end at the edge of the entry.
		/// Entries with either part empty are skipped. The list is created only when the first
		/// valid pair appears, and duplicate pairs are all appended.
		/// </summary>
		void ParseReplacements(string text, ref List<Activation.ReplacementPair> list)
		{
			if (text.Trim() != "")
			{
				string[] entries = text.Split(';');
				foreach (string entry in entries)
				{
					string find = Api.StrExtract(StringTable.Get(6399) + entry, StringTable.Get(6399), StringTable.Get(6399)).Trim();
					string replace = Api.StrExtract(entry + StringTable.Get(6399), StringTable.Get(6399), StringTable.Get(6399)).Trim();
					if (find != "")
					{
						if (replace != "")
						{
							if (list==null)
								list=new List<Activation.ReplacementPair>();
							Activation.ReplacementPair pair = default(Activation.ReplacementPair);
							pair.Find = find;
							pair.Replace2 = replace;
							list.Add(pair);
						}
					}
				}
			}
		}
		void LoadSecurePassword()
		{
			Log(StringTable.Get(6402));
			string fingerprint = "";
			try
			{
				fingerprint = Activation.GetMachineFingerprint();
			}
			catch (Exception ex)
			{
				Log(ex.Message);
				fingerprint = null;
				return;
			}
			SecurePassword = new SecureString();
			// The fingerprint is copied one character at a time, and the local reference is
			// cleared afterward.
			foreach (char ch in fingerprint)
				SecurePassword.AppendChar(ch);
			fingerprint = null;
			Log(StringTable.Get(6447));
		}
		bool OnClientConnect(Server server, ClientInfo client)
		{
			string address = ((IPEndPoint)client.Socket.RemoteEndPoint).Address.ToString();
			Log(StringTable.Get(6486) + address + StringTable.Get(6531) + client.ID + StringTable.Get(3435));
			// The delimiter marks where a request ends. OnClientRead and ProcessRequest strip it
			// from the text.
			client.Delimiter = StringTable.Get(6534);
			client.OnRead += new ConnectionRead(OnClientRead);
			client.OnClose += new ConnectionClosed(OnClientClose);
			return true;
		}
		void OnClientClose(ClientInfo client)
		{
			// Detaches both handlers so the closed client no longer calls back into this service.
			client.OnRead-= new ConnectionRead(OnClientRead);
			client.OnClose -= new ConnectionClosed(OnClientClose);
		}
		void OnClientRead(ClientInfo client, string request)
		{
			string address = ((IPEndPoint)client.Socket.RemoteEndPoint).Address.ToString();
			request = request.Replace(StringTable.Get(6534), "");
			Log(StringTable.Get(6545) + address + StringTable.Get(6531) + client.ID + StringTable.Get(3435));
			string response = ProcessRequest(request);
			client.Send(response);
		}
		internal string ProcessRequest(string request)
		{
			// Now is kept only when no date is parsed from the request. It is echoed back in every
			// wrapped response.
			DateTime requestDate = DateTime.Now;
			request = request.Replace(StringTable.Get(6534), "");
			// A fixed probe request gets a fixed encrypted reply, without the date and digest
			// wrapper.
			if (request == StringTable.Get(6574))
			{
				CryptorEngine.SecurityKey = StringTable.Get(6595);
				string encrypted=CryptorEngine.Encrypt(StringTable.Get(6644), false);
				CryptorEngine.SecurityKey = "";
				return encrypted;
			}
			string result = "";
			// Input that decodes from base64 to an empty string gets an error result, which is
			// still wrapped and encrypted at the end.
			if (Api.DecodeFrom64(request) == ""){
				result = StringTable.Get(6651);
			}
			else
			{
				CryptorEngine.SecurityKey = StringTable.Get(6726);
				request = CryptorEngine.Decrypt(request, false);
				CryptorEngine.SecurityKey = "";
				// The decrypted text must be at least 10 characters long and begin with a fixed
				// five-character marker. Anything else gets the error set in the else branch.
				if (request.Length >= 10 && request.Substring(0, 5) == StringTable.Get(6775))
				{
					string part1=Api.StrExtract(request,StringTable.Get(6786),StringTable.Get(6809));
					string part2=Api.StrExtract(request,StringTable.Get(6834),StringTable.Get(6857));
					string part3=Api.StrExtract(request,StringTable.Get(6882),StringTable.Get(6899));
					try
					{
						// A date that fails to parse sets an error result. That blocks the license
						// checks below, but the database connection is still attempted.
						requestDate=DateTime.ParseExact(Api.StrExtract(request,StringTable.Get(6918),StringTable.Get(6931)),StringTable.Get(6946),DateTimeFormatInfo.InvariantInfo);
					}
					catch{
						result=StringTable.Get(6979);
					}
					string database=Api.StrExtract(request,StringTable.Get(7048),StringTable.Get(7063));
					string passwordSuffix=Api.StrExtract(request,StringTable.Get(7080),StringTable.Get(7111));
					string sqlServer=Api.StrExtract(request,StringTable.Get(7144),StringTable.Get(7167));
					SqlConnection connection = null;
					if (database != "") 
					{
						// The database name appears twice in the connection string. The password
						// is Api.CryptStr of the database name with two substrings removed,
						// followed by the client-supplied suffix, all wrapped in Chr(34) quotes.
						string connectionString = StringTable.Get(3015) + sqlServer + StringTable.Get(3030) + database + StringTable.Get(3051) + database + StringTable.Get(7192);
						string encryptedPassword = Api.CryptStr(database, "CRYPT_KEY_PLACEHOLDER");
						connectionString = connectionString + Api.Chr(34) + encryptedPassword.Replace(StringTable.Get(7311), "").Replace(StringTable.Get(7314), "") + passwordSuffix + Api.Chr(34);
						try
						{
							connection = new SqlConnection(connectionString);
							connection.Open();
						}
						catch (SqlException ex)
						{
							// Only SqlException is caught here: it becomes the result, and the
							// connection is left null.
							result=StringTable.Get(7317) + ex.Message + (ex.InnerException!=null?StringTable.Get(4254) + ex.InnerException.Message:"");
							connection = null;
						}
					}
					if (result == ""){
						// An empty hash means failure, and Activation.LastMessage gives the
						// reason. The customer, product and license kind are read from Activation
						// right after this call.
						string licenseHash=Activation.ComputeLicenseHash(part3, connection);
						if (licenseHash == "")
						{
							result = StringTable.Get(7317) + Activation.LastMessage;
						}
						else
						{
							string customerCode = Activation.CustomerCode;
							string productCode = Activation.ProductCode;
							string licenseKind = Activation.LicenseKind;
							string requestHash = Api.StrExtract(request,StringTable.Get(3756),StringTable.Get(3767));
							// Joins part3, part1 and part2 with fixed separators, digests them,
							// and compares the digest with the value between the hash markers in
							// the request.
							if (Api.Xsha1(part3 + StringTable.Get(7324) + part1 + StringTable.Get(7331) + part2)!=requestHash)
								result=StringTable.Get(7338);
							else
							{
								// A request containing this marker takes the certificate download
								// branch. All other requests take the verification branch.
								if (request.Contains(StringTable.Get(7425)))
								{
									string licenseFile = Activation.BaseDirectory + Activation.BuildFileName(customerCode, productCode, licenseKind, false);
									string certificateFile = Activation.BaseDirectory + Activation.BuildFileName(customerCode, productCode, licenseKind, true);
									if (!File.Exists(licenseFile) && !File.Exists(certificateFile))
										result = StringTable.Get(7464);
									else
									{
										string serial;
										// The serial comes from the certificate file when it
										// exists, otherwise from the text of the license file.
										if (!File.Exists(certificateFile))
											serial = Api.StrExtract(Api.FileToStr(licenseFile), StringTable.Get(3804), StringTable.Get(7567)).Trim();
										else
											serial = Activation.ReadCertificateSerial(certificateFile);
										if (serial.StartsWith(StringTable.Get(7317)))
											result = serial;
										else if (serial == "")
											result = StringTable.Get(7578);
										else
										{
											ServiceTorlevik webService=new ServiceTorlevik();
											byte[] certificate=null;
											try {
												// A reply whose first four bytes equal the fixed
												// marker is treated as error text starting at byte
												// 4. Any other reply leaves result empty and is used
												// as certificate bytes. A null reply throws on
												// Length and is reported through the catch.
												certificate = webService.GetLastCertifSsl(serial, Api.Xsha1(StringTable.Get(7659) + serial + StringTable.Get(3813)));
												if (certificate.Length > 4 && certificate[0] == 69 && certificate[1] == 82 && certificate[2] == 82 && certificate[3] == 61)
													result = Api.BytesToString(certificate, Encoding.UTF8).Substring(4);
											}
											catch (Exception ex)
											{
												result = StringTable.Get(7664) + ex.Message;
											}
											if (result == "")
											{
												// Writes and deletes a probe file to confirm the
												// base directory is writable. Only then is the
												// certificate written, replacing any existing file.
												string probeFile = Activation.BaseDirectory + Api.Ident();
												Api.StrToFile(StringTable.Get(7703), probeFile);
												if (!File.Exists(probeFile))
													result=string.Format(StringTable.Get(7718), Activation.BaseDirectory);
												else
												{
													Api.FileDelete(probeFile);
													File.WriteAllBytes(certificateFile, certificate);
													result = StringTable.Get(7797) + certificateFile;
												}
											}
										}
									}
									// This branch wraps, encrypts and returns its own response and
									// closes the connection itself, so it skips the shared wrapper
									// at the end.
									result = StringTable.Get(7834) + result+StringTable.Get(7845)+StringTable.Get(7858) + requestDate.AddHours(10).ToString(StringTable.Get(3543), DateTimeFormatInfo.InvariantInfo) + StringTable.Get(7881);
									result = result + StringTable.Get(3756) + Api.Xsha1(StringTable.Get(7906) + result + StringTable.Get(7911)) + StringTable.Get(3767);
									CryptorEngine.SecurityKey = StringTable.Get(7916);
									result = CryptorEngine.Encrypt(result,false);
									CryptorEngine.SecurityKey = "";
									if (connection != null)
									{
										try
										{
											connection.Close();
										}
										catch
										{
										}
										connection.Dispose();
									}
									return result;
								}
								else
								{
									// part2 must equal Activation.LicenseVersion here. Later
									// checks also compare it with SubjectCompany.
									if (part2 != Activation.LicenseVersion)
										result = StringTable.Get(7965);
									else
									{
										string licenseFile = Activation.BaseDirectory + Activation.BuildFileName(customerCode, productCode, licenseKind, false);
										string certificateFile = Activation.BaseDirectory + Activation.BuildFileName(customerCode, productCode, licenseKind, true);
										if (!File.Exists(licenseFile) && !File.Exists(certificateFile))
											result = StringTable.Get(7464);
										else
										{
											if (SecurePassword==null)
												LoadSecurePassword();
											if (SecurePassword==null)
												result = StringTable.Get(8115);
											else
											{
												// The BSTR is zeroed and freed immediately after
												// being copied into the managed string.
												IntPtr bstr=Marshal.SecureStringToBSTR(SecurePassword);
												string password = Marshal.PtrToStringBSTR(bstr);
												Marshal.ZeroFreeBSTR(bstr);
												// A certificate file takes priority over the license
												// file. Each path checks validity, then that the
												// subject identifier matches licenseHash, then that
												// the subject company matches part2, and each
												// failure gets its own message suffix.
												if (File.Exists(certificateFile))
												{
													if (!Activation.VerifyCertificate(certificateFile, password, requestDate,customerCode, productCode, licenseKind))
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8285);
													else if (Activation.SubjectIdentifier != licenseHash)
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8298);
													else if (Activation.SubjectCompany != part2)
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8311);
													else
														result = StringTable.Get(8354);
												}
												else
												{
													if (!Activation.VerifySignedLicense(Api.FileToStr(licenseFile), password, requestDate))
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8285);
													else if (Activation.SubjectIdentifier != licenseHash)
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8298);
													else if (Activation.SubjectCompany != part2)
														result = StringTable.Get(8198) + Activation.ValidationMessage + StringTable.Get(8311);
													else
														result = StringTable.Get(8367);
												}
												password = null;
											}
										}
									}
								}
							}
						}
					}
					// Exceptions from Close are ignored so that Dispose still runs.
					if (connection != null)
					{
						try
						{
							connection.Close();
						}
						catch
						{
						}
						connection.Dispose();
					}
				}
				else{
					result = StringTable.Get(8372);
				}
			}
			// The response is the result plus the request date shifted ten hours, then a digest of
			// that text between fixed strings, added inside the hash markers, and finally
			// encrypted.
			string response=StringTable.Get(7834) + result + StringTable.Get(8443) + requestDate.AddHours(10).ToString(StringTable.Get(3543), DateTimeFormatInfo.InvariantInfo) + StringTable.Get(7881);
			response = response + StringTable.Get(3756) + Api.Xsha1(StringTable.Get(7906) + response + StringTable.Get(7911)) + StringTable.Get(3767);
			CryptorEngine.SecurityKey = StringTable.Get(7916);
			response=CryptorEngine.Encrypt(response, false);
			CryptorEngine.SecurityKey = "";
			return response;
		}
		internal void Teardown()
		{
			// tcpServer is null if startup stopped before the server was created.
			if (tcpServer != null)
				tcpServer.Close();
		}
		protected override void OnStart(string[]args)
		{
			// Setup runs on a separate thread, so OnStart returns without waiting for it.
			Thread serverThread=new Thread(new ThreadStart(RunServer));
			serverThread.Start();
		}
		protected override void OnStop()
		{
			Teardown();
		}
		public void Log(string message)
		{
			if (!StopOnError)
				Console.WriteLine(message);
		}
	}
}
