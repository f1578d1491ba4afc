// Stand-in for Xamarin.Social (not the program): the Facebook service object, which shares nothing here.
namespace Xamarin.Social.Services
{
    public class FacebookService
    {
        public string ClientId { get; set; }
    }
}
