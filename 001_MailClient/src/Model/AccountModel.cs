/*
 * Holds one mail account's login data and provider type. It raises PropertyChanged so bound views
 * see edits to the user name, account name and password.
 */
using MailKit.Security;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MailClient.Model
{
    public class AccountModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The user's email address is the user name.
        /// </summary>
        private string _UserName;
        public string UserName
        {
            get { return _UserName; }
            set
            {
                // Assigning the same string again raises no event; only a real change notifies
                // listeners.
                if (value != _UserName)
                {
                    _UserName = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Email account name
        /// </summary>
        private string _MailAccountName;
        public string MailAccountName
        {
            get { return _MailAccountName; }
            set
            {
                if (value != _MailAccountName)
                {
                    _MailAccountName = value;
                    NotifyPropertyChanged();
                }
            }
        }
        private string _MailPassword;
        public string MailPassword
        {
            get { return _MailPassword; }
            set
            {
                if (value != _MailPassword)
                {
                    _MailPassword = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private EnumMailType _MailType;
        public EnumMailType MailType
        {
            get { return _MailType; }
            // Unlike the string properties, MailType raises no PropertyChanged, so a bound view is
            // not told when it changes.
            set { _MailType = value; }
        }

        public SaslMechanismOAuth2 oAuth2 { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter that calls this with
        /// no argument reports, for example, "UserName".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
