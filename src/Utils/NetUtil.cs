/*
 * Offers two connectivity checks: the operating system's report on whether a network interface is
 * up, and whether a stream from a fixed public web site can be opened.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace TerProAdmModule.Utils
{
    public class NetUtil
    {
        public static bool GetIsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        
        public static bool CheckForInternetConnection()
        {
            // The response is opened and disposed without being read; any exception counts as no
            // connection.
            try
            {
                using (WebClient client = new WebClient())
                using (client.OpenRead("http://www.google.com"))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
