/*
 * Builds and parses framed packets for a byte protocol sent over a serial port. SendePaket holds
 * header fields and a payload, usually filled by one of its Generiere methods, and SendPaket then
 * computes the checksum with CalcCrc and writes the frame. EmpfangePaket.ParseBytes checks a
 * received buffer against the same layout and the same checksum, and reports the result as an
 * EnumPaketFrame value. A frame is SOH (1), sender address, receiver address, packet number,
 * packet type, payload length low and high, the payload, checksum low and high, then EOT (4). Both
 * classes can render a packet as a short summary line or as hex bytes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;

namespace BRIVEREL
{
    public class Net2
    {
        /// <summary>
        /// Values of the packet type byte, the fifth byte of a frame. SendePaket stores the type as
        /// a raw byte and EmpfangePaket casts the received byte to this enum, so a value not listed
        /// here still parses and prints as its number.
        /// </summary>
        public enum EnumPakettyp : byte
        {
            NET2_CMD_ACK = 0x06,
            NET2_CMD_Sequence = 0x11,
            NET2_CMD_Nak = 0x15,
            NET2_CMD_Cancel = 0x18,
            NET2_CMD_StartStatus = 0x40,
            NET2_CMD_StopStatus = 0x41,
            NET2_CMD_Booting = 0x42,
            NET2_CMD_BootingEnd = 0x43,
            NET2_CMD_ProgrammingStandby = 0x44,
            NET2_CMD_ProgrammingEnd = 0x45,

            NET2_CMD_Key2 = 0x46,
            NET2_CMD_CarPosConfirm = 0x47,
            NET2_CMD_CarPosConfirmed = 0x48,
            NET2_CMD_LiftPosConfirm = 0x49,
            NET2_CMD_LiftPosConfirmed = 0x4A,

            NET2_CMD_OK = 0x50,
            NET2_CMD_Error = 0x51,
            NET2_CMD_ReqLogin = 0x52,
            NET2_CMD_Login = 0x53,
            NET2_CMD_ReqMenu = 0x54,
            NET2_CMD_Menu = 0x55,
            NET2_CMD_Key = 0x56,
            NET2_CMD_ReqStatus = 0x57,
            NET2_CMD_Status = 0x58,
            NET2_CMD_ReqArticles = 0x59,
            NET2_CMD_Articles = 0x5a,
            NET2_CMD_Programming = 0x5b,
            NET2_CMD_End = 0x5c,
            NET2_CMD_Logout = 0x5d,
            NET2_CMD_ReqID = 0x5e,
            NET2_CMD_ID = 0x5f,

            NET2_CMD_ArtikelGefunden = 0x61,
            NET2_CMD_Auslagern = 0x62,
            NET2_CMD_Einlagern = 0x63,
            NET2_CMD_ArtikelNichtGefunden = 0x64,
            NET2_CMD_LagernStarten = 0x65,
            NET2_CMD_LagernStoppen = 0x66,
            NET2_CMD_CarPos = 0x67,
            NET2_CMD_CarPosDone = 0x68,
            NET2_CMD_FehlerStatus = 0x69,
            NET2_CMD_StartFehlerStatus = 0x6a,
            NET2_CMD_StoppFehlerStatus = 0x6b,
            NET2_CMD_ReqLiftConfig = 0x6c,
            NET2_CMD_LiftConfig = 0x6d,
            NET2_CMD_LiftPos = 0x6e,
            NET2_CMD_LiftPosDone = 0x6f,

            NET2_CMD_T_PC = 0x70,
            NET2_CMD_Stream = 0x71,

        }

        /// <summary>
        /// Byte-sized status codes, grouped in the ranges 0 to 6, 100 to 110 and 200 to 202.
        /// </summary>
        public enum PosDoneStatus : byte
        {
            OK = 0,
            Moving = 1,
            SrcEmpty = 2,
            DstNotEmptyP = 3,
            SrcNotExistP = 4,
            DstNotExist = 5,
            ToHighLoad = 6,
            TimeOutS7 = 100,
            UserAbortS7 = 101,
            TermDeactivated = 102,
            OtherTermActivated = 103,
            TermOtherState = 104,
            ScrNotExist = 105,
            ScrNotExistL = 106,
            ScrEmpty = 107,
            DstNotEmptyL = 108,
            TermNuNotValid = 109,
            NotAllowed = 110,
            TimeOutLPosDone = 200,
            UserAbortTerm = 201,
            TermAbort = 202,
        };

        /// <summary>
        /// Bytes a frame adds around its payload: seven header bytes, two checksum bytes and the
        /// EOT byte. An empty payload therefore gives a 10-byte frame.
        /// </summary>
        public const int PaketFrameByteCount = 10;
        /// <summary>
        /// Outcome of EmpfangePaket.ParseBytes. The checks run in this order: start byte, enough
        /// bytes, end byte, checksum.
        /// </summary>
        public enum EnumPaketFrame : byte
        {
            OK,
            NoSOH,
            ToShort,
            NoEOT,
            CrcFail
        }

        /// <summary>
        /// Weighted-sum checksum over the payload only, not the header. Each byte is multiplied by
        /// a weight that starts at 6 and grows by 7, and the sum is kept modulo 65536. For payload
        /// {1, 2}: 1*6 = 6, the weight becomes 13, and 6 + 2*13 = 32, so the result is 32. An empty
        /// payload gives 0. Intermediate values stay far below the int range.
        /// </summary>
        public static ushort CalcCrc(byte[] data)
        {
            int crc = 0;
            int Weight = 6;
            foreach (byte B in data)
            {
                crc = (crc + B * Weight) % 65536;
                Weight = (Weight + 7) % 65536;
            }
            return (ushort)crc;
        }

        public Net2()
        {

        }

        /// <summary>
        /// Outgoing packet with default sender 99, receiver 1 and packet number 0. A Generiere
        /// method sets the type and payload; apart from the ACK builder it leaves the packet number
        /// and addresses unchanged, so an object reused for several sends keeps those fields.
        /// </summary>
        public class SendePaket
        {
            private byte startByte = 1;
            private byte senderAdr = 99;
            private byte empfaengerAdr = 1;
            private byte paketNr = 0;
            private byte paketTyp;
            private byte nutzDatenLaengeLow;
            private byte nutzDatenLaengeHigh;
            /// <summary>
            /// Stays null until NutzDatenLaenge is set or NutzDaten is assigned, and SendPaket and
            /// HexLogPaket need it non-null.
            /// </summary>
            private byte[] nutzDaten;
            private byte nutzDatenCrcLow;
            private byte nutzDatenCrcHigh;
            private byte stopByte = 4; 

            public SendePaket()
            {

            }

            public byte SenderAdr
            {
                get { return this.senderAdr; }
                set { this.senderAdr = value; }
            }

            public byte EmpfaengerAdr
            {
                get { return this.empfaengerAdr; }
                set { this.empfaengerAdr = value; }
            }

            public byte PaketNummer
            {
                get { return this.paketNr; }
                set { this.paketNr = value; }
            }

            public byte PaketTyp
            {
                get { return this.paketTyp; }
                set { this.paketTyp = value; }
            }

            /// <summary>
            /// Assigning this replaces the array but not the two length bytes. SendPaket sizes its
            /// buffer from the length bytes and copies the whole array, so the two must match.
            /// </summary>
            public byte[] NutzDaten
            {
                get { return this.nutzDaten; }
                set { this.nutzDaten = value; }
            }

            /// <summary>
            /// Little-endian 16-bit length: 300 is stored as low 44 (0x2C) and high 1. Setting it
            /// also replaces the payload with a new zero-filled array of that size. That is why
            /// each Generiere method sets the length before it writes payload bytes.
            /// </summary>
            public UInt16 NutzDatenLaenge
            {
                get { return (ushort)(this.nutzDatenLaengeLow + this.nutzDatenLaengeHigh * 256); }
                set
                {
                    this.nutzDatenLaengeLow = (byte)(value & 0x00ff);
                    this.nutzDatenLaengeHigh = (byte)((value & 0xff00) / 256);
                    this.nutzDaten = new byte[value];
                }
            }



            /// <summary>
            /// Rebuilds the frame from the current fields on each call and writes it to the port.
            /// The checksum is recomputed here, so payload changes made after a Generiere method
            /// are still covered.
            /// </summary>
            public void SendPaket(SerialPort SerialPort)
            {
                UInt16 u16Crc = Net2.CalcCrc(nutzDaten);
                this.nutzDatenCrcLow = (byte)(u16Crc & 0x00ff);
                this.nutzDatenCrcHigh = (byte)((u16Crc & 0xff00) / 256);

                // Frame size is the payload length plus the 10 framing bytes. The last index,
                // written after the payload loop, holds the EOT byte.
                byte[] bytBuffer = new byte[this.NutzDatenLaenge + PaketFrameByteCount];

                int iCnt = 0;

                bytBuffer[iCnt++] = this.startByte;
                bytBuffer[iCnt++] = this.senderAdr;
                bytBuffer[iCnt++] = this.empfaengerAdr;
                bytBuffer[iCnt++] = this.paketNr;
                bytBuffer[iCnt++] = this.paketTyp;
                bytBuffer[iCnt++] = this.nutzDatenLaengeLow;
                bytBuffer[iCnt++] = this.nutzDatenLaengeHigh;
                foreach (byte B in this.nutzDaten)
                {
                    bytBuffer[iCnt++] = B;
                }
                bytBuffer[iCnt++] = this.nutzDatenCrcLow;
                bytBuffer[iCnt++] = this.nutzDatenCrcHigh;
                bytBuffer[iCnt] = this.stopByte;

                bool blnSend = false;
                int iSent = 0;

                // Up to 100 attempts. A write that throws is counted and retried, and after the
                // hundredth failure the method returns without an error reaching the caller.
                while ((blnSend == false) && (iSent < 100))
                {
                    // If earlier output is still queued, waits 20 ms once before writing; it does
                    // not wait until the queue is empty.
                    if (SerialPort.BytesToWrite > 0)
                    {
                        Thread.Sleep(20);
                    }
                    try
                    {
                        // Always the whole frame, from its first byte.
                        SerialPort.Write(bytBuffer, 0, bytBuffer.GetLength(0));
                        blnSend = true;
                    }
                    catch
                    {
                        blnSend = false;
                        iSent++;
                    }
                }
            }

            /// <summary>
            /// Addresses and packet number are padded to three digits, so 99 prints as 099. The
            /// type byte is cast to EnumPakettyp so that known values print by name.
            /// </summary>
            public string ShortLogPaket()
            {
                string strZeile;
                strZeile = "TX > from " + this.SenderAdr.ToString("000") + " to " + this.EmpfaengerAdr.ToString("000") + ", PN " + this.PaketNummer.ToString("000")
                    + ", Type " + ((Net2.EnumPakettyp)this.PaketTyp);
                return strZeile;
            }

            /// <summary>
            /// Prints the stored fields as two lowercase hex digits per byte, separated by spaces.
            /// The checksum bytes show the values from the last SendPaket call, or 00 before any
            /// send.
            /// </summary>
            public string HexLogPaket()
            {
                string strZeile = "";

                strZeile += string.Format("{0:x2}", startByte) + " ";
                strZeile += string.Format("{0:x2}", senderAdr) + " ";
                strZeile += string.Format("{0:x2}", empfaengerAdr) + " ";
                strZeile += string.Format("{0:x2}", paketNr) + " ";
                strZeile += string.Format("{0:x2}", paketTyp) + " ";
                strZeile += string.Format("{0:x2}", nutzDatenLaengeLow) + " ";
                strZeile += string.Format("{0:x2}", nutzDatenLaengeHigh) + " ";
                foreach (byte B in nutzDaten)
                {
                    strZeile += string.Format("{0:x2}", B) + " ";
                }
                strZeile += string.Format("{0:x2}", nutzDatenCrcLow) + " ";
                strZeile += string.Format("{0:x2}", nutzDatenCrcHigh) + " ";
                strZeile += string.Format("{0:x2}", stopByte);

                return strZeile;
            }

            /// <summary>
            /// Empty payload. The packet number comes from the argument rather than from the stored
            /// value.
            /// </summary>
            public void Generiere0x06ACK(byte Paketnummer)
            {
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_ACK;
                this.NutzDatenLaenge = 0;
                this.PaketNummer = Paketnummer;
            }

            /// <summary>
            /// The payload is the four-byte prefix shared by the other request builders (terminal
            /// byte 3 and three bytes of 49), then the bytBuffer byte, then each key byte. Three
            /// keys give a length of 5 + 3 = 8.
            /// </summary>
            public void Generiere0x46Key2(byte bytBuffer, byte[] bytarKeys)
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_Key2; //akuelle Kommandonummer
                this.NutzDatenLaenge = (UInt16)(5 + bytarKeys.GetLength(0));
                this.NutzDaten[iCnt++] = 3;     //Terminalnummer
                this.NutzDaten[iCnt++] = 49;    //1
                this.NutzDaten[iCnt++] = 49;    //1
                this.NutzDaten[iCnt++] = 49;    //1
                this.NutzDaten[iCnt++] = bytBuffer;   //Puffer
                foreach (byte B in bytarKeys)
                {
                    this.NutzDaten[iCnt++] = B;         //Puffer
                }
            }

            /// <summary>
            /// The payload is only the four-byte terminal and operator prefix.
            /// </summary>
            public void Generiere0x47CarPosConfirm()
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_CarPosConfirm; //akuelle Kommandonummer
                this.NutzDatenLaenge = 4;
                this.NutzDaten[iCnt++] = 3;     //Terminalnummer
                this.NutzDaten[iCnt++] = 49;    //Operator 1
                this.NutzDaten[iCnt++] = 49;    //Operator 2
                this.NutzDaten[iCnt++] = 49;    //Operator 3
            }

            /// <summary>
            /// Same four-byte payload as Generiere0x47CarPosConfirm, sent with the lift type.
            /// </summary>
            public void Generiere0x49LiftPosConfirm()
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_LiftPosConfirm; //akuelle Kommandonummer
                this.NutzDatenLaenge = 4;
                this.NutzDaten[iCnt++] = 3;     //Terminalnummer
                this.NutzDaten[iCnt++] = 49;    //Operator 1
                this.NutzDaten[iCnt++] = 49;    //Operator 2
                this.NutzDaten[iCnt++] = 49;    //Operator 3
            }

            /// <summary>
            /// Same four-byte prefix payload, sent with the status request type.
            /// </summary>
            public void Generiere0x57ReqStatus()
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_ReqStatus; //akuelle Kommandonummer
                this.NutzDatenLaenge = 4;
                this.NutzDaten[iCnt++] = 3;     //Terminalnummer
                this.NutzDaten[iCnt++] = 49;    //Operator 1
                this.NutzDaten[iCnt++] = 49;    //Operator 2
                this.NutzDaten[iCnt++] = 49;    //Operator 3

            }
            /// <summary>
            /// Empty payload, so the frame is exactly the 10 framing bytes and its checksum is 0.
            /// </summary>
            public void Generiere0x5eReqID()
            {
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_ReqID; //akuelle Kommandonummer
                this.NutzDatenLaenge = 0;
            }

            /// <summary>
            /// Payload layout: four-byte prefix, gondel as little-endian 16 bits, breite, tiefe,
            /// terminal, text length, the text, flag byte 0x07 and eight zero bytes, giving 19 +
            /// text length bytes. With text "AB" the length is 21, the text sits at offsets 10 and
            /// 11, the flag at 12 and the zeros at 13 to 20.
            /// </summary>
            public void Generiere0x67CarPos(ushort gondel, byte breite, byte tiefe, byte terminal, string text)
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_CarPos; //akuelle Kommandonummer
                this.NutzDatenLaenge = (UInt16)(19 + text.Length);
                this.NutzDaten[iCnt++] = 3;                              //Terminalnummer
                this.NutzDaten[iCnt++] = 49;                             //Operator 1
                this.NutzDaten[iCnt++] = 49;                             //Operator 2
                this.NutzDaten[iCnt++] = 49;                             //Operator 3
                // Gondel 0x0102 is written as 0x02 then 0x01; dividing the masked high byte by 256
                // is the same as shifting right by 8.
                this.NutzDaten[iCnt++] = (byte)(gondel & 0x00ff);              //Gondel low
                this.NutzDaten[iCnt++] = (byte)((gondel & 0xff00) / 256);      //Gondel high
                this.NutzDaten[iCnt++] = breite;
                this.NutzDaten[iCnt++] = tiefe;
                this.NutzDaten[iCnt++] = terminal;
                this.NutzDaten[iCnt++] = (byte)text.Length;
                // The text starts at payload offset 10, right after the text length byte.
                while (iCnt < 10 + text.Length)
                {
                    // Only the low 8 bits of each UTF-16 character are kept.
                    NutzDaten[iCnt] = (byte)(text[iCnt - 10]);
                    iCnt++;
                }
                this.NutzDaten[iCnt++] = 0x07;          //flags : laden/enlagern
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
            }

            /// <summary>
            /// Payload layout: four-byte prefix, source car little-endian, breite, tiefe,
            /// destination car little-endian, the same breite and tiefe again, options byte,
            /// terminal, text length, the text, four flag bytes and five zero bytes, giving 24 +
            /// text length bytes. For text "AB" the length is 26, the text sits at offsets 15 and
            /// 16, and the flags start at 17.
            /// </summary>
            public void Generiere0x6eLiftPos(ushort SrcCar, ushort DstCar, byte breite, byte tiefe, byte terminal, string text, bool confirm, bool dontmove)
            {
                int iCnt = 0;
                this.PaketTyp = (byte)EnumPakettyp.NET2_CMD_LiftPos; //akuelle Kommandonummer                             
                this.NutzDatenLaenge = (UInt16)(24 + text.Length);
                this.NutzDaten[iCnt++] = 3;                              //Terminalnummer
                this.NutzDaten[iCnt++] = 49;                             //Operator 1
                this.NutzDaten[iCnt++] = 49;                             //Operator 2
                this.NutzDaten[iCnt++] = 49;                             //Operator 3
                this.NutzDaten[iCnt++] = (byte)(SrcCar & 0x00ff);              //src car low
                this.NutzDaten[iCnt++] = (byte)((SrcCar & 0xff00) / 256);      //src car high
                this.NutzDaten[iCnt++] = breite;
                this.NutzDaten[iCnt++] = tiefe;
                this.NutzDaten[iCnt++] = (byte)(DstCar & 0x00ff);              //dst car low
                this.NutzDaten[iCnt++] = (byte)((DstCar & 0xff00) / 256);      //dst car high
                this.NutzDaten[iCnt++] = breite;
                this.NutzDaten[iCnt++] = tiefe;
                // dontmove selects options 0x02 instead of 0x00.
                if (dontmove == false)
                {
                    this.NutzDaten[iCnt++] = 0x00;           //options   
                }
                else
                {
                    this.NutzDaten[iCnt++] = 0x02;           //options 
                }
                this.NutzDaten[iCnt++] = terminal;         //terminal
                this.NutzDaten[iCnt++] = (byte)text.Length;        //lenght text
                // The text starts at payload offset 15, right after the text length byte.
                // Characters are narrowed to bytes as in Generiere0x67CarPos.
                while (iCnt < 15 + text.Length)
                {
                    NutzDaten[iCnt] = (byte)(text[iCnt - 15]);
                    iCnt++;
                }
                // confirm selects first flag byte 0x01 instead of 0x40; the other three flag bytes
                // are zero either way.
                if (confirm == true)
                {
                    this.NutzDaten[iCnt++] = 0x01;      //flags : laden, confirm, powermoving aktive
                    this.NutzDaten[iCnt++] = 0x00;
                    this.NutzDaten[iCnt++] = 0x00;
                    this.NutzDaten[iCnt++] = 0x00;
                }
                else
                {
                    this.NutzDaten[iCnt++] = 0x40;      //flags : laden, powerlifting aktive
                    this.NutzDaten[iCnt++] = 0x00;
                    this.NutzDaten[iCnt++] = 0x00;
                    this.NutzDaten[iCnt++] = 0x00;
                }
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
                this.NutzDaten[iCnt++] = 0x00;
            }
        }

        /// <summary>
        /// Incoming packet filled by ParseBytes. Its properties are read-only, and the start and
        /// end markers are static values shared by all instances.
        /// </summary>
        public class EmpfangePaket
        {
            private static byte startByte = 1;
            private static byte stopByte = 4;
            private byte senderAdr;
            private byte empfaengerAdr;
            private byte paketNr;
            private EnumPakettyp paketTyp;
            private byte nutzDatenLaengeLow;
            private byte nutzDatenLaengeHigh;
            private byte[] nutzDaten;
            private byte nutzDatenCrcLow;
            private byte nutzDatenCrcHigh;
            /// <summary>
            /// Always 0 after ParseBytes, which looks for a frame only at the start of the buffer.
            /// </summary>
            private ushort startBytePosition;
            private EnumPaketFrame paketFrameStatus;

            public byte SenderAdr
            {
                get { return this.senderAdr; }
            }

            public byte EmpfaengerAdr
            {
                get { return this.empfaengerAdr; }
            }

            public byte PaketNummer
            {
                get { return this.paketNr; }
            }

            public EnumPakettyp PaketTyp
            {
                get { return this.paketTyp; }
            }

            public byte[] NutzDaten
            {
                get { return this.nutzDaten; }
            }

            public UInt16 NutzDatenLaenge
            {
                get { return (UInt16)(this.nutzDatenLaengeLow + this.nutzDatenLaengeHigh * 256); }
            }


            public UInt16 StartBytePosition
            {
                get { return this.startBytePosition; }
            }

            public EnumPaketFrame PaketFrameStatus
            {
                get { return this.paketFrameStatus; }
            }

            /// <summary>
            /// Checks a frame that must begin at index 0 of pufferBytes, with pufferAnzahl as the
            /// count of valid bytes, and sets PaketFrameStatus to the first check that fails.
            /// Header fields are copied only when the status is OK; on a failure they keep the
            /// values of the last good parse. After a ToShort found by the length check, the length
            /// bytes already hold the new values, and after a CrcFail the payload does too.
            /// </summary>
            public void ParseBytes(byte[] pufferBytes, int pufferAnzahl)
            {
                this.startBytePosition = 0;
                if ((pufferBytes[this.startBytePosition] != startByte) | (pufferAnzahl == 0))
                {
                    this.startBytePosition = 0;
                    this.paketFrameStatus = EnumPaketFrame.NoSOH;
                }
                else
                {
                    if (pufferAnzahl < (startBytePosition + 6))
                    {
                        this.paketFrameStatus = EnumPaketFrame.ToShort;
                    }
                    else
                    {
                        this.nutzDatenLaengeLow = pufferBytes[startBytePosition + 5];
                        this.nutzDatenLaengeHigh = pufferBytes[startBytePosition + 6];
                        // A frame needs payload length + 10 bytes, so a count of length + 9 or
                        // less is too short. For length 4: 14 bytes, payload at 7 to 10, checksum
                        // at 11 and 12, EOT at 13.
                        if (pufferAnzahl <= (this.startBytePosition + this.NutzDatenLaenge + 9))
                        {
                            this.paketFrameStatus = EnumPaketFrame.ToShort;
                        }
                        else
                        {
                            // The EOT byte must sit exactly at length + 9. The payload is copied
                            // and checked only after it matches.
                            if (pufferBytes[this.startBytePosition + 9 + this.NutzDatenLaenge] != stopByte)
                            {
                                this.paketFrameStatus = EnumPaketFrame.NoEOT;
                            }
                            else
                            {
                                this.nutzDaten = new byte[this.NutzDatenLaenge];
                                for (int n = 0; n < this.NutzDatenLaenge; n++)
                                {
                                    this.nutzDaten[n] = pufferBytes[n + this.startBytePosition + 7];
                                }
                                // Recomputes the checksum over the payload alone and compares it
                                // with the little-endian value stored right after the payload.
                                UInt16 u16Crc = Net2.CalcCrc(this.nutzDaten);
                                UInt16 u16CrcFromReiceivedTelegram = (UInt16)(pufferBytes[this.startBytePosition + this.NutzDatenLaenge + 7] + pufferBytes[this.startBytePosition + this.NutzDatenLaenge + 8] * 256);
                                if (u16Crc != u16CrcFromReiceivedTelegram)
                                {
                                    this.paketFrameStatus = EnumPaketFrame.CrcFail;
                                }
                                else
                                {
                                    this.senderAdr = pufferBytes[this.startBytePosition + 1];
                                    this.empfaengerAdr = pufferBytes[this.startBytePosition + 2];
                                    this.paketNr = pufferBytes[this.startBytePosition + 3];
                                    this.paketTyp = (EnumPakettyp)pufferBytes[this.startBytePosition + 4];
                                    this.nutzDatenCrcLow = pufferBytes[this.startBytePosition + this.NutzDatenLaenge + 7];
                                    this.nutzDatenCrcHigh = pufferBytes[this.startBytePosition + this.NutzDatenLaenge + 8];
                                    this.paketFrameStatus = EnumPaketFrame.OK;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Same format as SendePaket.ShortLogPaket, but prefixed RX &lt;. The type is already
            /// an EnumPakettyp here.
            /// </summary>
            public string ShortLogPaket()
            {
                string strZeile;
                strZeile = "RX < from " + this.SenderAdr.ToString("000") + " to " + this.EmpfaengerAdr.ToString("000") + ", PN " + this.PaketNummer.ToString("000")
                    + ", Type " + this.PaketTyp;
                return strZeile;
            }

            /// <summary>
            /// Dumps the raw buffer passed in, not the parsed fields, so the bytes of a frame that
            /// failed to parse can be logged too. No space follows the last byte.
            /// </summary>
            public string HexLogPaket(byte[] pufferBytes, int pufferAnzahl)
            {
                string strZeile = "";
                for (int n = 0; n < pufferAnzahl; n++)
                {
                    strZeile += string.Format("{0:x2}", pufferBytes[n]);
                    if (n < (pufferAnzahl - 1))
                    {
                        strZeile += " ";
                    }
                }
                return strZeile;
            }
        }
    }
}
