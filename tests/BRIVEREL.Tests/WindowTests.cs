using System;
using Xunit;

namespace BRIVEREL.Tests
{
    [Collection("IQS")]
    public class WindowTests
    {
        /// <summary>Klickt das Steuerelement mit diesem Text; Mono benennt das X-Fenster danach.</summary>
        static void Klick(string text)
        {
            string[] fenster = IqsFixture.Fenster("^" + text + "$");
            // Die Gruppe "Manual Add" trägt den Text ihres Buttons; dessen Fenster entsteht nach ihr.
            IqsFixture.Xdotool("mousemove --window " + fenster[fenster.Length - 1] + " 5 5 click 1");
        }

        static void ButtonQueuesJobOnMachineOne(IqsClient c, string button)
        {
            Klick(button);
            c.WaitFor(1, "15|WaitConfirm|1");
            Assert.EndsWith("* Manueller Testlauf ! *", c.Ask("showqueue", 4)[1]);
            c.Ask("confirm|1|1", 1);
            c.WaitFor(1, "3|Idle|0");
        }

        [Fact]
        public void ButtonsQueueJobsLogTcpCopyTheLogAndHideTheWindow()
        {
            using (IqsClient c = new IqsClient())
            {
                // Schließen, in der Rückfrage abbrechen: das Fenster bleibt und seine Buttons wirken
                IqsFixture.Schliessen(IqsFixture.Fenster("^IQS[0-9]")[0]);
                IqsFixture.Xdotool("search --sync --onlyvisible --name \"^Shutdown IQS$\"");
                Klick("Cancel");
                ButtonQueuesJobOnMachineOne(c, "Manual Add");
                ButtonQueuesJobOnMachineOne(c, "Manual Restore");

                // Reiter "Log" über der Seite "Queue" wählen, dann TCP-Log einschalten.
                string queue = IqsFixture.Fenster("^Queue$")[0];
                IqsFixture.Xdotool("mousemove --window " + queue + " 70 0 mousemove_relative -- 0 -10 click 1");
                c.Ask("mstat|1|2", 4);
                System.Threading.Thread.Sleep(2000); // Mono zeigt die Seite mit dem langen Log erst nach einer Weile, ein Klick davor geht verloren
                Klick("TCP");
                c.Ask("mstat|1|1", 4);
                Klick("Copy log");
                string log = IqsFixture.Ausfuehren("xclip", "-o -selection clipboard");
                Assert.Contains("TCP: Listener received: 'mstat|1|1'", log);
                Assert.DoesNotContain("'mstat|1|2'", log);

                Assert.NotEmpty(IqsFixture.Fenster("^IQS[0-9]"));
                Klick("Hide to Tray");
                Assert.Empty(IqsFixture.Fenster("^IQS[0-9]"));
            }
        }
    }
}
