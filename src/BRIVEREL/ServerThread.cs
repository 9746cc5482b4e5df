/*
 * Serves one TCP client on its own thread: the constructor starts Run, which waits until a
 * LineReceived handler is attached and then starts an asynchronous read. Each completed read goes
 * to StreamReceiver, which turns the bytes into ASCII text, removes a trailing CR-LF, raises
 * LineReceived and starts the next read, so only one read is pending at a time. A zero-byte read
 * sets stop, which makes Run close the client and clear running.
 */
using System;
using System.Text;

namespace BRIVEREL
{
    using System;
    using System.Threading;
    using System.Net.Sockets;
    using System.Text;

    public class ServerThread
    {
        /// <summary>
        /// One read returns at most 255 bytes. A longer line therefore reaches LineReceived in
        /// several pieces, and one read may hold more than one line.
        /// </summary>
        const int READ_BUFFER_SIZE = 255;
        public event LineReceive LineReceived;

        public bool stop = false; // stop == false thì tiếp tục chạy thread
        public bool running = false;
        // Client
        private TcpClient client = null;
        // Buffer for reading data
        private Byte[] readBuffer = new Byte[READ_BUFFER_SIZE];
        /// <summary>
        /// Set once the first BeginRead is issued and never cleared. Run starts reading only once;
        /// StreamReceiver starts every later read.
        /// </summary>
        public bool async = false;

        // Constructor
        public ServerThread(TcpClient client)
        {
            this.client = client;
            new Thread(new ThreadStart(Run)).Start();
        }
        public void Run()
        {
            running = true;
            Boolean alive = true;
            while (alive)
            {
                try
                {
                    System.IO.Stream stream = client.GetStream();
                    // Loops only while a handler is attached; without one, Run checks again every
                    // 50 ms.
                    while (LineReceived != null && !async)
                    {
                        try
                        {
                            client.GetStream().BeginRead(readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(StreamReceiver), null);
                            async = true;
                        }
                        catch (Exception ex)
                        {
                            LineReceived(this, "Client Error in 'ServerThread' while 'new AsycCallback' " + ex.Message);
                            stop = true; // the connection cannot be read, so it is closed
                            break;
                        }
                    }
                    alive = !stop;
                    Thread.Sleep(50);

                }
                catch (Exception)
                {
                    alive = false;
                }
            }
            client.Close();
            running = false;
        }

        /// <summary>
        /// Appends CR-LF and writes under the same stream lock used around EndRead and BeginRead.
        /// Any failure is ignored, so the caller is not told whether the line was sent.
        /// </summary>
        public void SendData(String Data)
        {
            try
            {
                lock (client.GetStream())
                {
                    System.IO.StreamWriter stream = new System.IO.StreamWriter(client.GetStream());
                    stream.Write(Data + "\r\n");
                    stream.Flush();
                }
            }
            catch
            {
            }
        }

        void StreamReceiver(IAsyncResult ar)
        {
            int readBytes = 0;
            string allReadData = "";
            // Returns without starting another read, so receiving ends for this client.
            if (!client.Connected)
            {
                return;
            }
            try
            {
                lock (client.GetStream())
                {
                    readBytes = client.GetStream().EndRead(ar);
                }
            }
            catch (Exception e)
            {
                LineReceived(this, "Client Error in 'StreamReceiver' while 'EndRead' " + e.Message);
            }
            // readBytes is still 0 when EndRead threw, so a read error is also handled as a
            // disconnect.
            if (readBytes == 0)
            {
                stop = true;
                LineReceived(this, "Client Disconnect");
                return;
            }
            // A one-byte read cannot hold CR-LF. It is reported and dropped, and reading goes on.
            if (readBytes < 2)
            {
                LineReceived(this, "Client Error in 'StreamReceiver' no 0Dh-0ah (CR-LF) after the command");
            }
            else
            {
                // We have some data in the Buffer
                // Convert him to a string
                allReadData = System.Text.Encoding.ASCII.GetString(readBuffer, 0, readBytes);
 
                // Only a CR-LF at the very end is removed: "GO\r\n" becomes "GO".
                if (allReadData.Substring(allReadData.Length-2, 2).Contains("\r\n"))
                {
                    allReadData = allReadData.Substring(0, allReadData.Length - 2);
                }

                LineReceived(this, allReadData);
            }

            // Start Read again
            try
            {
                lock (client.GetStream())
                {
                    client.GetStream().BeginRead(readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(StreamReceiver), null);
                }
            }
            catch (Exception e)
            {
                LineReceived(this, "Client Error in 'StreamReceiver' while 'new AsyncCallback' " + e.Message);
            }
        }
    }
}
