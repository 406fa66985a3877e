/*
 * Wraps a story-service client that is built on the same sign-in client, and turns its replies
 * into results and events for the caller. HTTP failures (HttpRequestException) go to
 * ErrorEventHandler, and the caller then gets null, false, a rethrow or an error code, depending
 * on the method. A delete that succeeds is announced through StoryEventHandler. Story responses
 * become StoryInformation objects through ToInformation, which works out time spans, upload
 * counts, hero image and state. CancelPrepare finds a story's token source in _preparing under a
 * lock; the toast properties hold the texts set by SetToastInformation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lumia.Sharing.BackendAuthentication;
using Lumia.Sharing.Interface;
using Lumia.Sharing.ServerClient;
using Lumia.Sharing.StoryTeller.RequestObjects;
using Lumia.Sharing.StoryTeller.ResponseObjects;
using Lumia.Sharing.StoryTeller.Server;

namespace Lumia.Sharing.StoryTeller
{
    /// <summary>
    /// A story's new state.
    /// </summary>
    public class SharingStoryEventArgs : EventArgs
    {
        public SharingStoryEventArgs(string storyId, SharingStoryState state)
        {
            StoryId = storyId;
            State = state;
        }

        public string StoryId { get; private set; }

        public SharingStoryState State { get; private set; }
    }

    /// <summary>
    /// A request to the story service that failed.
    /// </summary>
    public class SharingErrorEventArgs : EventArgs
    {
        public SharingErrorEventArgs(string storyId, Exception error)
        {
            StoryId = storyId;
            Error = error;
        }

        public string StoryId { get; private set; }

        public Exception Error { get; private set; }
    }

    /// <summary>
    /// The signed-in account's online stories on the story service: sign in, list, publish,
    /// delete and set who sees them.
    /// </summary>
    public partial class SharingAPI
    {
        /// <summary>
        /// The service stores PrivateContent as text; ToInformation treats only an exact "yes" as
        /// private and any other value, null included, as public.
        /// </summary>
        private const string YesValue = "yes";
        private const string NoValue = "no";

        private readonly SharingAuthClient _client;
        private readonly STServerClient _server;
        /// <summary>
        /// Maps a story id to the token source that stops its publishing; every access is made
        /// while holding a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _preparing = new Dictionary<string, CancellationTokenSource>();

        public SharingAPI(SharingAuthClient client)
        {
            _client = client;
            // The server client gets the same sign-in client, so its requests go out for the
            // account that InitAsync signs in.
            _server = new STServerClient(client);
        }

        public event EventHandler<SharingStoryEventArgs> StoryEventHandler;

        public event EventHandler<SharingErrorEventArgs> ErrorEventHandler;

        public event EventHandler<PreparingEventArgs> PreparingEventHandler;

        /// <summary>
        /// The notification shown when a publish ends: its title, text and the page it opens.
        /// </summary>
        public string ToastTitle { get; private set; }

        public string ToastText { get; private set; }

        public string ToastNavigationUri { get; private set; }

        /// <summary>
        /// Signs the account in and, when asked, checks that the service answers.
        /// </summary>
        /// <param name="signIn">Sign the account in.</param>
        /// <param name="checkService">Check that the story service answers.</param>
        /// <param name="silent">Report failures only through the result, not as error events.</param>
        public async Task<LoginInformation> InitAsync(bool signIn, bool checkService, bool silent)
        {
            // The result starts as Success and is only changed when a step fails, so
            // InitAsync(false, false, _) returns Success without any request.
            var information = new LoginInformation { ErrorCode = LoginErrorCode.Success };
            if (signIn)
            {
                // A null or empty name counts as a failed sign-in; the method returns at once and
                // skips the service check even when one was asked for.
                information.LiveUserName = await _client.SignInAsync();
                if (string.IsNullOrEmpty(information.LiveUserName))
                {
                    information.ErrorCode = LoginErrorCode.InvalidLogin;
                    return information;
                }
            }
            if (checkService)
            {
                try
                {
                    // The health response is disposed straight away; only whether the call throws
                    // matters. Exceptions of any other type are not caught and reach the caller.
                    using (await _server.GetHealthAsync(CancellationToken.None))
                    {
                    }
                }
                catch (HttpRequestException e)
                {
                    // The user name from sign-in is kept in the result even when the service is
                    // unavailable.
                    information.ErrorCode = LoginErrorCode.ServiceUnavailable;
                    if (!silent)
                    {
                        // The error is not about a story, so the event carries a null story id.
                        RaiseError(null, e);
                    }
                }
            }
            return information;
        }

        /// <summary>
        /// The account's stories on the service, or null when they cannot be listed.
        /// </summary>
        public async Task<IList<IStoryInformation>> ListStoriesOnlineAsync()
        {
            try
            {
                var stories = await _server.ListStoriesAsync(false, CancellationToken.None);
                // A null reply is read as an empty list, so the caller gets an empty list and not
                // null; every response is mapped through ToInformation.
                return (stories ?? new StoryResponse[0]).Select(ToInformation).Cast<IStoryInformation>().ToList();
            }
            catch (HttpRequestException e)
            {
                RaiseError(null, e);
                // Null, as opposed to an empty list, tells the caller that listing failed; the
                // error has already been raised as an event.
                return null;
            }
        }

        /// <summary>
        /// Deletes the story from the service; fails with HttpRequestException when the service
        /// does not know it.
        /// </summary>
        public async Task DeleteStoryAsync(string storyId)
        {
            try
            {
                await _server.DeleteStoryAsync(storyId, CancellationToken.None, true);
            }
            catch (HttpRequestException e)
            {
                RaiseError(storyId, e);
                // The error event goes out first and the exception is then rethrown, so the caller
                // also sees the failure and no Deleted event follows.
                throw;
            }
            RaiseStory(storyId, SharingStoryState.Deleted);
        }

        /// <summary>
        /// Sets who sees the story; false when the service refused.
        /// </summary>
        public async Task<bool> SetOnlineVisibilityAsync(string storyId, ShareVisibility visibility)
        {
            try
            {
                // The request sets only PrivateContent: Private becomes "yes" and any other
                // visibility becomes "no".
                var request = new StoryRequest { PrivateContent = visibility == ShareVisibility.Private ? YesValue : NoValue };
                await _server.UpdateStoryAsync(storyId, request, CancellationToken.None, true);
                return true;
            }
            catch (HttpRequestException e)
            {
                RaiseError(storyId, e);
                return false;
            }
        }

        /// <summary>
        /// Stops the publishing of the story.
        /// </summary>
        public void CancelPrepare(string storyId)
        {
            CancellationTokenSource cancel;
            // Only the lookup is done under the lock. Cancel runs after the lock is released, so
            // callbacks registered on the token run without the lock held. An id with no entry is
            // ignored.
            lock (_preparing)
            {
                if (!_preparing.TryGetValue(storyId, out cancel))
                {
                    return;
                }
            }
            cancel.Cancel();
        }

        /// <summary>
        /// The values are stored as given, with no checks, and replace any earlier ones.
        /// </summary>
        public void SetToastInformation(string title, string text, string navigationUri)
        {
            ToastTitle = title;
            ToastText = text;
            ToastNavigationUri = navigationUri;
        }

        /// <summary>
        /// Creates the story on the service, or updates its caption when it is there already.
        /// </summary>
        private async Task<StoryResponse> CreateOrUpdateStoryAsync(IStory story, CancellationToken cancellationToken)
        {
            // The code treats a null reply as meaning the story is not on the service yet.
            var existing = await _server.GetStoryAsync(story.StoryId, cancellationToken, true);
            if (existing == null)
            {
                // A new story always starts public and carries the current culture's name, for
                // example "en-US", as its language.
                return await _server.CreateStoryAsync(new StoryRequest
                {
                    StoryId = story.StoryId,
                    Caption = story.Caption,
                    PrivateContent = NoValue,
                    LanguageCode = CultureInfo.CurrentCulture.Name,
                }, cancellationToken);
            }
            // Only the caption is sent. The response returned is the one fetched before the
            // update, so its Caption holds the value from before.
            await _server.UpdateStoryAsync(story.StoryId, new StoryRequest { Caption = story.Caption }, cancellationToken, true);
            return existing;
        }

        /// <summary>
        /// True when the service received every media of the item.
        /// </summary>
        private static bool IsUploaded(StoryItemResponse item)
        {
            // Example: an item with 3 media and 2 uploaded gives false, and with 3 uploaded gives
            // true; an item with no media always gives false.
            return item.Media != null && item.Media.Length > 0 && item.Uploaded != null && item.Uploaded.Length >= item.Media.Length;
        }

        private static StoryInformation ToInformation(StoryResponse story)
        {
            var items = story.Items ?? new StoryItemResponse[0];
            // Item times are Unix milliseconds turned into UTC, so 0 becomes 1970-01-01 00:00 UTC.
            var times = items.Select(i => DateTimeOffset.FromUnixTimeMilliseconds(i.Time).UtcDateTime).ToList();
            // Looks through the media of all items in order and takes the first whose MediaId
            // equals HeroImageId; HeroImageUri stays null when none matches.
            var hero = items.SelectMany(i => i.Media ?? new MediaItemResponse[0]).FirstOrDefault(m => m.MediaId == story.HeroImageId);
            // With no items, both StartTimeStamp and EndTimeStamp fall back to CreationTime;
            // otherwise they are the earliest and latest item times. The status uploading maps to
            // Uploading, removed maps to Deleted, and any other status to Standard.
            var information = new StoryInformation
            {
                StoryId = story.StoryId,
                ServerId = story.ServerId,
                Caption = story.Caption,
                Uri = story.Uri,
                ShortUri = story.ShortUri,
                StoryDate = story.CreationTime,
                StatusTime = story.StatusTime,
                StartTimeStamp = times.Any() ? times.Min() : story.CreationTime,
                EndTimeStamp = times.Any() ? times.Max() : story.CreationTime,
                ItemCount = items.Length,
                ItemsUploaded = items.Count(IsUploaded),
                HeroImageUri = hero == null ? null : hero.DownloadUri,
                StoryState = story.UploadStatus == StoryResponse.StoryStatus.uploading ? SharingStoryState.Uploading
                    : story.UploadStatus == StoryResponse.StoryStatus.removed ? SharingStoryState.Deleted : SharingStoryState.Standard,
            };
            information.Visibility = story.PrivateContent == YesValue ? ShareVisibility.Private : ShareVisibility.Public;
            return information;
        }

        private void RaiseStory(string storyId, SharingStoryState state)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot leave a null to invoke; handlers run on the caller's thread.
            var handler = StoryEventHandler;
            if (handler != null)
            {
                handler(this, new SharingStoryEventArgs(storyId, state));
            }
        }

        private void RaiseError(string storyId, Exception error)
        {
            var handler = ErrorEventHandler;
            if (handler != null)
            {
                handler(this, new SharingErrorEventArgs(storyId, error));
            }
        }

        private void RaisePreparing(string storyId, double progress, SharingStoryState state)
        {
            var handler = PreparingEventHandler;
            if (handler != null)
            {
                handler(this, new PreparingEventArgs(storyId, progress, state));
            }
        }
    }
}
