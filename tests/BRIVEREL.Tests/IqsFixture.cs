/*
 * Shared end-to-end harness. IqsFixture copies the built application into a temporary folder, sets
 * its machine count to 3, starts it through the stub script and blocks until TCP port 5341 accepts
 * connections. IqsCollection makes xUnit create that fixture once for every test class in the
 * "IQS" collection, and classes in one collection do not run in parallel. IqsClient talks to the
 * running instance over one connection in strict request/reply order, and its WaitFor polls
 * machine state. The static xdotool, xclip and Xlib helpers let window tests find, click and close
 * X windows of the running program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BRIVEREL.Tests
{
    /// <summary>
    /// Startet IQS einmal für alle End-to-End-Tests so wie stubs/run.sh: Maschine 1 P1.00 und Maschine 2
    /// L1.00 antworten über stubs/net2machines.py, Maschine 3 antwortet nicht.
    /// </summary>
    public sealed class IqsFixture : IDisposable
    {
        readonly Process iqs;
        readonly string ordner;

        public IqsFixture()
        {
            // The repository root is the first ancestor of the test output folder that contains
            // stubs/run.sh.
            string testOrdner = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string wurzel = testOrdner;
            while (!File.Exists(Path.Combine(wurzel, "stubs", "run.sh")))
                wurzel = Path.GetDirectoryName(wurzel);
            // The test output folder ends in .../<configuration>/<framework>, so its parent's name
            // selects the application build of the same configuration.
            string konfiguration = Path.GetFileName(Path.GetDirectoryName(testOrdner)); // Debug oder Release
            string bin = Path.Combine(wurzel, "src", "BRIVEREL", "bin", konfiguration, "net48");

            // Each fixture works on a fresh copy in a uniquely named folder, so the config edit
            // below never touches the build output.
            ordner = Path.Combine(Path.GetTempPath(), "iqs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            foreach (string datei in Directory.GetFiles(bin))
                File.Copy(datei, Path.Combine(ordner, Path.GetFileName(datei)));
            string config = Path.Combine(ordner, "BRIVEREL.exe.config");
            // Group 1 keeps everything from the IqsNumberOfMachines setting up to its <value> tag,
            // and only the digits after it are replaced, so <value>2</value> becomes
            // <value>3</value>. Three machines let the tests use machine 3 as the one that never
            // answers and expect machine 4 to be rejected.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config),
                "(\"IqsNumberOfMachines\"[^>]*>\\s*<value>)\\d+", "${1}3"));

            // The script gets Com2 and the two stub versions as arguments, and IQS_BIN hands it
            // the folder of the patched copy.
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(wurzel, "stubs", "run.sh") + "\" Com2 P1.00 L1.00");
            start.UseShellExecute = false;
            start.EnvironmentVariables["IQS_BIN"] = ordner;
            iqs = Process.Start(start);

            // Die Lizenzprüfung bleibt in Kraft: ihre Meldungen bestätigen, dann den Demo-Countdown abwarten.
            DateTime ende = DateTime.Now.AddSeconds(120);
            // Startup counts as finished once the listener accepts a connection. Until then, every
            // visible window titled exactly IQS2 gets Return once per second. The loop gives up
            // after 120 s or as soon as the process has exited.
            while (!PortOffen())
            {
                if (DateTime.Now > ende || iqs.HasExited)
                    throw new InvalidOperationException("IQS did not start");
                foreach (string fenster in Fenster("^IQS2$"))
                    Xdotool("windowfocus --sync " + fenster + " key Return");
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Probes the listener with a throwaway connection. Only a SocketException counts as "not
        /// open yet"; any other exception propagates.
        /// </summary>
        static bool PortOffen()
        {
            try
            {
                new TcpClient("127.0.0.1", 5341).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs a program to completion and returns its standard output. Output is read to the end
        /// before waiting, so a full pipe cannot stall the child. Standard error is not redirected.
        /// </summary>
        public static string Ausfuehren(string programm, string argumente)
        {
            ProcessStartInfo start = new ProcessStartInfo(programm, argumente);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process p = Process.Start(start))
            {
                string ausgabe = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return ausgabe;
            }
        }

        public static string Xdotool(string argumente)
        {
            return Ausfuehren("xdotool", argumente);
        }

        /// <summary>
        /// Returns the decimal window ids that xdotool prints, one per line, for visible windows
        /// whose name matches the regex. No match gives an empty array.
        /// </summary>
        public static string[] Fenster(string name)
        {
            return Xdotool("search --onlyvisible --name \"" + name + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Schließt das Fenster wie der Schließen-Knopf eines Fenstermanagers (WM_DELETE_WINDOW).</summary>
        public static void Schliessen(string fenster)
        {
            // Each call opens its own display connection. XSendEvent only queues the event, and
            // XCloseDisplay flushes it before disconnecting.
            IntPtr anzeige = XOpenDisplay(null);
            XClientMessageEvent e = new XClientMessageEvent();
            e.type = 33; // ClientMessage
            // fenster is a decimal window id in the form Fenster returns.
            e.window = new IntPtr(long.Parse(fenster));
            e.message_type = XInternAtom(anzeige, "WM_PROTOCOLS", false);
            // Format 32 means the data is read as longs, so data0 is the first data word and
            // carries the WM_DELETE_WINDOW atom.
            e.format = 32;
            e.data0 = XInternAtom(anzeige, "WM_DELETE_WINDOW", false);
            XSendEvent(anzeige, e.window, false, IntPtr.Zero, ref e);
            XCloseDisplay(anzeige);
        }

        /// <summary>
        /// The field order follows the start of the Xlib client message event with pointer-sized
        /// members. The fixed size keeps XSendEvent from reading past the struct when it copies a
        /// whole XEvent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)] // so groß wie XEvent
        struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public bool send_event;
            public IntPtr display;
            public IntPtr window;
            public IntPtr message_type;
            public int format;
            public IntPtr data0;
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr anzeige, string name, bool nurVorhandene);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr anzeige, IntPtr fenster, bool weitergeben, IntPtr maske, ref XClientMessageEvent e);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr anzeige);

        /// <summary>
        /// pkill -P ends the processes whose parent is the bash script started in the constructor.
        /// The wait is capped at 10 s before the copied folder is deleted.
        /// </summary>
        public void Dispose()
        {
            Ausfuehren("pkill", "-P " + iqs.Id);
            iqs.WaitForExit(10000);
            Directory.Delete(ordner, true);
        }
    }

    [CollectionDefinition("IQS")]
    public class IqsCollection : ICollectionFixture<IqsFixture>
    {
    }

    /// <summary>
    /// Ein TCP-Client von IQS: jeder Befehl wird erst gesendet, wenn die Antwort des vorigen gelesen ist.
    /// </summary>
    public sealed class IqsClient : IDisposable
    {
        /// <summary>
        /// The connection opens during construction, so creating a client throws if the fixture's
        /// listener is not up.
        /// </summary>
        readonly TcpClient tcp = new TcpClient("127.0.0.1", 5341);
        readonly StreamReader leser;

        public IqsClient()
        {
            // A read that gets no data for 30 s throws instead of hanging the test.
            tcp.ReceiveTimeout = 30000;
            leser = new StreamReader(tcp.GetStream(), Encoding.ASCII);
        }

        /// <summary>
        /// Counts bytes that reached the socket but are not yet read. It means nothing once the
        /// StreamReader has buffered data.
        /// </summary>
        public int Available
        {
            get { return tcp.Available; }
        }

        /// <summary>
        /// The default line end is CRLF; HelpQuitUnknownAndEmptyLine passes a lone LF to test
        /// single-byte handling.
        /// </summary>
        public void Send(string zeile, string ende = "\r\n")
        {
            byte[] daten = Encoding.ASCII.GetBytes(zeile + ende);
            tcp.GetStream().Write(daten, 0, daten.Length);
        }

        public string ReadLine()
        {
            return leser.ReadLine();
        }

        /// <summary>
        /// Reads exactly zeilen lines. Asking for fewer than the server sends leaves the rest to be
        /// read as the reply to the next command.
        /// </summary>
        public string[] Ask(string befehl, int zeilen)
        {
            Send(befehl);
            string[] antwort = new string[zeilen];
            for (int i = 0; i < zeilen; i++)
                antwort[i] = leser.ReadLine();
            return antwort;
        }

        /// <summary>Phase und Anzahl der Einträge aus mstat, etwa "15|WaitConfirm|1".</summary>
        public string Zustand(int maschine)
        {
            string[] a = Ask("mstat|1|" + maschine, 4);
            return a[1].Substring("211|Phaseinfo|".Length) + "|" + a[2].Substring("212|Entrys in Queue|".Length);
        }

        public void WaitFor(int maschine, string zustand)
        {
            // Polls every 200 ms for up to 20 s. The final Assert.Equal reports the last state
            // seen if the target state never appeared.
            DateTime ende = DateTime.Now.AddSeconds(20);
            string jetzt = Zustand(maschine);
            while (jetzt != zustand && DateTime.Now < ende)
            {
                Thread.Sleep(200);
                jetzt = Zustand(maschine);
            }
            Assert.Equal(zustand, jetzt);
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
