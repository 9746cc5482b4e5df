/*
 * Unit tests of Net2 at byte level: the checksum, the payload layout of two send packets, and how
 * EmpfangePaket.ParseBytes splits a received frame or marks it as too short, missing its start or
 * end byte, or failing its checksum.
 */
using BRIVEREL;
using Xunit;

namespace BRIVEREL.Tests
{
    public class Net2Tests
    {
        [Fact]
        public void CalcCrcWeighsEachPayloadByte()
        {
            Assert.Equal(0, Net2.CalcCrc(new byte[0]));
            Assert.Equal(32, Net2.CalcCrc(new byte[] { 1, 2 }));
            byte[] viele = new byte[300];
            for (int i = 0; i < viele.Length; i++) viele[i] = 255;
            int summe = 0;
            // The expected value is the sum of byte × (6 + 7·index) modulo 65536. Three hundred
            // bytes of 255 wrap past 16 bits, and for { 1, 2 } the sum is 1·6 + 2·13 = 32.
            for (int i = 0; i < viele.Length; i++) summe = (summe + 255 * (6 + 7 * i)) % 65536;
            Assert.Equal(summe, Net2.CalcCrc(viele));
        }

        [Fact]
        public void CarPosPayloadHasCarrierTerminalTextAndFlags()
        {
            Net2.SendePaket p = new Net2.SendePaket();
            p.Generiere0x67CarPos(0x1234, 2, 3, 4, "Hallo");
            byte[] d = p.NutzDaten;
            Assert.Equal(0x67, p.PaketTyp);
            Assert.Equal(24, d.Length);
            // Carrier number 0x1234 appears little-endian at offsets 4 and 5. The three numeric
            // arguments follow, then the text length 5, then the text from offset 10.
            Assert.Equal(new byte[] { 3, 49, 49, 49, 0x34, 0x12, 2, 3, 4, 5 }, Sub(d, 0, 10));
            Assert.Equal("Hallo", System.Text.Encoding.ASCII.GetString(d, 10, 5));
            Assert.Equal(0x07, d[15]);
        }

        [Fact]
        public void LiftPosPayloadHasOptionsAndConfirmFlag()
        {
            Net2.SendePaket p = new Net2.SendePaket();
            p.Generiere0x6eLiftPos(0x0102, 65534, 1, 1, 1, "AB", true, true);
            byte[] d = p.NutzDaten;
            Assert.Equal(26, d.Length);
            // Bytes 8 and 9 hold 65534 little-endian, and byte 14 holds the text length 2 ahead of
            // the text at 15. The second call shows that bytes 12 and 17 depend on the two flags.
            Assert.Equal(new byte[] { 2, 1, 1, 1, 0xfe, 0xff, 1, 1, 0x02, 1, 2 }, Sub(d, 4, 11));
            Assert.Equal("AB", System.Text.Encoding.ASCII.GetString(d, 15, 2));
            Assert.Equal(0x01, d[17]);

            p.Generiere0x6eLiftPos(0x0102, 65534, 1, 1, 1, "AB", false, false);
            Assert.Equal(0x00, p.NutzDaten[12]);
            Assert.Equal(0x40, p.NutzDaten[17]);
        }

        [Fact]
        public void ParseBytesReadsFrameAndReportsEachFault()
        {
            // As the test reads it, the frame is: start byte 1, sender 5, receiver 99, packet
            // number 7, type 0x58, payload length 2 in two bytes, payload 1 and 2, checksum 32 in
            // two bytes (CalcCrc of { 1, 2 }), end byte 4.
            byte[] frame = { 1, 5, 99, 7, 0x58, 2, 0, 1, 2, 32, 0, 4 };
            Net2.EmpfangePaket e = new Net2.EmpfangePaket();
            e.ParseBytes(frame, frame.Length);
            Assert.Equal(Net2.EnumPaketFrame.OK, e.PaketFrameStatus);
            Assert.Equal(5, e.SenderAdr);
            Assert.Equal(99, e.EmpfaengerAdr);
            Assert.Equal(7, e.PaketNummer);
            Assert.Equal(Net2.EnumPakettyp.NET2_CMD_Status, e.PaketTyp);
            Assert.Equal(new byte[] { 1, 2 }, e.NutzDaten);

            // A frame one byte short and a 4-byte fragment both report ToShort.
            e.ParseBytes(frame, 11);
            Assert.Equal(Net2.EnumPaketFrame.ToShort, e.PaketFrameStatus);
            e.ParseBytes(frame, 4);
            Assert.Equal(Net2.EnumPaketFrame.ToShort, e.PaketFrameStatus);

            byte[] ohneSoh = (byte[])frame.Clone(); ohneSoh[0] = 2;
            e.ParseBytes(ohneSoh, ohneSoh.Length);
            Assert.Equal(Net2.EnumPaketFrame.NoSOH, e.PaketFrameStatus);

            byte[] ohneEot = (byte[])frame.Clone(); ohneEot[11] = 3;
            e.ParseBytes(ohneEot, ohneEot.Length);
            Assert.Equal(Net2.EnumPaketFrame.NoEOT, e.PaketFrameStatus);

            byte[] falscheCrc = (byte[])frame.Clone(); falscheCrc[9] = 33;
            e.ParseBytes(falscheCrc, falscheCrc.Length);
            Assert.Equal(Net2.EnumPaketFrame.CrcFail, e.PaketFrameStatus);
        }

        private static byte[] Sub(byte[] d, int von, int anzahl)
        {
            byte[] r = new byte[anzahl];
            System.Array.Copy(d, von, r, 0, anzahl);
            return r;
        }
    }
}
