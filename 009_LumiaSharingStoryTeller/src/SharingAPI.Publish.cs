using System;
using System.Threading;
using System.Threading.Tasks;
using Lumia.Sharing.Interface;
using Lumia.Sharing.ServerClient;

namespace Lumia.Sharing.StoryTeller
{
    public partial class SharingAPI
    {
        /// <summary>
        /// Publishes the story: creates or updates it on the service. Gives the story as the
        /// service holds it then, or null when it failed or was cancelled.
        /// </summary>
        public async Task<IStoryInformation> SyncStoryAsync(IStory story)
        {
            var cancel = new CancellationTokenSource();
            lock (_preparing)
            {
                _preparing[story.StoryId] = cancel;
            }
            try
            {
                RaisePreparing(story.StoryId, 0, SharingStoryState.Preparing);
                await CreateOrUpdateStoryAsync(story, cancel.Token);
                var published = ToInformation(await _server.GetStoryAsync(story.StoryId, cancel.Token, true));
                RaisePreparing(story.StoryId, 100, published.StoryState);
                RaiseStory(story.StoryId, published.StoryState);
                return published;
            }
            catch (OperationCanceledException)
            {
                RaiseStory(story.StoryId, SharingStoryState.Error);
                return null;
            }
            catch (HttpRequestException e)
            {
                RaiseError(story.StoryId, e);
                RaiseStory(story.StoryId, SharingStoryState.Error);
                return null;
            }
            finally
            {
                lock (_preparing)
                {
                    _preparing.Remove(story.StoryId);
                }
            }
        }
    }
}
