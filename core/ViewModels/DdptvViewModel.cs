using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using FenveTro.MVVM.Models;
using FenveTro.MVVM.Services.Interfaces;
using MvvmCross.Commands;

namespace FenveTro.MVVM.ViewModels
{
    /// <summary>DDP TV: the videos by tag, the search, and the details of one.</summary>
    public class DdptvViewModel : BaseViewModel, IVideoSearch
    {
        DdpTvModel ddpTv = new DdpTvModel();
        ObservableCollection<VideoResult> searchWorkouts = new ObservableCollection<VideoResult>();

        public DdpTvModel DdpTv { get => ddpTv; set => SetProperty(ref ddpTv, value); }
        public ObservableCollection<VideoResult> SearchWorkouts { get => searchWorkouts; set => SetProperty(ref searchWorkouts, value); }

        // The video the details command opens (a deep link); a list item passes itself instead.
        public int VideoID { get; set; }

        public IMvxCommand<VideoResult> ShowDDPTvDetail => new MvxCommand<VideoResult>(video =>
        {
            if (video != null) VideoID = video.Id;
            NavigationService.Navigate<DdptvDetailsViewModel, int>(VideoID);
        });

        /// <summary>Loads the videos (GET api/ddptv). Blocks.</summary>
        public void GetVideos()
        {
            var result = Call<DdpTvModel>(HttpMethod.Get, "api/ddptv");
            if (result == null)
            {
                return;
            }
            foreach (var video in result.CategorizedVideos.SelectMany(c => c.Videos)) video.DdpTvVM = this;
            DdpTv = result;
        }

        /// <summary>Videos whose title or description has the text (GET api/ddptv/search); empty text clears it. Blocks.</summary>
        public void Search(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                HasException = false;
                SearchWorkouts = new ObservableCollection<VideoResult>();
                return;
            }
            var found = Call<ObservableCollection<VideoResult>>(HttpMethod.Get, "api/ddptv/search?text=" + Uri.EscapeDataString(text.Trim()));
            if (found != null)
            {
                foreach (var video in found) video.DdpTvVM = this;
                SearchWorkouts = found;
            }
        }
    }
}
