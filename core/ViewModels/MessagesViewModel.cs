/*
 * Keeps the user's message list, its unread count and the open message in step. GetMessages
 * replaces the whole list and recounts what is unread. Opening a message through the command
 * publishes it to the view and marks it read locally before telling the server. DoDeleteAsync
 * removes the open message locally only after the server accepts the delete.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenveTro.MVVM.Messages;
using FenveTro.MVVM.Models;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>The user's messages: the list, the unread count, the open message and its deletion.</summary>
    public class MessagesViewModel : BaseViewModel
    {
        MessagesModel messages;
        MessageModel selectedMessage;
        int count;

        public MessagesModel Messages { get => messages; set => SetProperty(ref messages, value); }

        /// <summary>The open message (null: none).</summary>
        public MessageModel SelectedMessage { get => selectedMessage; set => SetProperty(ref selectedMessage, value); }

        /// <summary>Unread messages.</summary>
        public int Count { get => count; set => SetProperty(ref count, value); }

        /// <summary>Opens a message (a list item): tells the view, and marks it read on the server.</summary>
        public IMvxCommand<MessageModel> SelectMessageCommand => new MvxCommand<MessageModel>(Select);

        /// <summary>Loads the messages (GET api/messages). Blocks.</summary>
        public void GetMessages()
        {
            var list = Call<ObservableCollection<MessageModel>>(HttpMethod.Get, "api/messages");
            if (list == null)
            {
                return;
            }
            Messages = new MessagesModel { AllMessages = list };
            Count = list.Count(m => !m.IsRead);
            if (SelectedMessage != null)
            {
                // The reload creates new message objects, so the open one is swapped for its fresh
                // copy by Id. It becomes null when the list no longer holds that Id.
                SelectedMessage = list.FirstOrDefault(m => m.Id == SelectedMessage.Id);
            }
        }

        void Select(MessageModel message)
        {
            if (message == null)
            {
                return;
            }
            SelectedMessage = message;
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new ItemSelectedMessage(this, message));
            if (!message.IsRead)
            {
                // The flag is set and the count recomputed before the server call, so the badge
                // drops at once. The POST runs on a worker thread and is not awaited, so its
                // outcome never changes the count.
                message.IsRead = true;
                Count = Messages?.AllMessages.Count(m => !m.IsRead) ?? 0;
                Task.Run(() => Call<object>(HttpMethod.Post, "api/messages/" + message.Id + "/read"));
            }
        }

        /// <summary>Deletes the open message (DELETE api/messages/{id}); true when the server did.</summary>
        public async Task<bool> DoDeleteAsync()
        {
            var message = SelectedMessage;
            if (message == null)
            {
                return false;
            }
            // Submit blocks, so it runs on a worker thread. A non-null result leaves the list, the
            // selection and the count untouched.
            var error = await Task.Run(() => Submit(HttpMethod.Delete, "api/messages/" + message.Id, null, out _));
            if (error != null)
            {
                return false;
            }
            Messages?.AllMessages.Remove(message);
            SelectedMessage = null;
            // Recounted rather than decremented, since the deleted message may already have been
            // read.
            Count = Messages?.AllMessages.Count(m => !m.IsRead) ?? 0;
            return true;
        }
    }
}
