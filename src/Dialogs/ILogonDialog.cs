using System.Windows.Forms;

namespace drarinex.shared.Dialogs
{
    /// <summary>
    /// The dialog that SubscriberInfo.Logon asks for a user name and password; the caller hands it in.
    /// </summary>
    public interface ILogonDialog
    {
        /// <summary>
        /// Logs on with stored credentials; the SubscriberInfo, or null when there are none.
        /// </summary>
        object TryLogon();

        DialogResult ShowDialog();

        string Username { get; }

        string Password { get; }

        /// <summary>
        /// Called once the credentials entered have been accepted.
        /// </summary>
        void Confirm();
    }
}
