/*
 * Gives the tests one site, created and started in this process on first access, and a LogOn
 * helper that runs SubscriberInfo.Logon through a TestLogonDialog so no real dialog is shown.
 */
using System;
using System.IO;
using drarinex.shared.Entities;
using drarinex.shared.Helpers;

namespace drarinex.shared.Tests
{
    /// <summary>
    /// The drarinex site stand-in, started once in this process, that the library reaches through its proxy.
    /// </summary>
    internal static class TestSite
    {
        private static DrarinexSite.Site _site;

        internal static DrarinexSite.Site Site
        {
            get
            {
                // The lock ensures that first reads from several threads create and start only one
                // site.
                lock (typeof(TestSite))
                {
                    if (_site == null)
                    {
                        // The proxy is switched on before the site is created and started.
                        ProxyHelper.UseProxy = true;
                        _site = new DrarinexSite.Site(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"));
                        _site.Start();
                    }
                    return _site;
                }
            }
        }

        internal static SubscriberInfo LogOn(string username, string password)
        {
            // The dialog answers OK once with these credentials and then cancels.
            return SubscriberInfo.Logon(new TestLogonDialog(username, password));
        }
    }
}
