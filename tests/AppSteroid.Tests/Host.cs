/*
 * Sets up the shared state once per process: a Server on a free loopback port, a fresh
 * persistent-data folder, FASConfig pointing at that server, and one FAS component. Tests drive
 * the SDK by running frames on their own thread. Wait passes a callback to an asynchronous call,
 * then calls PlayerLoop.RunFrame until the callback fires, and fails the test after 20 seconds.
 * Parallel tests are turned off because all of this state is static.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BackendStandIn;
using Cyvanix.AppSteroid;
using Cyvanix.AppSteroid.Models;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppSteroid.Tests
{
    /// <summary>The host's part, as the example does it: settings, the backend stand-in on 127.0.0.1, the FAS object and the frame loop.</summary>
    static class Host
    {
        public static readonly Server Server = new Server();
        /// <summary>
        /// A new GUID gives each run an empty folder, so no files carry over from earlier runs.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "appsteroid-tests-" + Guid.NewGuid().ToString("N"));

        static Host()
        {
            // Binding to port 0 lets the system choose a free port; the listener is then stopped
            // so the Server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server.Start(port);
            // This is set before FAS starts so that every file the SDK writes lands in the run's
            // folder.
            Application.persistentDataPath = Folder;
            FASConfig.Instance.appId = "test-app";
            FASConfig.Instance.serverUrl = "http://127.0.0.1:" + port + "/";
        }

        public static void StartFAS()
        {
            // The check keeps repeated calls from different test classes from making a second FAS.
            if (FAS.Instance == null) new GameObject("FAS").AddComponent<FAS>();
        }

        public static void Restart()
        {
            // Destroy removes the object from the frame loop and sends OnDisable and OnDestroy
            // before a new FAS is made.
            UnityEngine.Object.Destroy(FAS.Instance.gameObject);
            StartFAS();
        }

        public static void RunFor(double seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            RunUntil(() => DateTime.Now >= until);
        }

        static void RunUntil(Func<bool> done)
        {
            DateTime timeout = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < timeout, "timed out");
                PlayerLoop.RunFrame();
                // The short sleep between frames gives the download and file threads time to run.
                Thread.Sleep(2);
            }
        }

        /// <summary>Runs frames until the call hands its callback a result.</summary>
        public static T Wait<T>(Action<Action<T>> call)
        {
            T result = default(T);
            bool done = false;
            // If the call answers at once, done is already true, and RunUntil returns without
            // running a frame.
            call(value => { result = value; done = true; });
            RunUntil(() => done);
            return result;
        }

        public static (A, B) Wait<A, B>(Action<Action<A, B>> call)
        {
            // The two callback values are packed into a tuple so the single-value Wait can be
            // reused.
            return Wait<(A, B)>(done => call((a, b) => done((a, b))));
        }

        public static (A, B, C) Wait<A, B, C>(Action<Action<A, B, C>> call)
        {
            return Wait<(A, B, C)>(done => call((a, b, c) => done((a, b, c))));
        }

        public static User SignUp(string name)
        {
            return Wait<User, Error>(done => FASUser.SignUp(name, done)).Item1;
        }

        public static User SignUpAndLogIn(string name)
        {
            User user = SignUp(name);
            // LogIn answers with only an Error, which must be null for the sign-in to count.
            Assert.Null(Wait<Error>(done => FASUser.LogIn(user.Id, user.Token, done)));
            return user;
        }
    }
}
