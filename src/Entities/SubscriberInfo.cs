/*
 * Signs a subscriber in against the server and keeps the result as the process-wide current
 * subscriber. Authenticate sends the username with a hex MD5 digest of the password and
 * deserializes the server's reply into a SubscriberInfo. Logon wraps that in a dialog flow: it
 * first tries the dialog's stored credentials, then prompts until a login succeeds or the user
 * cancels. Current is assigned only by a successful Logon, and Tracks is fetched lazily from the
 * subscriber's Guid.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Forms;
using drarinex.shared.Exceptions;
using drarinex.shared.Dialogs;

namespace drarinex.shared.Entities
{
    [XmlRootAttribute("subscriber")]
    public class SubscriberInfo
        : Entity
    {
        /// <summary>
        /// Shared across the process and null until Logon succeeds; a cancelled Logon leaves any
        /// earlier value in place.
        /// </summary>
        private static SubscriberInfo _current = null;
        private Guid _guid;
        private string _pseudonym;
        private string _microAddress;
        private string _currency;
        private List<TrackInfo> _tracks;

        public static SubscriberInfo Current
        {
            get { return _current; }
        }

        [XmlElement("currency_code")]
        public string Currency
        {
            get { return _currency; }
            set { _currency = value; }
        }
        
        [XmlElement("microaddress")]
        public string MicroAddress
        {
            get { return _microAddress; }
            set { _microAddress = value; }
        }

        [XmlElement("pseudonym")]
        public string Pseudonym
        {
            get { return _pseudonym; }
            set { _pseudonym = value; }
        }

        [XmlElement("guid", typeof(Guid))]
        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string GuidAsString
        {
            get { return Requester.MangleGuid(Guid); }
        }

        [XmlIgnore]
        public List<TrackInfo> Tracks
        {
            get 
            {
                // The list is fetched on first access and kept, so assigning Guid afterwards does
                // not refetch it.
                if (_tracks == null)
                    _tracks = TrackInfo.GetTracksForSubscriber(Guid);
                return _tracks;
            }
        }        

        public static SubscriberInfo Authenticate(string username, string password)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // string.Format turns a null password into an empty string before hashing, and the
            // ASCII encoder turns any non-ASCII character into '?'.
            byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(string.Format("{0}", password)));
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("username", username);
            dict.Add("password", Requester.ByteToHexString(hash));

            Response response = Requester.MakeRequest("requestfilter.php?mode=loginsubscriber", dict);
            return FromString<SubscriberInfo>(response.Result);
        }

        public static SubscriberInfo Logon(ILogonDialog dialog)
        {
            // first see if stored username and password are available and working
            try
            {
                // Any exception from the stored-credential attempt is swallowed, so the user still
                // gets the interactive dialog.
                SubscriberInfo subscriber = dialog.TryLogon() as SubscriberInfo;

                if (subscriber != null)
                {
                    _current = subscriber;
                    return subscriber;
                }
            }
            catch 
            { }

            bool running = false;

            // Loops until a login succeeds or the user cancels; an OK that yields null, or any
            // other dialog result, shows the dialog again.
            while (!running)
            {
                DialogResult result = dialog.ShowDialog();

                if (result == DialogResult.OK)
                {
                    try
                    {
                        SubscriberInfo subscriber = Authenticate(dialog.Username, dialog.Password);
                        if (subscriber != null)
                        {
                            dialog.Confirm();
                            _current = subscriber;
                            return subscriber;
                        }
                    }
                    catch (DrarinexException e)
                    {
                        // Only DrarinexException is reported and retried here; other exceptions
                        // propagate to the caller.
                        MessageBox.Show(e.Message, "drarinex error");
                    }
                }
                else if (result == DialogResult.Cancel)
                    running = true;
            }
            return null;
        }
    }
}
