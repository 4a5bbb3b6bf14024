/*
 * Allows only one running instance, hosts a local HTTP Web API and keeps it open for as long as a
 * Windows Forms application context runs. Startup failures are reported by SendException, which
 * writes the exception details into a small XML document, gzips and Base64-encodes it, and posts
 * it to a URL read from the application settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.Collections.Specialized;
using System.Xml;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.Net.NetworkInformation;

namespace SelnoRix
{
    static class Program
    {
        private static string appGuid = "daaa4137-abc0-4a60-8f1d-3f9543b3eee0";
        [STAThread]
        static void Main()
        {
            // The "Global\\" prefix puts the mutex in the machine-wide namespace, so instances in
            // other user sessions also see it.
            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                // This waits up to five seconds for the mutex. If another process still holds it
                // after that, the warning is shown and this process exits without starting the
                // server.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(5), false))
                {
                    MessageBox.Show("Acesso NF-e Sign App já está sendo executado.", "Acesso NF-e Sign App", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return;
                }

                SendException sException = new SendException();

                var hostConfigurar = new HttpSelfHostConfiguration("http://localhost:9999/API/");
                hostConfigurar.HostNameComparisonMode = HostNameComparisonMode.Exact;

                // Because id is optional, a two-segment path such as "Foo/Bar" also matches and
                // selects controller Foo and action Bar.
                hostConfigurar.Routes.MapHttpRoute("API", "{controller}/{action}/{id}", new { id = RouteParameter.Optional });

                using (var server = new HttpSelfHostServer(hostConfigurar))
                {
                    try
                    {
                        // Wait blocks until the listener is open. Any failure to open it arrives
                        // here as an exception, usually wrapped in an AggregateException.
                        server.OpenAsync().Wait();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ocorreu um erro desconhecido ao inicializar o serviço." + Environment.NewLine + Environment.NewLine + "Reinicie o computar e, caso o problema persista, entre em contato com o suporte.", "Acesso NF-e Sign App", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        // The report is sent after the user closes the message box. Its true or
                        // false result is ignored.
                        sException.SendStackTrace(ex);
                        Application.Exit();
                        return;
                    }

                    ApplicationContext Context = new SelnoRixContext();
                    // Run blocks until the context ends the message loop. The server is kept open
                    // for that whole time and is disposed only afterwards.
                    Application.Run(Context);
                }
                // The mutex is released only after the server has shut down, so a new instance
                // waiting on it can then bind the same port.
                mutex.ReleaseMutex();

                
            }
        }
    }

    class SendException
    {
        /// <summary>
        /// Returns true only when every step, including the upload, finishes without throwing. Any
        /// exception along the way, including one caused by a null Source or StackTrace, makes it
        /// return false.
        /// </summary>
        public bool SendStackTrace(Exception Ex)
        {
            bool Ret = false;

            try
            {
                XmlWriter xWriter;
                XmlWriterSettings xSettings = new XmlWriterSettings();
                xSettings.Indent = true;
                // With an empty indent string, elements still go on separate lines but without
                // leading spaces.
                xSettings.IndentChars = String.Empty;
                xSettings.OmitXmlDeclaration = true;
                xSettings.NewLineOnAttributes = true;

                DateTime Data = DateTime.Now;

                StringBuilder sb = new StringBuilder();

                xWriter = XmlWriter.Create(sb, xSettings);

                xWriter.WriteStartElement("Erro");
                xWriter.WriteAttributeString("Aplicativo", "Acesso NF-e Sign Service");
                // The month has no leading zero while the day always has two digits.
                xWriter.WriteElementString("Data", Data.ToString("dd/M/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                xWriter.WriteElementString("Hora", Data.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                xWriter.WriteElementString("Computador", Environment.MachineName.ToLower());
                xWriter.WriteElementString("DisponibilidadeRede", Convert.ToString(NetworkInterface.GetIsNetworkAvailable()).ToUpper());
                xWriter.WriteElementString("VersãoAplicativo", "1.0");
                // ToString already contains the type name, message and stack trace, so this
                // element repeats the ones that follow. Every value is uppercased.
                xWriter.WriteElementString("TipoExceção", Ex.ToString().ToUpper());
                xWriter.WriteElementString("DescriçãoErro", Ex.Message.ToUpper());
                xWriter.WriteElementString("FonteErro", Ex.Source.ToUpper());
                xWriter.WriteElementString("StackTrace", Ex.StackTrace.ToUpper());
                xWriter.WriteEndElement();
                xWriter.Flush();
                // Closing the writer flushes any remaining text into sb before sb is read.
                xWriter.Close();

                using (WebClient webMessage = new WebClient())
                {
                    NameValueCollection loValues = new NameValueCollection();
                    loValues.Add("stack", this.ZipStackTrace(sb.ToString()));
                    webMessage.UploadValues(System.Configuration.ConfigurationManager.AppSettings["UrlSuporte"], "POST", loValues);
                    Ret = true;
                }
            }
            catch
            {
                Ret = false;
            }

            return Ret;

        }

        /// <summary>
        /// Converts the text to UTF-8 bytes, gzips them and returns the result as Base64. Any
        /// failure yields an empty string.
        /// </summary>
        private string ZipStackTrace(string StackTrace)
        {
            string Ret = string.Empty;
            
            try 
            {
                byte[] oBuffer = UTF8Encoding.UTF8.GetBytes(StackTrace);
                MemoryStream oStream = new MemoryStream(oBuffer);
                MemoryStream oOutput = new MemoryStream();

                // The gzip footer is written only when the stream is disposed, so ToArray must
                // come after this block. The call is still valid even though oOutput is closed
                // along with the gzip stream.
                using (GZipStream zip = new GZipStream(oOutput, CompressionMode.Compress))
                {
                    oStream.CopyTo(zip);
                }
                Ret = Convert.ToBase64String(oOutput.ToArray());
            } 
            catch{
            }

            return Ret;
        }

    }
}
