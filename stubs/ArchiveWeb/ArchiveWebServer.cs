// Stand-in for the archive's web service, which cannot be had here: an HttpListener on
// http://127.0.0.1:PORT/. A POST to .../GetFile.aspx carries the form field meta, "METAHSMID&PATH"
// encrypted with AES-CBC under a key derived by PasswordDeriveBytes (passphrase, salt, hash,
// iterations, iv and key size from the settings); the answer is the metadata that the file
// FILESTORE/METAHSMID.meta holds (line 1 the SDDL, an optional line 2 the SharePoint users):
// <meta><modified>last write</modified><security>SDDL</security>[<sppusers>a;b</sppusers>]</meta>.
// 404 when there is no such file or page, 400 for a missing or undecryptable meta.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace ArchiveWebStandIn
{
    public class ArchiveWebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly NameValueCollection _settings;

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

        /// <summary>Arguments: the port and the metadata folder, each defaulting to the App.config setting.</summary>
        public static void Main(string[] args)
        {
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            if (args.Length > 1) settings["filestore"] = args[1];
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(settings["port"]);
            new ArchiveWebServer(port, settings).Start();
            Console.WriteLine("Archive web service stand-in listening on http://127.0.0.1:" + port + "/, metadata in " + settings["filestore"]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
