using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoVik.Tac.ClientServices.Gui.Tests
{
    internal static class TestSupport
    {
        /// <summary>Gives StartArguments these arguments alone, as a new process would have them.</summary>
        public static void Start(params string[] args)
        {
            var arguments = (NameValueCollection) typeof(StartArguments).GetField("Arguments", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            arguments.Clear();
            StartArguments.Initialize(args);
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Call(object target, string name, params object[] args)
        {
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs the dialog the way Program.Main does, on the tests' UI thread, and returns once it
        /// has closed; <paramref name="drive"/> acts on it once it is shown. Message boxes are
        /// closed as they open and counted in <paramref name="messageBoxes"/>.
        /// </summary>
        public static T Run<T>(Func<T> create, Action<T> drive, List<string> messageBoxes = null) where T : Form
        {
            T dialog = null;
            Exception error = null;
            var closed = new ManualResetEventSlim();
            UiJobs.Add(() =>
            {
                try
                {
                    dialog = create();
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) =>
                    {
                        foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != dialog).ToList())
                        {
                            messageBoxes?.Add(box.Text);
                            box.Close();
                        }
                    };
                    timer.Start();
                    dialog.Shown += (sender, e) =>
                    {
                        try
                        {
                            drive(dialog);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                            dialog.Close();
                        }
                    };
                    Application.Run(dialog);
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                closed.Set();
            });
            Assert.True(closed.Wait(60000), "the dialog did not close");
            if (error != null)
            {
                throw new Exception("The dialog failed.", error);
            }
            return dialog;
        }

        /// <summary>
        /// Every dialog runs on this one UI thread, one after another, as each would in a process
        /// of its own: Mono's Windows Forms keeps state from the first UI thread it saw.
        /// </summary>
        private static readonly BlockingCollection<Action> UiJobs = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var jobs = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var job in jobs.GetConsumingEnumerable())
                {
                    job();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return jobs;
        }
    }

    /// <summary>
    /// Plays the client service and a site on 127.0.0.1 (and 127.0.0.2): records each POST whose "key" matches,
    /// answers others with 403, and serves <see cref="Discovery"/> as tacgw/cs-discovery.xml.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _key;
        public readonly List<string> Posts = new List<string>();
        public string Discovery;

        public TestServer(string key)
        {
            _key = key;
            Url = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            // The same site on another address, which its certificate doesn't name.
            _listener.Prefixes.Add(Url.Replace("127.0.0.1", "127.0.0.2"));
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public string Url { get; }

        public string Port => new Uri(Url).Port.ToString();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            var response = context.Response;
            if (context.Request.HttpMethod == "POST" && context.Request.QueryString["key"] == _key)
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    lock (Posts) Posts.Add(reader.ReadToEnd());
                }
            }
            else if (context.Request.HttpMethod == "POST")
            {
                response.StatusCode = 403;
            }
            else if (context.Request.Url.AbsolutePath == "/tacgw/cs-discovery.xml" && Discovery != null)
            {
                var bytes = Encoding.UTF8.GetBytes(Discovery);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
