/*
 * A Windows Forms base window that moves itself to a monitor when created and posts JSON messages
 * to a local HTTP listener. The listener's port and key come from the start arguments.
 * SendDataToService marks the data as sent whether or not the request worked, and OnClosing reads
 * that flag to post an exit message only when nothing was sent before.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;
using BelvoVik.Tac.ClientServices.Gui.Helpers;

namespace BelvoVik.Tac.ClientServices.Gui
{
    internal class BaseForm : Form
    {
        /// <summary>
        /// Set after any send attempt, failed ones included, so DataSent reports attempts rather
        /// than confirmed delivery.
        /// </summary>
        private bool _dataSent;

        public BaseForm()
        {
            WindowsHelper.MoveWindowToMonitor(this);
        }

        protected bool DataSent => _dataSent;

        internal void SendDataToService(string message)
        {
            try
            {
                // Turns off the Expect: 100-continue handshake, so the body is sent without
                // waiting for an interim server reply.
                ServicePointManager.Expect100Continue = false;
                // The key is URL-encoded so characters such as & or = cannot split the query
                // string.
                HttpWebRequest http = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{StartArguments.GetValue("port")}/?key={HttpUtility.UrlEncode(StartArguments.GetValue("key"))}");
                http.Proxy = null;
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                http.Timeout = 10000;
                http.Method = WebRequestMethods.Http.Post;
                http.KeepAlive = false;
                http.ContentType = "application/json;charset=utf-8";
                http.ContentLength = bytes.Length;
                http.UserAgent = "TAC-CS-GUI/" + Assembly.GetExecutingAssembly().GetName().Version;
                using (Stream requestStream = http.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                    using (HttpWebResponse response = (HttpWebResponse) http.GetResponse())
                    {
                        // The response body is read only when the server declares a positive
                        // length, and the text is then discarded.
                        if (response.ContentLength > 0)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                if (responseStream != null)
                                {
                                    using (StreamReader streamReader = new StreamReader(responseStream))
                                    {
                                        streamReader.ReadToEnd();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }

            // Reached both after success and after any caught exception.
            _dataSent = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!_dataSent)
            {
                try
                {
                    SendDataToService("{\"exit\": true}");
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
