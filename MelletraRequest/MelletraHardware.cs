namespace MelletraRequest
{
    // A device the Melletra server knows: its radio MAC and its code (account)
    public class MelletraHardware
    {
        public string mac;
        public string code;

        public MelletraHardware(string mac, string code)
        {
            this.mac = mac;
            this.code = code;
        }
    }
}
