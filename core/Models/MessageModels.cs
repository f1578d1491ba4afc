/*
 * Models for the user's message list. MessageModel raises property-change notifications for
 * IsRead, so a bound view updates when a message is marked read.
 */
using System;
using System.Collections.ObjectModel;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace FenveTro.MVVM.Models
{
    /// <summary>The user's messages (GET api/messages), newest first.</summary>
    public class MessagesModel
    {
        public ObservableCollection<MessageModel> AllMessages { get; set; } = new ObservableCollection<MessageModel>();
    }

    /// <summary>A message: text, HTML (IsHtml) or a video (MobileVideoUrl set).</summary>
    public class MessageModel : MvxNotifyPropertyChanged
    {
        bool isRead;

        public int Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public DateTime CreatedOn { get; set; }
        public string VideoUrl { get; set; }
        public string MobileVideoUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        /// <summary>
        /// SetProperty stores the value and raises PropertyChanged only when it differs from the
        /// current one.
        /// </summary>
        public bool IsRead { get => isRead; set => SetProperty(ref isRead, value); }

        /// <summary>
        /// CreatedOn is converted to local time first; a value of unspecified kind is treated as
        /// UTC. The month abbreviation follows the current culture.
        /// </summary>
        [JsonIgnore] public string FormattedDate => CreatedOn.ToLocalTime().ToString("MMM d, yyyy");
    }
}
