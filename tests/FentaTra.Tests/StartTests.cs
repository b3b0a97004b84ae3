/*
 * Runs the game as a guest with no account server reachable, from the entry page into a race and
 * then on every track. Both tests point the API at NoServer, so every account request fails and
 * only guest play is possible.
 */
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>The start: the entry page, guest play and a race on each track.</summary>
    public class StartTests
    {
        /// <summary>A closed loopback port: no server answers there.</summary>
        public const string NoServer = "http://127.0.0.1:9";

        [Fact]
        public void GuestGoesFromTheEntryPageIntoARaceAndDrives()
        {
            var game = Game.Start("-api", NoServer);
            Assert.Contains("SOLTERO_READY", Game.Log);
            // The failed session check shows the connection message, and the entry buttons still
            // appear.
            Assert.True(Game.UntilReal(() => Game.Shows("无法连接账号服务")));
            foreach (var button in new[] { "游客游玩", "注册", "登录", "订阅页面" }) Assert.True(Game.Shows(button), button);

            Game.Click("游客游玩");
            Assert.True(Game.Shows("游客可玩单人赛及铃鹿 AI 竞技"));
            Game.Click("下一步：赛车与轮胎  →");
            Game.Click("开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            Assert.True(Game.Shows("发车倒计时"));

            // Holds the up arrow so the car accelerates once the countdown ends.
            Game.Input("hold UpArrow 9", 1);
            Assert.True(Game.Until(() => game.state == RaceState.Racing, 6));
            Game.Seconds(3);
            // MaxObservedSpeed is multiplied by 3.6, so the check needs more than 60 km/h.
            Assert.True(game.Player.MaxObservedSpeed * 3.6f > 60, "top speed " + game.Player.MaxObservedSpeed);
            Game.Input("key Escape");
            Assert.Equal(RaceState.Paused, game.state);
            Assert.True(Game.Shows("比赛已暂停"));
        }

        [Theory]
        [InlineData("soltero")]
        [InlineData("silverstone")]
        [InlineData("monaco")]
        [InlineData("monza")]
        [InlineData("spa")]
        [InlineData("interlagos")]
        public void EachTrackStartsARace(string track)
        {
            // GuestRace starts a guest race directly on the track named by -track.
            var game = Game.GuestRace("-track", track, "-api", NoServer);
            Assert.True(Game.Until(() => game.state == RaceState.Racing, 6), game.state + "\n" + Game.Screen + "\n" + Game.Log);
            Game.Seconds(2);
            Assert.Equal(track, game.track.Definition.Id);
            Assert.Contains("RACE_START", Game.Log);
            // The log must contain no exception at all.
            Assert.DoesNotContain("Exception", Game.Log);
        }
    }
}
