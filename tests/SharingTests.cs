/*
 * Drives the sharing client against the local test server through one story's whole life, then
 * shows how failures surface. Api points each new client at a base address through a process-wide
 * environment variable, and Story builds the one story of a freshly started app. The first test
 * signs in, publishes, lists, changes the visibility of and deletes that story. The second checks
 * an unreachable service and the app's shared-stories model, which refuses to publish or delete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.AppData;
using Lumia.Sharing.BackendAuthentication;
using Lumia.Sharing.Interface;
using Lumia.Sharing.ServerClient;
using Lumia.Sharing.StoryTeller;
using Xunit;
using static Tests.TestApp;

namespace Tests
{
    /// <summary>
    /// The online stories behind the expiry check: SharingAPI against the story server stand-in.
    /// </summary>
    [Collection("App")]
    public class SharingTests
    {
        /// <summary>
        /// The variable is set before the client is built and stays set for the whole process, so
        /// the last call decides the address for every client built after it. Reading
        /// TestServers.Url also starts the test server on first use.
        /// </summary>
        public static SharingAPI Api(string baseUri = null)
        {
            Environment.SetEnvironmentVariable("SHARING_BASE_URI", baseUri ?? TestServers.Url + "/api/");
            return new SharingAPI(new SharingAuthClient());
        }

        /// <summary>
        /// Single throws unless the app holds exactly one story, so the callers here start apps
        /// whose three photos lie an hour apart at one spot.
        /// </summary>
        public static async Task<StoryData> Story(Start.App app)
        {
            var story = new StoryData(app.Storage, app.Library, app.StoryVideos);
            await story.Refresh(app.Stories.Single().StoryId);
            return story;
        }

        [Fact]
        public async Task SignInCreateListUpdateAndDelete()
        {
            var app = await StartApp(Pictures("o-a.jpg", 0, 60.17, 24.94, "o-b.jpg", 1, 60.17, 24.94, "o-c.jpg", 2, 60.17, 24.94));
            var api = Api();
            var login = await api.InitAsync(true, true, false);
            Assert.Equal(LoginErrorCode.Success, login.ErrorCode);

            var story = await Story(app);
            story.Story.Caption = "Trip";
            var published = await api.SyncStoryAsync(story);
            Assert.Equal(story.StoryId, published.StoryId);
            Assert.Equal("Trip", published.Caption);

            // The freshly published story is listed as public, which is what the visibility switch
            // below then changes.
            var listed = (await api.ListStoriesOnlineAsync()).Single(s => s.StoryId == story.StoryId);
            Assert.Equal(ShareVisibility.Public, listed.Visibility);
            Assert.True(await api.SetOnlineVisibilityAsync(story.StoryId, ShareVisibility.Private));
            Assert.Equal(ShareVisibility.Private, (await api.ListStoriesOnlineAsync()).Single(s => s.StoryId == story.StoryId).Visibility);

            SharingStoryEventArgs deleted = null;
            api.StoryEventHandler += (sender, e) => deleted = e;
            await api.DeleteStoryAsync(story.StoryId);
            Assert.Equal(SharingStoryState.Deleted, deleted.State);
            Assert.DoesNotContain(await api.ListStoriesOnlineAsync(), s => s.StoryId == story.StoryId);

            // A story the service does not know.
            SharingErrorEventArgs error = null;
            api.ErrorEventHandler += (sender, e) => error = e;
            // Deleting again asks for an id the server no longer has. The client throws the HTTP
            // error and also reports the same exception object through ErrorEventHandler, while
            // the visibility call below returns false instead of throwing.
            var notFound = await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteStoryAsync(story.StoryId));
            Assert.Equal(Windows.Web.Http.HttpStatusCode.NotFound, notFound.StatusCode);
            Assert.Same(notFound, error.Error);
            Assert.False(await api.SetOnlineVisibilityAsync("unknown", ShareVisibility.Public));
        }

        [Fact]
        public async Task ServiceDownAndExpiredOnlineStories()
        {
            // Nothing listens on port 9 of this machine.
            var down = Api("http://127.0.0.1:9/api/");
            // An unreachable service shows up as an error code from InitAsync and a null list, not
            // as exceptions.
            Assert.Equal(LoginErrorCode.ServiceUnavailable, (await down.InitAsync(true, true, true)).ErrorCode);
            Assert.Null(await down.ListStoriesOnlineAsync());

            // Online stories ended on 2015-10-30: the program's SharedStoriesData stays off.
            var app = await StartApp(Pictures("x-a.jpg", 0, 60.17, 24.94, "x-b.jpg", 1, 60.17, 24.94, "x-c.jpg", 2, 60.17, 24.94));
            Assert.Equal(SharedStoriesData.SharingState.Off, app.SharedStories.State);
            // Turning the setting on and refreshing changes neither the state nor the empty list.
            app.Settings.IsSharingEnabled = true;
            await app.SharedStories.Refresh();
            Assert.Equal(SharedStoriesData.SharingState.Off, app.SharedStories.State);
            Assert.Empty(app.SharedStories.Items);
            var story = await Story(app);
            await Assert.ThrowsAsync<InvalidOperationException>(() => app.SharedStories.Publish(story, null, 0));
            await Assert.ThrowsAsync<InvalidOperationException>(() => app.SharedStories.Delete("x"));
        }
    }
}
