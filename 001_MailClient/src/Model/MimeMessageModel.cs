/*
 * Holds the list-row view of one stored message: subject, id, state, importance and label as
 * strings that notify on change, plus the full MimeMessage. OutLooks fills one of these for each
 * newly saved inbox message and passes it to the database insert.
 */
using MimeKit;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MailClient.Model
{
    public class MimeMessageModel:INotifyPropertyChanged
    {
        private string _MessageSubject;
        /// <summary>
        /// 邮件主题
        /// </summary>
        public string MessageSubject
        {
            get { return _MessageSubject; }
            set
            {
                // Each string setter compares first and raises PropertyChanged only when the value
                // differs, so assigning an identical value causes no update.
                if (value != _MessageSubject)
                {
                    _MessageSubject = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// 邮件ID
        /// </summary>
        private string _MessageId;

        public string Messageid
        {
            get { return _MessageId; }
            set
            {
                if (value != _MessageId)
                {
                    _MessageId = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// 邮件状态
        /// </summary>
        private string _MessageState;

        /// <summary>
        /// OutLooks sets new inbox rows to "Visible" here and to "Hidden" for Messageimportant, so
        /// these fields hold visibility names as text rather than booleans.
        /// </summary>
        public string MessageState
        {
            get { return _MessageState; }
            set
            {
                if (value != _MessageState)
                {
                    _MessageState = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// 邮件是否重要
        /// </summary>
        private string _MessageImportant;

        public string Messageimportant
        {
            get { return _MessageImportant; }
            set
            {
                if (value != _MessageImportant)
                {
                    _MessageImportant = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// 邮件标签
        /// </summary>
        private string _MessageLable;

        public string MessageLable
        {
            get { return _MessageLable; }
            set
            {
                if (value != _MessageLable)
                {
                    _MessageLable = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private MimeMessage _MessageContent;

        /// <summary>
        /// Setting the message content raises no PropertyChanged, so views bound to it are not
        /// refreshed when it is replaced.
        /// </summary>
        public MimeMessage MessageContent
        {
            get { return _MessageContent; }
            set 
            { 
                _MessageContent = value; 
            }
        }




        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property name comes from CallerMemberName, so the event reports "Messageid" and
        /// "Messageimportant" with their lowercase letters, and binding paths must match that
        /// spelling.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    }
}
