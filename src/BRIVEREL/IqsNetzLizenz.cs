namespace BRIVEREL
{
    /// <summary>
    /// Lizenzinfo eines IQS-Netzes, von frmMain per XmlSerializer aus net&lt;IqsNetworkNumber&gt;.lic gelesen.
    /// Ohne Datei bleiben die Texte leer, das heißt: keine Lizenz.
    /// </summary>
    public class IqsNetzLizenz
    {
        public string Firma = "";
        public string Stadt = "";
        public string Land = "";
        public int Netznummer;
        public int AnzahlMaschinen;
        public string LizenzCode = "";
    }
}
