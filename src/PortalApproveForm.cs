/*
 * Shows a topmost dialog that asks the user whether to trust the site named by the "site" start
 * argument, and passes the answer on through the base form's SendDataToService. On load, a
 * BackgroundWorker resolves the host and downloads an XML discovery document from the site. It
 * tries a direct connection first, then the system proxy twice. It then checks the document's
 * embedded certificate against two certificates held in Resources, checks the signature, and
 * checks that the certificate names the site host. The worker only writes fields;
 * WorkerRunWorkerCompleted reads them on the UI thread to fill the labels, report any load error
 * and start a countdown. When the countdown ends, the refuse buttons unlock, but the trust
 * checkbox unlocks only if ValidateSiteXml reached its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using BelvoVik.Tac.ClientServices.Gui.Properties;

namespace BelvoVik.Tac.ClientServices.Gui
{
    /// <summary>
    /// Runs one approval per instance: the worker is started once from OnLoad, and each button that
    /// sends a decision also closes the form.
    /// </summary>
    internal class PortalApproveForm : BaseForm
    {
        #region Consts

        /// <summary>
        /// Each of the up to three download attempts in GetDiscoveryData gets this limit, so an
        /// unreachable site can keep the worker busy for about 120 seconds before the form reports
        /// the failure.
        /// </summary>
        private const int RequestTimeout = 40000; // 40 seconds
        /// <summary>
        /// The countdown starts from this value and drops by one per 1000 ms tick, so controls
        /// unlock about 7 seconds after loading ends, not after the form opens.
        /// </summary>
        private const int NumberOfSecondsToUnlockControls = 7;

        #endregion

        #region Private Fields

        /// <summary>
        /// The raw site address is used three ways: as the label text, as the base of the discovery
        /// URL, and as the host that the site certificate must name.
        /// </summary>
        private readonly string _siteAddress = StartArguments.GetValue("site");
        private readonly Timer _unlockTimer = new Timer();
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// This is written from the certificate validation callback during a download, and it makes
        /// the identity label carry a warning.
        /// </summary>
        private bool _hasSslValidationErrors;
        private bool _isValidDataFound;
        private bool _isValidIdentity;
        /// <summary>
        /// This holds the last error seen by the worker. A later exception replaces an earlier
        /// identity-verification error.
        /// </summary>
        private Exception _loadDataError;
        /// <summary>
        /// This is the certificate the TLS connection presented, not the one inside the discovery
        /// XML. It stays null for plain HTTP or when no connection was made.
        /// </summary>
        private X509Certificate2 _remoteCert;
        private String _siteAddressFull;
        /// <summary>
        /// This is the Base64 of the certificate taken from the discovery XML. It is appended to
        /// every decision message by SendData.
        /// </summary>
        private String _siteCert;
        private String _siteId;
        private String _siteOwner;
        /// <summary>
        /// The tick handler counts this down; it is never reset, so the countdown runs once per
        /// form.
        /// </summary>
        private Int32 _timerSeconds = NumberOfSecondsToUnlockControls;
        #endregion

        #region Constructor
        public PortalApproveForm()
        {
            InitializeComponent();
            // This is a process-wide ServicePointManager setting, so it also affects other
            // requests made in this process.
            ServicePointManager.Expect100Continue = false;
            //Load gateway server address.
            lblSiteAddress.Text = _siteAddress;
            // The chained assignment shows the same placeholder in both labels until the worker
            // finishes.
            lblOwner.Text = lblIdentity.Text = "Loading...";

            // Timer Settings
            _unlockTimer.Interval = 1000;
            _unlockTimer.Tick += UnlockTimerOnTick;
            // The designer text is overwritten here so that the message follows the constant.
            lblUnlockMessage.Text = String.Format("Controls will unlock in {0} seconds...", NumberOfSecondsToUnlockControls);
            lblUnlockMessage.Visible = false;

            //Background Worker
            _worker.RunWorkerCompleted += WorkerRunWorkerCompleted;
            _worker.DoWork += WorkerDoWork;
            lblUnlockMessage.Visible = false;
            // All decision controls start disabled; only UnlockTimerOnTick enables them, after
            // WorkerRunWorkerCompleted has started the timer.
            btnDontTrustPerm.Enabled = false;
            btnDontTrust.Enabled = false;
            chkTrust.Enabled = false;
            // With chkTrust unchecked, this disables the trust period options and the Trust
            // button.
            UpdateControlState();
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Fires on the UI thread. Starting from 7, the label reads 6, 5 … 0; on the seventh tick
        /// the value falls below 1 and the controls unlock.
        /// </summary>
        private void UnlockTimerOnTick(Object sender, EventArgs eventArgs)
        {

            _timerSeconds -= 1;
            lblUnlockMessage.Text = String.Format("Controls will unlock in {0} seconds...", _timerSeconds);

            if (_timerSeconds < 1)
            {
                _unlockTimer.Enabled = false;
                lblUnlockMessage.Visible = false;
                // Trust can only be chosen when the discovery data passed validation; refusing is
                // allowed whatever the load result.
                chkTrust.Enabled = _isValidDataFound;
                btnDontTrust.Enabled = btnDontTrustPerm.Enabled = true;
            }
        }
        #endregion

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Loading starts after the base OnLoad, so the form is set up before
            // WorkerRunWorkerCompleted touches its labels.
            _worker.RunWorkerAsync();
        }
        #endregion
        #region Worker Methods

        /// <summary>
        /// Runs on the worker thread, so it must not touch controls; results go into fields. Any
        /// exception ends up in _loadDataError instead of escaping.
        /// </summary>
        private void WorkerDoWork(Object sender, DoWorkEventArgs e)
        {
            _loadDataError = null;
            HttpWebRequest request = null;
            try
            {
                //Get Fully Qualified IP
                _siteAddressFull = _siteAddress + "\r\n(";
                try
                {
                    var siteHostEntry = Dns.GetHostEntry(new Uri(_siteAddress).DnsSafeHost);
                    var siteIpAddresses = siteHostEntry.AddressList;
                    if (siteIpAddresses != null && siteIpAddresses.Length > 0)
                    {
                        for (Int32 index = 0; index < Math.Min(siteIpAddresses.Length, 2); index += 1)
                        {
                            _siteAddressFull += siteIpAddresses[index] + ", ";
                        }
                        _siteAddressFull = _siteAddressFull.Trim(',', ' ');
                    }
                }
                catch
                {
                    // A DNS or URI failure only changes the label text; the download is still
                    // tried.
                    _siteAddressFull += "Unknown IP address";
                }
                _siteAddressFull += ")";

                //Build download url.
                var discoveryDataUrl = _siteAddress;
                if (!discoveryDataUrl.EndsWith("/"))
                {
                    discoveryDataUrl += "/";
                }
                // A "/" is added only when missing, so "…/portal" and "…/portal/" both become
                // "…/portal/tacgw/cs-discovery.xml".
                discoveryDataUrl += "tacgw/cs-discovery.xml";

                bool sslError;
                // The returned request is the last one GetDiscoveryData created, so the
                // ServicePoint certificate read below comes from the attempt that was tried last.
                var siteData = GetDiscoveryData(out request, discoveryDataUrl, out sslError);
                //Ensure we have connection.
                if (request == null)
                {
                    throw new InvalidOperationException("Unable to prepare request.");
                }
                if (String.IsNullOrEmpty(siteData))
                {
                    // sslError is set only when the full protocol set could not be assigned, so
                    // the extra hint appears just in that case.
                    if (sslError)
                    {
                        throw new InvalidOperationException("Unable to download site's identification data. Please make sure you have .NET Framework 4.5 or later installed. http://go.microsoft.com/fwlink/p/?LinkId=397703");
                    }
                    throw new InvalidOperationException("Unable to download site's identification data.");
                }
                //Get Remote certificate
                var remoteCert = request.ServicePoint.Certificate; /* Backup - From the connection */
                if (remoteCert != null)
                {
                    // A copy is wrapped as X509Certificate2 so that it can be verified here and
                    // its subject and issuer shown later.
                    _remoteCert = new X509Certificate2(remoteCert);
                    
                    try
                    {
                        _remoteCert.Verify();
                        _isValidIdentity = true;
                    }
                    catch (Exception ex)
                    {
                        // Recording rather than throwing lets the site XML still be validated. The
                        // dialog then both reports the error and, if the data is valid, allows
                        // trust.
                        _loadDataError = new InvalidOperationException("Unable to verify site identity.", ex);
                    }
                }

                //Load site data
                if (String.IsNullOrEmpty(siteData))
                {
                    throw new InvalidOperationException("Unable to find discovery data.");
                }
                ValidateSiteXml(siteData);

            }
            catch (Exception ex)
            {
                // Even on failure, the connection's certificate is captured when available, so the
                // identity label can still show who answered.
                if (request != null && request.ServicePoint != null && request.ServicePoint.Certificate != null)
                {
                    try
                    {
                        _remoteCert = new X509Certificate2(request.ServicePoint.Certificate); /* Backup - From the connection */
                    }
                    catch { /* If something goes wrong when reading backup certificate just pass it. */ }
                }
                _loadDataError = ex;
            }
        }

        /// <summary>
        /// Each attempt runs only while the result is still null or empty. The first attempt uses
        /// no proxy. The second uses the system proxy with DefaultCredentials, and the third uses
        /// the system proxy with DefaultNetworkCredentials. Failures are swallowed, so an empty or
        /// null return means all attempts failed.
        /// </summary>
        private string GetDiscoveryData(out HttpWebRequest request, string discoveryDataUrl, out Boolean sslError)
        {
            request = null;
            sslError = false;

            #region 1. Try Direct Connection using several protocols.

            var sslSetResult = false;
            try
            {
                // SecurityProtocol is process-wide. If assigning the full set throws
                // NotSupportedException, sslError is raised and the narrower set below is tried.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                sslSetResult = true;
            }
            catch (NotSupportedException)
            {
                sslError = true;
            }
            catch
            {
                /* Drop, will use TLS1 in next operation */
            }

            // TSL12 not avilable? remove it.
            if (!sslSetResult)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
                }
                catch
                {
                    /* Drop, will use TLS1 in next operation */
                }
            }

            //Try to download discovery data.
            String result = null;
            try
            {
                //Get download data
                request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                //Make sure we can view the certificate.
                request.ServerCertificateValidationCallback = OnServerCertificateValidationCallback;
                // A null proxy forces the first attempt to connect directly.
                request.Proxy = null;
                request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                request.KeepAlive = false;
                request.Timeout = RequestTimeout;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                result = reader.ReadToEnd();
                            }
                        }
                    }
                    response.Close();
                }
            }
            catch { /*Retry with different configuration.*/ }

            #endregion

            #region 2. Try Again with System proxy

            if (String.IsNullOrEmpty(result))
            {
                try
                {
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    systemProxy.Credentials = CredentialCache.DefaultCredentials;
                    request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                    request.ServerCertificateValidationCallback = OnServerCertificateValidationCallback;
                    request.Proxy = systemProxy;
                    request.Timeout = RequestTimeout;
                    request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                    request.KeepAlive = false;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    result = reader.ReadToEnd();
                                }
                            }
                        }
                        response.Close();
                    }
                }
                catch { /*Retry with different configuration.*/ }
            }

            #endregion

            #region 3. Try Again with System proxy

            if (String.IsNullOrEmpty(result))
            {
                try
                {
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    systemProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    request = (HttpWebRequest)WebRequest.Create(discoveryDataUrl);
                    request.ServerCertificateValidationCallback = OnServerCertificateValidationCallback;
                    request.Proxy = systemProxy;
                    request.Timeout = RequestTimeout;
                    request.UserAgent = "TAC CS/" + Assembly.GetExecutingAssembly().GetName().Version;
                    request.KeepAlive = false;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    result = reader.ReadToEnd();
                                }
                            }
                        }
                        response.Close();
                    }
                }
                catch { /* Just drop.*/ }
            }

            #endregion

            // This may be null or empty. WorkerDoWork treats both as a failed download.
            return result;
        }

        /// <summary>
        /// Runs during the TLS handshake, on the worker thread. It only records whether any
        /// SslPolicyErrors were reported and lets the connection continue, so the result is shown
        /// as a warning instead of a failed download.
        /// </summary>
        private bool OnServerCertificateValidationCallback(
                        Object o,
                        X509Certificate certificate,
                        X509Chain chain,
                        SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            _hasSslValidationErrors = true;
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException, an XML parse error, or a signature or certificate
        /// exception at the first failed check. The fields _siteOwner, _siteId, _siteCert and
        /// _isValidDataFound are written only after the chain, signature and site-name checks pass.
        /// </summary>
        private void ValidateSiteXml(String discoveryData)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(discoveryData);
            var certificateNode = xDoc.SelectSingleNode("//discovery/site/certificate");
            if (certificateNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Certificate data is missing.");
            }
            var certificateChain = new List<X509Certificate2>();
            // Index 0 is the site certificate from the XML; the two Resources certificates follow
            // at indexes 1 and 2.
            certificateChain.Add(new X509Certificate2(Convert.FromBase64String(certificateNode.InnerText)));

            // Insert CA certificates
            certificateChain.Add(new X509Certificate2(Resources.PS_TAC_CA_cert));
            certificateChain.Add(new X509Certificate2(Resources.PS_Root_CA_Cert));


            //Prepare for signature validation.
            var siteCert = DotNetUtilities.FromX509Certificate(certificateChain[0]);

            if (certificateChain.Count != 3)
            {
                throw new InvalidOperationException("Unable to validate site certificate. Wrong number of certificates.");
            }
            else
            {
                // Each certificate must be currently valid and signed by the next one in the list.
                // For example, i=0 is checked with the key at index 1, and i=1 with the key at
                // index 2. The last certificate, at i=2, is checked with its own key.
                for (int i = 0; i < certificateChain.Count; ++i)
                {
                    var currentCertificate = DotNetUtilities.FromX509Certificate(certificateChain[i]);
                    if (!currentCertificate.IsValidNow)
                    {
                        throw new InvalidOperationException("Unable to validate site certificate. Certificate is expired. Subject: " + currentCertificate.SubjectDN + ".");
                    }
                    // Validate chain
                    var issuerCertificate = DotNetUtilities.FromX509Certificate(i + 1 < certificateChain.Count ? certificateChain[i + 1] : certificateChain[i]);
                    currentCertificate.Verify(issuerCertificate.GetPublicKey());
                }
            }

            var siteNode = xDoc.SelectSingleNode("//discovery/site");
            if (siteNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data is missing.");
            }
            // The signed bytes are the UTF-8 of the inner markup of the site element. This
            // includes the certificate and owner nodes, but not the site tags themselves, so any
            // change to that text breaks the signature.
            var dataToSign = Encoding.UTF8.GetBytes(siteNode.InnerXml);
            //Read the signature node
            var signatureAlgoNode = xDoc.SelectSingleNode("//discovery/signature/algo");
            if (signatureAlgoNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain signature algorithm.");
            }
            //Check signature.
            var signer = SignerUtilities.GetSigner(signatureAlgoNode.InnerText);
            signer.Init(false, siteCert.GetPublicKey()); /* Use certificate public key.*/
            signer.BlockUpdate(dataToSign, 0, dataToSign.Length);
            var hashNode = xDoc.SelectSingleNode("//discovery/signature/hash");
            if (hashNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain hash.");
            }
            // The hash node holds the Base64 signature that is checked against the site
            // certificate's public key.
            if (!signer.VerifySignature(Convert.FromBase64String(hashNode.InnerText)))
            {
                throw new InvalidOperationException("Unable to verify site data signature.");
            }
            // The signed data stands only for the site that its certificate names (DNS names and IP
            // addresses, else the common name): the same data from another address is refused.
            var siteHost = new Uri(_siteAddress).DnsSafeHost;
            IPAddress siteIpAddress;
            // When the host is a literal IP, its bytes are turned into text through DerOctetString
            // and compared ordinally with the certificate's IP entries. For a DNS host this stays
            // null, so only DNS entries can match.
            var siteIpName = IPAddress.TryParse(siteHost, out siteIpAddress) ? new DerOctetString(siteIpAddress.GetAddressBytes()).ToString() : null;
            var siteNames = siteCert.GetSubjectAlternativeNames();
            var isSiteNamed = false;
            // The common name is consulted only when the certificate has no alternative names at
            // all. A certificate with alternative names but none matching is refused.
            if (siteNames == null)
            {
                foreach (String name in siteCert.SubjectDN.GetValueList(X509Name.CN))
                {
                    isSiteNamed |= String.Equals(name, siteHost, StringComparison.OrdinalIgnoreCase);
                }
            }
            else
            {
                // Each entry is a list whose item 0 is the GeneralName tag and item 1 the name as
                // text. One match among all the entries is enough.
                foreach (IList name in siteNames)
                {
                    isSiteNamed |= ((Int32)name[0] == GeneralName.DnsName && String.Equals((String)name[1], siteHost, StringComparison.OrdinalIgnoreCase))
                                   || ((Int32)name[0] == GeneralName.IPAddress && String.Equals((String)name[1], siteIpName, StringComparison.Ordinal));
                }
            }
            if (!isSiteNamed)
            {
                throw new InvalidOperationException("Unable to validate site certificate. Certificate doesn't name the site address.");
            }
            // Get owner
            var ownerNode = xDoc.SelectSingleNode("//discovery/site/owner");
            if (ownerNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain owner information.");
            }
            // The owner is shown as "(Verified)" only because it is read after the signature and
            // name checks succeed.
            _siteOwner = ownerNode.InnerText;
            var idNode = xDoc.SelectSingleNode("//discovery/site/guid");
            if (idNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain ID information.");
            }
            _siteId = idNode.InnerText;
            _siteCert = Convert.ToBase64String(certificateChain[0].RawData);
            // This must stay last. It is the only switch that lets chkTrust unlock.
            _isValidDataFound = true;
        }
        #endregion
        #region Worker Complete

        /// <summary>
        /// Runs on the UI thread after WorkerDoWork returns, whether it succeeded or failed.
        /// </summary>
        private void WorkerRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed)
            {
                return; /* Closed while loading: nothing left to show or unlock. */
            }
            if (_loadDataError != null)
            {
                // Concatenating the exception shows its full text, including inner exceptions,
                // such as the cause of a failed identity verification.
                MessageBox.Show(this, "Error during data load: " + _loadDataError, "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            //Update Labels
            lblSiteAddress.Text = _siteAddressFull;
            if (_remoteCert != null)
            {
                lblIdentity.Text = String.Empty;
                // The warning appears if the connection certificate failed verification or if the
                // TLS callback saw any policy error.
                if (!_isValidIdentity || _hasSslValidationErrors)
                {
                    lblIdentity.Text = "WARNING! IDENTITY IS NOT TRUSTED.\r\n";
                }
                lblIdentity.Text += GetStringFromDistinguishedName(_remoteCert.SubjectName) + "\r\nIssued by: " + GetStringFromDistinguishedName(_remoteCert.IssuerName);
            }
            else
            {
                lblIdentity.Text = "N/A";
                // No connection certificate on an "http:" address is expected, so the note marks
                // it as plain HTTP instead of a failure.
                if (_siteAddress.StartsWith("http:/", StringComparison.OrdinalIgnoreCase))
                {
                    lblIdentity.Text += " (Non Secure Connection)";
                }
            }
            if (String.IsNullOrEmpty(_siteOwner))
            {
                lblOwner.Text = "Warning! Site doesn't have valid owner identity.";
            }
            else
            {
                lblOwner.Text = _siteOwner + " (Verified)";
            }
            //Enable After
            lblUnlockMessage.Visible = true;
            // The countdown starts only here, so a slow download also delays unlocking.
            _unlockTimer.Enabled = true;
        }

        /// <summary>
        /// Decoding with new lines in reversed order gives lines such as "CN=gw\r\nO=Org". The code
        /// splits on '\r', keeps the text after the first '=', and strips the leftover '\n',
        /// producing "gw, Org". A line whose '=' is at index 0 is kept whole.
        /// </summary>
        private static string GetStringFromDistinguishedName(X500DistinguishedName distinguishedName)
        {
            var dnFormat = distinguishedName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.Reversed);
            if (String.IsNullOrEmpty(dnFormat))
            {
                return String.Empty;
            }
            var result = String.Empty;
            var nodes = dnFormat.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var node in nodes)
            {
                var actualValue = node;
                var indexOfEquals = actualValue.IndexOf("=", StringComparison.Ordinal);
                if (indexOfEquals > 0)
                {
                    actualValue = actualValue.Substring(indexOfEquals + 1);
                }
                actualValue = actualValue.Trim('\n');
                result += actualValue + ", ";
            }
            return result.Trim(' ', ',');
        }
        #endregion
        #region Internal Methods

        /// <summary>
        /// The ordering here matters: the first line sets numDays along with the radio buttons, and
        /// the last line narrows it to be enabled only when "limited period" is chosen.
        /// </summary>
        private void UpdateControlState()
        {
            rbtnTrustAlways.Enabled = rbtnTrustPeriod.Enabled = rbtnTrustToday.Enabled = numDays.Enabled = chkTrust.Checked;
            btnTrust.Enabled = chkTrust.Checked;
            numDays.Enabled = chkTrust.Checked && rbtnTrustPeriod.Checked;
        }
        #endregion

        #region Form Events

        private void chkTrust_CheckedChanged(Object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void rbtnTrustToday_CheckedChanged(Object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void rbtnTrustPeriod_CheckedChanged(Object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void rbtnTrustAlways_CheckedChanged(Object sender, EventArgs e)
        {
            UpdateControlState();
        }

        private void btnTrust_Click(Object sender, EventArgs e)
        {
            // The day count is sent with every trust choice. The designer limits it to 1–365, so
            // the Int32 cast cannot lose digits.
            SendData("{\"doTrust\": true, \"trustToday\":" + (rbtnTrustToday.Checked ? "true" : "false") +
                     ", \"trustAlways\":" + (rbtnTrustAlways.Checked ? "true" : "false") +
                     ", \"trustPeriod\":" + (rbtnTrustPeriod.Checked ? "true" : "false") +
                     ", \"trustPeriodValue\":" + ((Int32)numDays.Value) + "}");
            Close();
        }

        private void btnDontTrust_Click(Object sender, EventArgs e)
        {
            SendData("{\"dontTrust\": true}");
            // The Do Not Trust button is also the form's AcceptButton, so pressing Enter ends up
            // here once the button is enabled.
            Close();
        }

        private void btnDontTrustPerm_Click(Object sender, EventArgs e)
        {
            // Answering No leaves the form open and sends nothing.
            var result = MessageBox.Show(this, "Are you sure you want to permanently BLOCK this site?", Text, MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                SendData("{\"dontTrustPerm\": true}");
                Close();
            }
        }
        /// <summary>
        /// The message must end with "}". Its last character is dropped, siteId and siteCert are
        /// added, and the object is closed again. For example, {"dontTrust": true} becomes
        /// {"dontTrust": true, "siteId": "…", "siteCert": "…"}. If loading failed, both values are
        /// null and concatenate as empty strings.
        /// </summary>
        private void SendData(String message)
        {
            message = message.Substring(0, message.Length - 1) +
                ", " + "\"siteId\": \"" + _siteId +
                "\", \"siteCert\": \"" + _siteCert + "\"" +
                "}";
            SendDataToService(message);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The timer was created in code rather than added to components, so it needs its
                // own dispose.
                _unlockTimer.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer

        private IContainer components;
        private Label label1;
        private Label label2;
        private Panel panel1;
        private Label lblSiteAddress;
        private Label label3;
        private Panel panel2;
        private Label lblOwner;
        private Label label4;
        private Panel panel3;
        private Label lblIdentity;
        private CheckBox chkTrust;
        private RadioButton rbtnTrustToday;
        private RadioButton rbtnTrustAlways;
        private RadioButton rbtnTrustPeriod;
        private NumericUpDown numDays;
        private Label label5;
        private Button btnTrust;
        private Button btnDontTrust;
        private Button btnDontTrustPerm;
        private GroupBox groupBox1;
        private Label lblUnlockMessage;
        private Label lblSeparator;

        /// <summary>
        /// Builds the controls and their layout. Note that the refuse button is both the
        /// AcceptButton and returns DialogResult.Cancel, and the designer label texts are
        /// placeholders that the constructor replaces.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(PortalApproveForm));
            this.label1 = new Label();
            this.label2 = new Label();
            this.panel1 = new Panel();
            this.lblSiteAddress = new Label();
            this.label3 = new Label();
            this.panel2 = new Panel();
            this.lblOwner = new Label();
            this.label4 = new Label();
            this.panel3 = new Panel();
            this.lblIdentity = new Label();
            this.chkTrust = new CheckBox();
            this.rbtnTrustToday = new RadioButton();
            this.rbtnTrustAlways = new RadioButton();
            this.rbtnTrustPeriod = new RadioButton();
            this.numDays = new NumericUpDown();
            this.label5 = new Label();
            this.btnTrust = new Button();
            this.btnDontTrust = new Button();
            this.btnDontTrustPerm = new Button();
            this.groupBox1 = new GroupBox();
            this.lblUnlockMessage = new Label();
            this.lblSeparator = new Label();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            ((ISupportInitialize)this.numDays).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(541, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "A new site is trying to access your device to retrieve security information. Please confirm your trust to this site.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(6, 20);
            this.label2.Name = "label2";
            this.label2.Size = new Size(50, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Address:";
            // 
            // panel1
            // 
            this.panel1.BackColor = SystemColors.Info;
            this.panel1.Controls.Add(this.lblSiteAddress);
            this.panel1.Location = new Point(9, 36);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(706, 32);
            this.panel1.TabIndex = 2;
            // 
            // lblSiteAddress
            // 
            this.lblSiteAddress.BackColor = Color.Transparent;
            this.lblSiteAddress.Font = new Font("Consolas", 9F, FontStyle.Bold);
            this.lblSiteAddress.Location = new Point(0, 0);
            this.lblSiteAddress.Name = "lblSiteAddress";
            this.lblSiteAddress.Size = new Size(706, 32);
            this.lblSiteAddress.TabIndex = 0;
            this.lblSiteAddress.Text = "https://gateway.example";
            this.lblSiteAddress.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(6, 80);
            this.label3.Name = "label3";
            this.label3.Size = new Size(43, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Owner:";
            // 
            // panel2
            // 
            this.panel2.BackColor = SystemColors.Info;
            this.panel2.Controls.Add(this.lblOwner);
            this.panel2.Location = new Point(9, 96);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(706, 32);
            this.panel2.TabIndex = 4;
            // 
            // lblOwner
            // 
            this.lblOwner.Font = new Font("Consolas", 12F, FontStyle.Bold);
            this.lblOwner.Location = new Point(-3, 0);
            this.lblOwner.Name = "lblOwner";
            this.lblOwner.Size = new Size(709, 32);
            this.lblOwner.TabIndex = 1;
            this.lblOwner.Text = "https://gateway.example";
            this.lblOwner.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(6, 141);
            this.label4.Name = "label4";
            this.label4.Size = new Size(49, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Identity:";
            // 
            // panel3
            // 
            this.panel3.BackColor = SystemColors.Info;
            this.panel3.Controls.Add(this.lblIdentity);
            this.panel3.Location = new Point(9, 157);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(706, 48);
            this.panel3.TabIndex = 6;
            // 
            // lblIdentity
            // 
            this.lblIdentity.Font = new Font("Consolas", 9F, FontStyle.Bold);
            this.lblIdentity.Location = new Point(0, 0);
            this.lblIdentity.Name = "lblIdentity";
            this.lblIdentity.Size = new Size(706, 48);
            this.lblIdentity.TabIndex = 2;
            this.lblIdentity.Text = "https://gateway.example";
            this.lblIdentity.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // chkTrust
            // 
            this.chkTrust.AutoSize = true;
            this.chkTrust.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.chkTrust.Location = new Point(14, 263);
            this.chkTrust.Name = "chkTrust";
            this.chkTrust.Size = new Size(107, 17);
            this.chkTrust.TabIndex = 7;
            this.chkTrust.Text = "Trust this site:";
            this.chkTrust.UseVisualStyleBackColor = true;
            this.chkTrust.CheckedChanged += new EventHandler(this.chkTrust_CheckedChanged);
            // 
            // rbtnTrustToday
            // 
            this.rbtnTrustToday.AutoSize = true;
            this.rbtnTrustToday.Checked = true;
            this.rbtnTrustToday.Location = new Point(26, 284);
            this.rbtnTrustToday.Name = "rbtnTrustToday";
            this.rbtnTrustToday.Size = new Size(55, 17);
            this.rbtnTrustToday.TabIndex = 8;
            this.rbtnTrustToday.TabStop = true;
            this.rbtnTrustToday.Text = "Today";
            this.rbtnTrustToday.UseVisualStyleBackColor = true;
            this.rbtnTrustToday.CheckedChanged += new EventHandler(this.rbtnTrustToday_CheckedChanged);
            // 
            // rbtnTrustAlways
            // 
            this.rbtnTrustAlways.AutoSize = true;
            this.rbtnTrustAlways.Location = new Point(26, 330);
            this.rbtnTrustAlways.Name = "rbtnTrustAlways";
            this.rbtnTrustAlways.Size = new Size(59, 17);
            this.rbtnTrustAlways.TabIndex = 9;
            this.rbtnTrustAlways.Text = "Always";
            this.rbtnTrustAlways.UseVisualStyleBackColor = true;
            this.rbtnTrustAlways.CheckedChanged += new EventHandler(this.rbtnTrustAlways_CheckedChanged);
            // 
            // rbtnTrustPeriod
            // 
            this.rbtnTrustPeriod.AutoSize = true;
            this.rbtnTrustPeriod.Location = new Point(26, 307);
            this.rbtnTrustPeriod.Name = "rbtnTrustPeriod";
            this.rbtnTrustPeriod.Size = new Size(132, 17);
            this.rbtnTrustPeriod.TabIndex = 10;
            this.rbtnTrustPeriod.Text = "For a limited period of ";
            this.rbtnTrustPeriod.UseVisualStyleBackColor = true;
            this.rbtnTrustPeriod.CheckedChanged += new EventHandler(this.rbtnTrustPeriod_CheckedChanged);
            // 
            // numDays
            // 
            this.numDays.Location = new Point(154, 307);
            this.numDays.Maximum = 365;
            this.numDays.Minimum = 1;
            this.numDays.Name = "numDays";
            this.numDays.Size = new Size(59, 21);
            this.numDays.TabIndex = 11;
            this.numDays.Value = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(216, 309);
            this.label5.Name = "label5";
            this.label5.Size = new Size(38, 13);
            this.label5.TabIndex = 12;
            this.label5.Text = "day(s)";
            // 
            // btnTrust
            // 
            this.btnTrust.Location = new Point(376, 373);
            this.btnTrust.Name = "btnTrust";
            this.btnTrust.Size = new Size(75, 23);
            this.btnTrust.TabIndex = 13;
            this.btnTrust.Text = "Trust";
            this.btnTrust.UseVisualStyleBackColor = true;
            this.btnTrust.Click += new EventHandler(this.btnTrust_Click);
            // 
            // btnDontTrust
            // 
            this.btnDontTrust.DialogResult = DialogResult.Cancel;
            this.btnDontTrust.Location = new Point(457, 373);
            this.btnDontTrust.Name = "btnDontTrust";
            this.btnDontTrust.Size = new Size(116, 23);
            this.btnDontTrust.TabIndex = 14;
            this.btnDontTrust.Text = "Do Not Trust";
            this.btnDontTrust.UseVisualStyleBackColor = true;
            this.btnDontTrust.Click += new EventHandler(this.btnDontTrust_Click);
            // 
            // btnDontTrustPerm
            // 
            this.btnDontTrustPerm.Location = new Point(579, 373);
            this.btnDontTrustPerm.Name = "btnDontTrustPerm";
            this.btnDontTrustPerm.Size = new Size(150, 23);
            this.btnDontTrustPerm.TabIndex = 15;
            this.btnDontTrustPerm.Text = "Do Not Trust Permanently";
            this.btnDontTrustPerm.UseVisualStyleBackColor = true;
            this.btnDontTrustPerm.Click += new EventHandler(this.btnDontTrustPerm_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.panel1);
            this.groupBox1.Controls.Add(this.panel2);
            this.groupBox1.Controls.Add(this.panel3);
            this.groupBox1.Location = new Point(14, 34);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(724, 216);
            this.groupBox1.TabIndex = 16;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Site Information";
            // 
            // lblUnlockMessage
            // 
            this.lblUnlockMessage.AutoSize = true;
            this.lblUnlockMessage.Location = new Point(558, 337);
            this.lblUnlockMessage.Name = "lblUnlockMessage";
            this.lblUnlockMessage.Size = new Size(171, 13);
            this.lblUnlockMessage.TabIndex = 17;
            this.lblUnlockMessage.Text = "Controls will unlock in 7 seconds...";
            // 
            // lblSeparator
            // 
            this.lblSeparator.BorderStyle = BorderStyle.Fixed3D;
            this.lblSeparator.Location = new Point(9, 359);
            this.lblSeparator.Name = "lblSeparator";
            this.lblSeparator.Size = new Size(732, 2);
            this.lblSeparator.TabIndex = 18;
            // 
            // PortalApproveForm
            // 
            this.AcceptButton = this.btnDontTrust;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.ClientSize = new Size(750, 408);
            this.Controls.Add(this.lblSeparator);
            this.Controls.Add(this.lblUnlockMessage);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnDontTrustPerm);
            this.Controls.Add(this.btnDontTrust);
            this.Controls.Add(this.btnTrust);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.numDays);
            this.Controls.Add(this.rbtnTrustPeriod);
            this.Controls.Add(this.rbtnTrustAlways);
            this.Controls.Add(this.rbtnTrustToday);
            this.Controls.Add(this.chkTrust);
            this.Controls.Add(this.label1);
            this.Font = new Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PortalApproveForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BelvoVik TAC Gateway - Approve Site";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            ((ISupportInitialize)this.numDays).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
