/*
 * Sends an error text to the server as a multipart upload named Error.xml, ASCII-encoded, and
 * swallows any exception the sending raises.
 */
using System;
using System.Text;

namespace drarinex.shared.Entities
{
    public class Error
    {
        public static void SendErrorReport(string error)
        {
            try
            {
                Requester.MakeRequest("requestfilter.php?mode=mixererror", Encoding.ASCII.GetBytes(error), "text/xml", "Error", "Error.xml");
            }
            catch (Exception)
            {
            }
        }
    }
}
