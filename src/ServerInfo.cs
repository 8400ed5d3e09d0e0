namespace FenreLix
{
    //What the user gave in ServerInfoForm
    public class ServerInfo
    {
        public string ServerName { get; set; }

        public bool SaveServerName { get; set; }
    }
}
