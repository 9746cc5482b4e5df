/*
 * End-to-end tests of the TCP command protocol against the shared IQS instance. Command fields are
 * separated by '|', and each reply line starts with a numeric code. All classes in the collection
 * use the same running program, so each test that queues work confirms it and waits for Idle
 * again. That leaves empty queues for the next test, and the showqueue line counts and the Idle
 * check in the argument test depend on it.
 */
using System.Threading;
using Xunit;

namespace BRIVEREL.Tests
{
    [Collection("IQS")]
    public class TcpJobTests
    {
        const string Added = "201|OK, added to queue";
        const string Confirm = "231|Remote-Confirm will be done";
        const string Unbekannt = "501|Unkown command, type 'help' for a list of commands";

        [Fact]
        public void GoOnCarrierMachineRunsThroughConfirm()
        {
            using (IqsClient c = new IqsClient())
            {
                // A go on machine 1, whose stub answers as P1.00, reaches phase 15 WaitConfirm
                // with one entry, and only confirm completes it.
                Assert.Equal(Added, c.Ask("go|1|1|1|5|1|1|Test|1", 1)[0]);
                c.WaitFor(1, "15|WaitConfirm|1");
                Assert.Equal(Confirm, c.Ask("confirm|1|1", 1)[0]);
                c.WaitFor(1, "3|Idle|0");
                // tstat then reports 5 for terminal 1, the value of the fourth go argument.
                Assert.Equal("215|Terminal 1|5", c.Ask("tstat|1|1|1", 1)[0]);
            }
        }

        [Fact]
        public void LiftFetchesWithGoAndEmptiesTerminalWithRestore()
        {
            using (IqsClient c = new IqsClient())
            {
                Assert.Equal(Added, c.Ask("go|1|2|1|7|1|1|G|1", 1)[0]);
                // On machine 2 the same kind of go waits in phase 45 GetWaitConfirm instead of 15.
                c.WaitFor(2, "45|GetWaitConfirm|1");
                Assert.Equal(Confirm, c.Ask("confirm|1|2", 1)[0]);
                c.WaitFor(2, "3|Idle|0");
                Assert.Equal("215|Terminal 1|7", c.Ask("tstat|1|2|1", 1)[0]);

                // A restore with the same carrier 7 needs no confirm: the machine returns to Idle
                // and terminal 1 reads 0.
                Assert.Equal(Added, c.Ask("restore|1|2|1|7|1|1|R|1", 1)[0]);
                c.WaitFor(2, "3|Idle|0");
                Assert.Equal("215|Terminal 1|0", c.Ask("tstat|1|2|1", 1)[0]);
            }
        }

        [Fact]
        public void ArgumentErrorsAreAnsweredAndNothingIsQueued()
        {
            const string Anzahl = "402|Number of arguments error";
            const string Fehler = "403|Argument error in <";
            // Each row pairs a command with its expected reply. go and restore need 8 fields after
            // the command word, an out-of-range value names its field, and a non-number gives the
            // generic message. Machine 4 is out of range because the fixture configures 3
            // machines, and restore and confirm also reject machine 0.
            string[,] faelle =
            {
                { "go|1|1|1|5|1|1|T", Anzahl }, { "go|5|1|1|5|1|1|T|1", Fehler + "net>" },
                { "go|1|4|1|5|1|1|T|1", Fehler + "machine>" }, { "go|1|1|5|5|1|1|T|1", Fehler + "terminal>" },
                { "go|1|1|1|5|1|1|T|3", Fehler + "prio>" }, { "go|1|1|x|5|1|1|T|1", Fehler + "one of the arguments>" },
                { "restore|1|1|1|5|1|1|T", Anzahl }, { "restore|5|1|1|5|1|1|T|1", Fehler + "net>" },
                { "restore|1|0|1|5|1|1|T|1", Fehler + "machine>" }, { "restore|1|1|5|5|1|1|T|1", Fehler + "terminal>" },
                { "restore|1|1|1|5|1|1|T|3", Fehler + "prio>" }, { "restore|1|1|1|x|1|1|T|1", Fehler + "one of the arguments>" },
                { "mstat|1", Anzahl }, { "mstat|1|4", Fehler + "machine>" }, { "mstat|1|x", Fehler + "one of the arguments>" },
                { "tstat|1|1", Anzahl }, { "tstat|5|1|1", Fehler + "net>" }, { "tstat|1|4|1", Fehler + "machine>" },
                { "tstat|1|1|5", Fehler + "terminal>" }, { "tstat|1|1|x", Fehler + "one of the arguments>" },
                { "drop|1", Anzahl }, { "drop|1|4", Fehler + "machine>" }, { "drop|1|x", Fehler + "one of the arguments>" },
                { "confirm|1", Anzahl }, { "confirm|1|0", Fehler + "machine>" }, { "confirm|1|x", Fehler + "one of the arguments>" },
            };
            using (IqsClient c = new IqsClient())
            {
                for (int i = 0; i < faelle.GetLength(0); i++)
                    Assert.Equal(faelle[i, 0] + " " + faelle[i, 1], faelle[i, 0] + " " + c.Ask(faelle[i, 0], 1)[0]);
                // None of the rejected commands may have queued anything on machine 1.
                Assert.Equal("3|Idle|0", c.Zustand(1));
            }
        }

        [Fact]
        public void UnansweredMachineHasNoConnectionAndTstatTimesOut()
        {
            using (IqsClient c = new IqsClient())
            {
                string[] a = c.Ask("mstat|1|3", 4);
                Assert.Equal("210|Status of the Machine", a[0]);
                // No stub answers for machine 3, so depending on timing it is either without a
                // connection or waiting for one, and its queue stays empty.
                Assert.Contains(a[1], new[] { "211|Phaseinfo|0|NoConnection", "211|Phaseinfo|1|WaitConnection" });
                Assert.Equal("212|Entrys in Queue|0", a[2]);
                Assert.Equal("213|Last Transaction Confirmation|OK", a[3]);
                Assert.Equal("215|TimeOut", c.Ask("tstat|1|3|1", 1)[0]);
            }
        }

        [Fact]
        public void DropLeavesOnlyTheActiveJob()
        {
            using (IqsClient c = new IqsClient())
            {
                // A (prio 1) becomes active, and B (prio 2) and C (prio 0) then wait behind it,
                // giving 3 entries.
                Assert.Equal(Added, c.Ask("go|1|1|2|3|1|1|A|1", 1)[0]);
                c.WaitFor(1, "15|WaitConfirm|1");
                Assert.Equal(Added, c.Ask("go|1|1|2|4|1|1|B|2", 1)[0]);
                Assert.Equal(Added, c.Ask("go|1|1|2|6|1|1|C|0", 1)[0]);
                Assert.Equal("15|WaitConfirm|3", c.Zustand(1));

                // drop removes only the waiting jobs and leaves the active A.
                Assert.Equal("240|Queue will be deleted", c.Ask("drop|1|1", 1)[0]);
                Assert.Equal("15|WaitConfirm|1", c.Zustand(1));
                Thread.Sleep(500); // showqueue liest die Anzeige, die der Status-Timer erneuert
                // Four lines: machine 1's header and its one entry, then the headers of machines 2
                // and 3 with no entries.
                string[] q = c.Ask("showqueue", 4);
                Assert.Equal("216|Machine Queue 1  (h:0 f:1 l:0  all:1)", q[0]);
                Assert.EndsWith("* A *", q[1]);
                Assert.Equal(Confirm, c.Ask("confirm|1|1", 1)[0]);
                c.WaitFor(1, "3|Idle|0");
            }
        }

        [Fact]
        public void ShowqueueListsEveryMachine()
        {
            using (IqsClient c = new IqsClient())
            {
                Assert.Equal(Added, c.Ask("go|1|1|3|3|1|1|A|1", 1)[0]);
                Assert.Equal(Added, c.Ask("go|1|2|2|4|1|1|B|2", 1)[0]);
                c.WaitFor(1, "15|WaitConfirm|1");
                c.WaitFor(2, "45|GetWaitConfirm|1");

                // Five lines: one header per machine plus one entry each for machines 1 and 2.
                string[] q = c.Ask("showqueue", 5);
                Assert.Equal("216|Machine Queue 1  (h:0 f:1 l:0  all:1)", q[0]);
                Assert.StartsWith("216|c3 w1 d1 @t3 1 ", q[1]);
                Assert.Equal("216|Machine Queue 2  (h:1 f:0 l:0  all:1)", q[2]);
                Assert.StartsWith("216|c4 w1 d1 @t2 2 ", q[3]);
                Assert.Equal("216|Machine Queue 3  (h:0 f:0 l:0  all:0)", q[4]);

                Assert.Equal(Confirm, c.Ask("confirm|1|1", 1)[0]);
                Assert.Equal(Confirm, c.Ask("confirm|1|2", 1)[0]);
                c.WaitFor(1, "3|Idle|0");
                c.WaitFor(2, "3|Idle|0");
            }
        }

        [Fact]
        public void HelpQuitUnknownAndEmptyLine()
        {
            using (IqsClient c = new IqsClient())
            {
                // A bare CRLF gets no reply, which is checked by seeing no bytes arrive within a
                // second.
                c.Send("");
                Thread.Sleep(1000);
                Assert.Equal(0, c.Available);
                c.Send("", "\n"); // ein einzelnes Byte wird gemeldet, danach liest IQS weiter
                Assert.Equal(Unbekannt, c.ReadLine());

                // help answers with exactly 11 lines. "status" is not a known command, and after
                // quit the server closes the socket, so ReadLine returns null.
                string[] hilfe = c.Ask("help", 11);
                Assert.All(hilfe, zeile => Assert.StartsWith("250|", zeile));
                Assert.Equal("250|For details about a command type 'help|<command>'", hilfe[10]);
                Assert.Equal(Unbekannt, c.Ask("status", 1)[0]);
                Assert.Equal("221|Closing Connection", c.Ask("quit", 1)[0]);
                Assert.Null(c.ReadLine());
            }
        }
    }
}
