// Stand-in for the archive's web service, which cannot be had here: an HttpListener on
// http://127.0.0.1:PORT/. A POST to .../GetFile.aspx carries the form field meta, "METAHSMID&PATH"
// encrypted with AES-CBC under a key derived by PasswordDeriveBytes (passphrase, salt, hash,
// iterations, iv and key size from the settings); the answer is the metadata that the file
// FILESTORE/METAHSMID.meta holds (line 1 the SDDL, an optional line 2 the SharePoint users):
// <meta><modified>last write</modified><security>SDDL</security>[<sppusers>a;b</sppusers>]</meta>.
// 404 when there is no such file or page, 400 for a missing or undecryptable meta.
// The mail archive's download (the URL that appSettings epamwsurl names): a GET with the header
// REQUESTSESSION answers a new random key and a session cookie; the next GET with that cookie carries
// ?02BB015A_ and the parameters XORed with the key as hex (or ?PARAM= and the parameters in the 6-bit
// encoding), and is answered the message file EXCHANGESTORE/mailboxes/MBXID/.../ENTRYID.eml (the
// layout at the top of stubs/ExchangeCom/ComStandIn.cs); 404 for an unknown message, 403 without a
// session cookie.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using PAMPostProcessAssembly;

namespace ArchiveWebStandIn
{
    public class ArchiveWebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly NameValueCollection _settings;
        private readonly Dictionary<string, string> _sessionKeys = new Dictionary<string, string>();

        public ArchiveWebServer(int port, NameValueCollection settings)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _settings = settings;
        }

        public void Start()
        {
            _listener.Start();
            Thread serve = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Answer(context); }
                    catch (Exception) { context.Response.StatusCode = 500; }
                    finally { context.Response.Close(); }
                }
            });
            serve.IsBackground = true;
            serve.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath.EndsWith("/GetFile.aspx", StringComparison.OrdinalIgnoreCase))
                FileMetadata(context);
            else if (request.HttpMethod == "GET" && request.Headers["REQUESTSESSION"] != null)
                StartSession(context);
            else if (request.HttpMethod == "GET" && (request.Url.Query.StartsWith("?02BB015A_") || request.Url.Query.StartsWith("?PARAM=")))
                Download(context);
            else
                context.Response.StatusCode = 404;
        }

        private void FileMetadata(HttpListenerContext context)
        {
            string form;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                form = reader.ReadToEnd();
            string id;
            try
            {
                string data = Decrypt(HttpUtility.ParseQueryString(form)["meta"]);
                id = data.Substring(0, data.IndexOf('&'));
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
                return;
            }
            string file = Path.Combine(_settings["filestore"], id + ".meta");
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            string[] lines = File.ReadAllLines(file);
            XElement meta = new XElement("meta", new XElement("modified", File.GetLastWriteTime(file).ToString("s")),
                new XElement("security", lines[0]), lines.Length > 1 ? new XElement("sppusers", lines[1]) : null);
            byte[] answer = Encoding.UTF8.GetBytes(meta.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }

        private void StartSession(HttpListenerContext context)
        {
            string session = Guid.NewGuid().ToString("N"), key = Guid.NewGuid().ToString("N");
            lock (_sessionKeys) _sessionKeys[session] = key;
            context.Response.SetCookie(new Cookie("EPAMSESSION", session, "/"));
            byte[] answer = Encoding.ASCII.GetBytes(key);
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }

        private void Download(HttpListenerContext context)
        {
            Cookie session = context.Request.Cookies["EPAMSESSION"];
            string key = null;
            lock (_sessionKeys)
                if (session == null || !_sessionKeys.TryGetValue(session.Value, out key))
                {
                    context.Response.StatusCode = 403;
                    return;
                }
            string query = context.Request.Url.Query;
            string parameters;
            if (query.StartsWith("?PARAM="))
                parameters = EncodeUtils.Decode6bit(query.Substring(7));
            else
            {
                string hex = query.Substring(10);
                StringBuilder text = new StringBuilder();
                for (int i = 0; i < hex.Length / 2; i++)
                    text.Append((char)(Convert.ToByte(hex.Substring(2 * i, 2), 16) ^ key[i % key.Length]));
                parameters = text.ToString();
            }
            NameValueCollection values = HttpUtility.ParseQueryString(parameters);
            string mailbox = Path.Combine(_settings["exchangestore"], "mailboxes", values["mbxid"] ?? "");
            string file = Directory.Exists(mailbox) ? Directory.GetFiles(mailbox, values["entryid"] + ".eml", SearchOption.AllDirectories).FirstOrDefault() : null;
            if (file == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] message = File.ReadAllBytes(file);
            context.Response.OutputStream.Write(message, 0, message.Length);
        }

        private string Decrypt(string cipherText)
        {
            PasswordDeriveBytes password = new PasswordDeriveBytes(_settings["passphrase"], Encoding.ASCII.GetBytes(_settings["salt"]),
                _settings["hash"], int.Parse(_settings["iterations"]));
            using (RijndaelManaged cipher = new RijndaelManaged())
            {
                cipher.Mode = CipherMode.CBC;
                cipher.Key = password.GetBytes(int.Parse(_settings["keysize"]) / 8);
                cipher.IV = Encoding.ASCII.GetBytes(_settings["iv"]);
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (ICryptoTransform decryptor = cipher.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
        }

        /// <summary>Arguments: the port, the metadata folder and the store folder, each defaulting to the App.config setting.</summary>
        public static void Main(string[] args)
        {
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            if (args.Length > 1) settings["filestore"] = args[1];
            if (args.Length > 2) settings["exchangestore"] = args[2];
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(settings["port"]);
            new ArchiveWebServer(port, settings).Start();
            Console.WriteLine("Archive web service stand-in listening on http://127.0.0.1:" + port + "/, metadata in " + settings["filestore"] +
                ", messages in " + settings["exchangestore"]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
