using System.Net;
namespace drarinex.shared.Helpers
{
    public static class ProxyHelper
    {
        public static bool UseProxy = false;
        /// <summary>
        /// Returns null, meaning no proxy, unless UseProxy routes traffic through a local port-8888
        /// proxy.
        /// </summary>
        public static IWebProxy GetDefaultProxy()
        {
            if (UseProxy)
            {
                return new WebProxy("127.0.0.1", 8888);
            }
            else
            {
                return null;
            }

        }
    }
}
