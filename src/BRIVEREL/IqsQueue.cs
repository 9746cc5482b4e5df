/*
 * Keeps weighing jobs in three priority lanes (high, FIFO, low) and exposes one of them as the
 * active job, which the rest of the program reads through the properties and removes with del().
 * add() places a job in the lane that matches its prio byte, then SetNextEntry() picks the head of
 * the highest non-empty lane, but only while no job is active, so a later high-priority job waits
 * until the current one is deleted. The active job stays at the head of its lane until del()
 * dequeues it, which is why the counts include it. Each lane admits at most one pending job with
 * gondel 0 at a time, tracked by a per-lane flag that del(), delall() and SetNextEntry() reset.
 */
using System;
using System.Collections.Generic;

namespace BRIVEREL
{
    public class IqsQueue
    {
        //IQS warteschlange erstellen (FIFO-Warteschlangedatenstruktur)
        Queue<IqsQueueEntry> pendingQueueHigh;
        /// <summary>
        /// Together with the high lane above and the low lane below, each lane keeps arrival order,
        /// and SetNextEntry() drains them high first, then Fifo, then Low.
        /// </summary>
        Queue<IqsQueueEntry> pendingQueueFifo;
        Queue<IqsQueueEntry> pendingQueueLow;

        //IqsQueueEntry zum speichern des befehles welches von der Waage erhalten wurde
        IqsQueueEntry ActiveEntry; //aktueller Eintrag auf welcher das del gemacht wird
        /// <summary>
        /// Holds the active job across delall() while the lanes are emptied, so that it can be
        /// queued again afterwards.
        /// </summary>
        IqsQueueEntry ActiveAfterDel;

        /// <summary>
        /// The lane ActiveEntry was taken from; del() compares it by reference with the three lanes
        /// to know which flag to reset. It is null until the first selection and after delall()
        /// clears it, and SetNextEntry() leaves it pointing at the last lane used when all lanes
        /// are empty.
        /// </summary>
        Queue<IqsQueueEntry> ActiveEntryQueue;

        /// <summary>
        /// True while the high lane holds a job with gondel 0; add() then drops further such jobs
        /// for that lane, and the Fifo and Low flags below work the same way.
        /// </summary>
        bool bPendingHighRestore = false;
        bool bPendingFifoRestore = false;
        bool bPendingLowRestore = false;

        /// <summary>
        /// Only the lanes are created here; ActiveEntry and ActiveEntryQueue stay null until add()
        /// selects a job.
        /// </summary>
        public IqsQueue()
        {
            // Queue erstellen
            pendingQueueHigh = new Queue<IqsQueueEntry>();
            pendingQueueFifo = new Queue<IqsQueueEntry>();
            pendingQueueLow = new Queue<IqsQueueEntry>();
        }

        #region public extern


        /// <summary>
        /// The values match the prio byte passed to add(); a prio outside 0 to 2 matches no case
        /// there, and the job is not queued.
        /// </summary>
        public enum EnumPrio : byte
        {
            LOW = 0,
            FIFO = 1,
            HIGH = 2
        }

        public enum EnumVorgangsArt : byte
        {
            Normal = 0,
            Restore = 1
        }

        /// <summary>
        /// Includes the active job, because it remains at the head of its lane until del() removes
        /// it.
        /// </summary>
        public int Anzahl
        {
            get { return pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count; }
        }

        public int AnzahlHigh
        {
            get { return pendingQueueHigh.Count; }
        }
        public int AnzahlFifo
        {
            get { return pendingQueueFifo.Count; }
        }
        public int AnzahlLow
        {
            get { return pendingQueueLow.Count; }
        }

        /// <summary>
        /// This getter and the ones after it read the active job and fall back to 0, an empty
        /// string or, for Zeit, the current time when no job is active.
        /// </summary>
        public ushort Gondel
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.gondel;
                else
                    return 0;
            }
        }

        public byte Terminal
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.terminal;
                else
                    return 0;
            }
        }

        public byte Breite
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.breite;
                else
                    return 0;
            }
        }

        public byte Tiefe
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.tiefe;
                else
                    return 0;
            }
        }

        public string Text
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.text;
                else
                    return "";
            }
        }

        public byte Prio
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.prio;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Without an active job this yields the time of the call, not a stored timestamp.
        /// </summary>
        public DateTime Zeit
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.time;
                else
                    return DateTime.Now;
            }
        }

        public byte VorgangsArt
        {
            get
            {
                if (ActiveEntry != null)
                    return ActiveEntry.vorgang;
                else
                    return 0;
            }
        }


        public String[] QueueString
        {
            get
            {
                string[] Liste;
                string s = "";
                // Sized to the total count, which already includes the active job, so the active
                // line plus the other entries fill it.
                Liste = new string[pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count];
                try
                {                    
                    int n = 0;
                    // The active job is written only when some lane is non-empty; with every lane
                    // empty the array has length 0.
                    if (ActiveEntry != null && (pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count) > 0)
                    {
                        s = "";
                        s = s + "c" + ActiveEntry.gondel;
                        s = s + " w" + ActiveEntry.breite;
                        s = s + " d" + ActiveEntry.tiefe;
                        s = s + " @t" + ActiveEntry.terminal;
                        s = s + " " + ActiveEntry.prio;
                        s = s + " " + ActiveEntry.time.ToString();
                        s = s + " * " + ActiveEntry.text + " *";                        
                        Liste[n] = s;
                        n++;
                    }

                    // Example: Fifo holds A and B, Low holds C, and A is active. A goes to slot 0,
                    // the Fifo loop skips A and writes B to slot 1, and the Low loop writes C to
                    // slot 2.
                    foreach (IqsQueueEntry entry in pendingQueueHigh)
                    {
                        if (entry != ActiveEntry && (pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count) >= n)
                        {
                            s = "";
                            s = s + "c" + entry.gondel;
                            s = s + " w" + entry.breite;
                            s = s + " d" + entry.tiefe;
                            s = s + " @t" + entry.terminal;
                            s = s + " " + entry.prio;
                            s = s + " " + entry.time.ToString();
                            s = s + " * " + entry.text + " *";
                            Liste[n] = s;
                            n++;
                        }
                    }                    

                    foreach (IqsQueueEntry entry in pendingQueueFifo)
                    {
                        if (entry != ActiveEntry && (pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count) >= n)
                        {
                            s = "";
                            s = s + "c" + entry.gondel;
                            s = s + " w" + entry.breite;
                            s = s + " d" + entry.tiefe;
                            s = s + " @t" + entry.terminal;
                            s = s + " " + entry.prio;
                            s = s + " " + entry.time.ToString();
                            s = s + " * " + entry.text + " *";
                            Liste[n] = s;
                            n++;
                        }
                    }                    

                    foreach (IqsQueueEntry entry in pendingQueueLow)
                    {
                        if (entry != ActiveEntry && (pendingQueueHigh.Count + pendingQueueFifo.Count + pendingQueueLow.Count) >= n)
                        {
                            s = "";
                            s = s + "c" + entry.gondel;
                            s = s + " w" + entry.breite;
                            s = s + " d" + entry.tiefe;
                            s = s + " @t" + entry.terminal;
                            s = s + " " + entry.prio;
                            s = s + " " + entry.time.ToString();
                            s = s + " * " + entry.text + " *";
                            Liste[n] = s;
                            n++;
                        }
                    }

                    return Liste;
                }
                catch
                {
                    // On any exception during formatting, the partly filled array is returned with
                    // its first slot set to the empty string.
                    Liste[0] = "";
                    return Liste;
                }

            }
        }



        /// <summary>
        /// Funktion add() : zum hinzufügen von Wägungen in die Waagen FIFO-Liste
        /// </summary>
        /// <param name="gondel">Kranbahn-Gondel in welcher sich die Last befindet</param>
        /// <param name="terminal">Waagenterminal an welcher die Wägung stattfindet</param>
        /// <param name="breite">Lastdimension in der Breite</param>
        /// <param name="tiefe">Lastdimension in der Tiefe</param>
        /// <param name="text">Text in Wägeliste</param>
        /// <param name="prio">Priorität 0 = immer auf letztem Platz / 1 = fifo / 2 = immer auf erstem Platz</param>
        /// <param name="vorgang">Vorgangsart (normal, restore)</param>
        /// <returns>immer true</returns>
        public bool add(ushort gondel, byte terminal, byte breite, byte tiefe, string text, byte prio, byte vorgang)
        {

            // The timestamp is taken here, so Zeit reports when the job was queued.
            IqsQueueEntry entry = new IqsQueueEntry(gondel, terminal, breite, tiefe, text, prio, DateTime.Now, vorgang);

            // A job with gondel 0 is accepted only if its lane has none pending. The first one
            // sets the lane's flag, and a second one is dropped while the method still returns
            // true. Example: two calls with gondel 0 and prio 2 leave one entry in the high lane.
            switch (prio)
            {
                case (byte)EnumPrio.HIGH:
                    if (gondel==0 && bPendingHighRestore)
                        break; //kein luftlastsatz erstellen da bereits ein Restore pending ist
                    if (gondel == 0)
                        bPendingHighRestore = true;
                    pendingQueueHigh.Enqueue(entry);
                    break;
                case (byte)EnumPrio.FIFO:
                    if (gondel == 0 && bPendingFifoRestore)
                        break; //kein luftlastsatz erstellen da bereits ein Restore pending ist
                    if (gondel == 0)
                        bPendingFifoRestore = true;                    
                    pendingQueueFifo.Enqueue(entry);
                    break;
                case (byte)EnumPrio.LOW:
                    if (gondel == 0 && bPendingLowRestore)
                        break; //kein luftlastsatz erstellen da bereits ein Restore pending ist
                    if (gondel == 0)
                        bPendingLowRestore = true;
                    pendingQueueLow.Enqueue(entry);
                    break;
            }
            // Runs even when nothing was queued, and changes nothing if a job is already active.
            SetNextEntry();
            return true;
        }


        /// <summary>
        /// Suche nach der nächsten Gondel Auf welcher das Del aufgerufen wird
        /// </summary>
        private void SetNextEntry()
        {
            // An active job is never replaced here, so a newly added high-priority job waits until
            // del() releases the current one.
            if (ActiveEntry == null)
            {
                if (pendingQueueHigh.Count > 0)
                {
                    ActiveEntry = pendingQueueHigh.Peek();
                    ActiveEntryQueue = pendingQueueHigh;
                }
                else
                {
                    // An empty lane holds no pending empty-load job.
                    bPendingHighRestore = false;
                    if (pendingQueueFifo.Count > 0)
                    {
                        ActiveEntry = pendingQueueFifo.Peek();
                        ActiveEntryQueue = pendingQueueFifo;
                    }
                    else
                    {
                        bPendingFifoRestore = false;
                        if (pendingQueueLow.Count > 0)
                        {
                            ActiveEntry = pendingQueueLow.Peek();
                            ActiveEntryQueue = pendingQueueLow;
                        }
                        else
                        {
                            // Reaching this point means every lane is empty, so all three flags
                            // are now reset and ActiveEntry stays null.
                            bPendingLowRestore = false;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Methode del() - zum löschen der aktiven Wägung in der Waagen FIFO-Liste
        /// </summary>
        public void del()
        {
            // Before the first add() there is no lane to remove from.
            if (ActiveEntryQueue != null && ActiveEntryQueue.Count > 0)
            {
                // Removes only when the active job is still the head of its lane, compared by
                // reference. If ActiveEntry is null, nothing is dequeued and the call just selects
                // the next job.
                if (ActiveEntry == ActiveEntryQueue.Peek())
                {
                    ActiveEntryQueue.Dequeue();
                    // The lane's one pending empty-load job is done, so it may take a new one.
                    if (ActiveEntry.gondel == 0)
                    {
                        if (ActiveEntryQueue == pendingQueueHigh)
                            bPendingHighRestore = false;
                        if (ActiveEntryQueue == pendingQueueFifo)
                            bPendingFifoRestore = false;
                        if (ActiveEntryQueue == pendingQueueLow)
                            bPendingLowRestore = false;
                    }
                }
            }            
            
            // Cleared before SetNextEntry(), which selects only when ActiveEntry is null; without
            // this the same job would stay active.
            ActiveEntry = null;
            SetNextEntry();
        }

        /// <summary>
        /// Methode delall() - zum löschen der aktiven Einträge in der Waagen FIFO-Liste auf dem Terminal für die Waage
        /// </summary>
        public void delall()
        {
            // Without an active job the lanes are left untouched.
            if (ActiveEntry != null)
            {
                ActiveAfterDel = ActiveEntry;
                // Each loop dequeues once per element of a snapshot taken by ToArray(), which
                // empties the lane without enumerating the queue while it changes.
                foreach (IqsQueueEntry Item in pendingQueueHigh.ToArray())
                {
                    pendingQueueHigh.Dequeue();
                }
                foreach (IqsQueueEntry Item in pendingQueueFifo.ToArray())
                {
                    pendingQueueFifo.Dequeue();
                }
                foreach (IqsQueueEntry Item in pendingQueueLow.ToArray())
                {
                    pendingQueueLow.Dequeue();
                }

                
                
                ActiveEntry = null;
                // Reset so that SetNextEntry(), called from add(), picks a lane afresh. Because
                // the flags are cleared next, a re-queued job with gondel 0 sets its lane's flag
                // again.
                ActiveEntryQueue = null;
                // The lanes are empty, so no empty-load job is pending in any of them.
                bPendingHighRestore = bPendingFifoRestore = bPendingLowRestore = false;

                // Re-queues the active job as a new entry with a fresh timestamp.
                add(ActiveAfterDel.gondel, ActiveAfterDel.terminal, ActiveAfterDel.breite, ActiveAfterDel.tiefe, ActiveAfterDel.text, ActiveAfterDel.prio, ActiveAfterDel.vorgang);
            }
        }

        #endregion
        #region subclass

        /// <summary>
        /// subclass IqsQueueEntry is for storing the queing data on the queue
        /// </summary>
        public class IqsQueueEntry
        {
            /// <summary>
            /// A gondel of 0 marks the empty-load job that each lane admits once at a time.
            /// </summary>
            public ushort gondel;   //Nummer der Gondel
            public byte terminal;   //Nummer des Terminals
            public byte breite;     //breite des Transportgutes
            public byte tiefe;      //tiefe des Transportgutes
            public string text;     //Text in der Warteschlange
            /// <summary>
            /// Also chooses the lane in add(), so it equals the EnumPrio value of the lane the
            /// entry sits in.
            /// </summary>
            public byte prio;       //Priorität von 0 (leiste unten) bis 2 (liste oben)
            public DateTime time;   //Zeitstempel wann der Wiegevorgang gestartet wurde
            public byte vorgang;    //Vorgangsart (normal, restore)

            /// <summary>
            /// Stores every value as given; add() passes DateTime.Now as Time.
            /// </summary>
            public IqsQueueEntry(ushort Gondel, byte Terminal, byte Breite, byte Tiefe, string Text, byte Prio, DateTime Time, byte Vorgang)
            {
                gondel = Gondel;
                terminal = Terminal;
                breite = Breite;
                tiefe = Tiefe;
                text = Text;                
                prio = Prio;
                time = Time;
                vorgang = Vorgang;
            }
        }


        #endregion subclass



    }
}
