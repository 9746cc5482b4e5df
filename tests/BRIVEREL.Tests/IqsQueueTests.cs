/*
 * Unit tests of IqsQueue's lane rules. The sixth add argument picks the lane (0 low, 1 fifo, 2
 * high). The first job added becomes the active one, and del activates the next job from high,
 * then fifo, then low.
 */
using BRIVEREL;
using Xunit;

namespace BRIVEREL.Tests
{
    public class IqsQueueTests
    {
        [Fact]
        public void LanesDrainHighThenFifoThenLow()
        {
            IqsQueue q = new IqsQueue();
            q.del(); // vor dem ersten Auftrag gibt es nichts zu löschen
            q.add(10, 1, 1, 1, "low", 0, 0);
            q.add(20, 1, 1, 1, "fifo", 1, 0);
            Assert.Equal(10, q.Gondel); // erster Auftrag bleibt aktiv
            q.add(30, 1, 1, 1, "high", 2, 0);
            Assert.Equal(10, q.Gondel); // ein späterer High-Auftrag verdrängt ihn nicht
            // Deleting the active low job 10 activates 30 from the high lane ahead of 20 from
            // fifo, although 20 was added first.
            q.del();
            Assert.Equal(30, q.Gondel);
            q.del();
            Assert.Equal(20, q.Gondel);
            q.del();
            Assert.Equal(0, q.Anzahl);
            Assert.Equal(0, q.Gondel);
        }

        [Fact]
        public void AddDropsSecondPendingGondelZeroAndPrioAboveTwo()
        {
            IqsQueue q = new IqsQueue();
            // With gondel 0 and last argument 1, a lane accepts only one pending job. "a" enters
            // fifo and becomes active, "b" is dropped, "c" enters high, and "d" is dropped for
            // prio 3, which leaves 2 jobs.
            q.add(0, 1, 1, 1, "a", 1, 1);
            q.add(0, 1, 1, 1, "b", 1, 1);
            q.add(0, 1, 1, 1, "c", 2, 1);
            q.add(5, 1, 1, 1, "d", 3, 0);
            Assert.Equal(2, q.Anzahl);
            Assert.Equal(1, q.AnzahlFifo);
            Assert.Equal(1, q.AnzahlHigh);

            // Ist der aktive Leerlastauftrag erledigt, nimmt seine Spur wieder einen an.
            q.add(6, 1, 1, 1, "e", 1, 0);
            q.del();
            // "e" already waits in fifo, and deleting the active "a" lets "f" into fifo as well,
            // giving 2.
            q.add(0, 1, 1, 1, "f", 1, 1);
            Assert.Equal(2, q.AnzahlFifo);
        }

        [Fact]
        public void DelallKeepsOnlyActiveJobAndQueueStringListsItFirst()
        {
            IqsQueue q = new IqsQueue();
            q.add(7, 2, 1, 1, "first", 1, 0);
            q.add(8, 1, 1, 1, "second", 2, 0);
            q.add(9, 1, 1, 1, "third", 0, 0);
            string[] liste = q.QueueString;
            Assert.Equal(3, liste.Length);
            Assert.StartsWith("c7 w1 d1 @t2 1 ", liste[0]);
            Assert.EndsWith("* first *", liste[0]);
            Assert.StartsWith("c8 ", liste[1]);
            Assert.StartsWith("c9 ", liste[2]);

            // delall removes the waiting jobs 8 and 9 but keeps the active job 7.
            q.delall();
            Assert.Equal(1, q.Anzahl);
            Assert.Equal(7, q.Gondel);
            Assert.Equal("first", q.Text);

            // Ein aktiver Leerlastauftrag bleibt, und die geleerten Spuren nehmen wieder einen an.
            IqsQueue leer = new IqsQueue();
            leer.add(0, 1, 1, 1, "aktiv", 1, 1);
            leer.add(0, 1, 1, 1, "unten", 0, 1);
            leer.delall();
            Assert.Equal(1, leer.Anzahl);
            Assert.Equal("aktiv", leer.Text);
            leer.add(0, 1, 1, 1, "neu", 0, 1);
            Assert.Equal(1, leer.AnzahlLow);
        }
    }
}
