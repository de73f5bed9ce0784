namespace LibAVCPlusPlus.InfoData
{
    public class InfoConnection
    {
        /// <summary>
        /// Used as the URL scheme exactly as given, such as "http".
        /// </summary>
        public string protocal;
        public string ipordomain;
        public int port;
        public string urlstream;
        public string username;
        public string password;
        public int prefer_tcp;

        public InfoConnection(string protocal, string ipordomain, int port, string urlstream, string username, string password, int prefer_tcp)
        {
            this.protocal = protocal;
            this.ipordomain = ipordomain;
            this.port = port;
            this.urlstream = urlstream;
            this.username = username;
            this.password = password;
            this.prefer_tcp = prefer_tcp;
        }

        public InfoConnection()
        {
            this.protocal = null;
            this.ipordomain = null;
            this.port = 0;
            this.urlstream = null;
            this.username = null;
            this.password = null;
            this.prefer_tcp = 0;
        }
    }
}
