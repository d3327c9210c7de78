using System.Net;
namespace drarinex.shared.Helpers
{
    public static class ProxyHelper
    {
        public static bool UseProxy = false;
        public static IWebProxy GetDefaultProxy()
        {
            if (UseProxy)
            {
                WebProxy proxy = new WebProxy("127.0.0.1", 8888);

                return proxy;
            }
            else
            {
                return null;
            }

        }
    }
}
