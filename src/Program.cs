/*
 * Entry point that chooses one form to show from command-line arguments of the shape key:value. It
 * first hooks assembly resolution so one library can be loaded from an embedded resource. It then
 * parses the arguments into StartArguments and ends the process unless the running executable
 * passes AuthentiCodeHelper.IsTrusted. After that it runs the form named by the "form" argument.
 * Any other or missing value exits with code -1.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using BelvoVik.Tac.ClientServices.Common.Core.Native;
using BelvoVik.Tac.ClientServices.Gui.Properties;

namespace BelvoVik.Tac.ClientServices.Gui
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Registered before any form is created, so the first load request for
            // BouncyCastle.Crypto is answered by the handler.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            StartArguments.Initialize(args);

            using (var currentProcess = Process.GetCurrentProcess())
            {
                // Trace is flushed before Environment.Exit, because exiting this way skips normal
                // shutdown and could lose buffered trace output.
                if (!AuthentiCodeHelper.IsTrusted(currentProcess.MainModule.FileName, IntPtr.Zero))
                {
                    Trace.Flush();

                    Environment.Exit(-1);
                }
            }

            // The portal form also needs a non-empty "site" argument. Without it, control falls
            // through to the other checks and ends in exit code -1.
            if (StartArguments.GetValue("form") == "PortalApproveForm"
                && !string.IsNullOrEmpty(StartArguments.GetValue("site")))
            {
                Application.Run(new PortalApproveForm());
                return;
            }

            if (StartArguments.GetValue("form") == "ServerAddress")
            {
                Application.Run(new RemoteServerAddressForm());
                return;
            }

            if (StartArguments.GetValue("form") == "VpnConfig")
            {
                Application.Run(new VpnSetupForm());
                return;
            }

            Trace.Flush();
            Environment.Exit(-1);
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            if (name.Name == "BouncyCastle.Crypto")
            {
                // Loads the library from raw bytes kept in the resources. Returning null for any
                // other name lets the normal load failure happen.
                return Assembly.Load(Resources.BouncyCastle_Crypto);
            }
            return null;
        }
    }

    internal static class StartArguments
    {
        private static readonly NameValueCollection Arguments = new NameValueCollection();

        /// <summary>
        /// "--form:ServerAddress" gives the key "form" and the value "ServerAddress". The split is
        /// at the first colon only, so later colons stay in the value. Leading dashes and
        /// surrounding quotes are stripped, and arguments without a colon are ignored.
        /// </summary>
        public static void Initialize(string[] args)
        {
            if (args == null || args.Length == 0) return;
            for (int i = 0; i < args.Length; i++)
            {
                var separatorIndex = args[i].IndexOf(":", StringComparison.Ordinal);
                if (separatorIndex < 0) continue;
                var key = args[i].Substring(0, separatorIndex).TrimStart('-');
                var value = args[i].Substring(separatorIndex + 1).Trim('"', '\'');
                Arguments.Add(key, value);
            }
        }

        /// <summary>
        /// NameValueCollection returns null for a missing key. A repeated key yields its values
        /// joined by commas, so "form" given twice matches none of the form names in Main.
        /// </summary>
        public static string GetValue(string key)
        {
            return Arguments[key];
        }

        public static string[] GetKeys()
        {
            return Arguments.AllKeys;
        }
    }
}
