using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace FenveTro.Tests
{
    public class WorkoutTests : AppTest
    {
        private HttpClient Client(string email)
        {
            var user = Store.Users.First(u => u.Email == email);
            var client = new HttpClient { BaseAddress = new System.Uri(Url) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Store.IssueToken(user));
            return client;
        }

        private static async Task<JsonElement> Post(HttpClient client, string path, string json)
        {
            var reply = await client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
            Assert.True(reply.IsSuccessStatusCode, path + " " + reply.StatusCode);
            return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
        }

        [Fact]
        public void WorkoutDetailsOpenFromTheWorkoutsList()
        {
            StartServer();
            using var device = StartDevice();
            LogIn(device, "anna@example.com", "Passw0rd!");
            device.Send("link https://fenvetronow/workouts", "tap ivVideoThumbnail");
            var details = device.Screen();
            Assert.StartsWith("activity: VideosDetailView", details);
            Assert.Contains("#tvVideoDetailsTitle \"ENERGY FLOW\"", details);
            Assert.Contains("#tvVideoDetailsSubTitle \"25:00\"", details);
        }

        [Fact]
        public async Task LoggedWorkoutsAddPointsStoreTheRatingAndFinishTheProgramWorkout()
        {
            StartServer();
            using var client = Client("anna@example.com");
            var anna = Store.Users.First(u => u.Email == "anna@example.com");
            int before = Store.TotalPoints(anna), logged = anna.Workouts.Count;

            var details = JsonDocument.Parse(await client.GetStringAsync("api/workouts/1")).RootElement;
            Assert.Equal("Energy Flow", details.GetProperty("Title").GetString());
            Assert.True(details.GetProperty("HasQuickStart").GetBoolean());

            // A whole video with a heart rate monitor: the full award; the program's workout of that video is done.
            var rates = JsonSerializer.Serialize(JsonSerializer.Serialize(new[] { new { HeartRate = 130 }, new { HeartRate = 170 } }));
            var video = await Post(client, "api/workouts/session", "{\"WorkoutType\":0,\"VideoId\":1,\"WorkoutDuration\":1500,\"Rating\":4,\"SerializedHeartRates\":" + rates + "}");
            Assert.Equal(100, video.GetProperty("PointsEarned").GetInt32());
            Assert.True(video.GetProperty("IsProgramVideoCompleted").GetBoolean());
            Assert.Contains(Store.UserProgram(anna), p => p.VideoId == 1 && p.IsCompleted);

            // A custom workout sent later from the app's cache (as a JSON string): 30 minutes without a monitor, half the award; its name becomes a type.
            var custom = await Post(client, "api/workouts/session", JsonSerializer.Serialize("{\"WorkoutType\":1,\"Name\":\"rowing\",\"WorkoutDuration\":1800,\"Rating\":2}"));
            Assert.Equal(13, custom.GetProperty("PointsEarned").GetInt32());
            Assert.Equal(before + 113, Store.TotalPoints(anna));
            Assert.Contains("ROWING", await client.GetStringAsync("api/workouts/types"));
            Assert.Equal(new[] { 4, 2 }, anna.Workouts.Skip(logged).Select(w => w.Rating));
            Assert.Equal(150, anna.Workouts[logged].AvgHeartRate);

            // Pairing a heart rate monitor earns its points once.
            Assert.Equal(100, (await Post(client, "api/workouts/hrmpairing", "{}")).GetProperty("Points").GetInt32());
            Assert.Equal(0, (await Post(client, "api/workouts/hrmpairing", "{}")).GetProperty("Points").GetInt32());
        }
    }
}
