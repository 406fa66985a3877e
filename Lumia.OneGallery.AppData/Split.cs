/*
 * Detaches the given items from a story and saves the result in one storage transaction. Each item
 * loses its parent and becomes protected, then the story is either deleted or rebuilt from its
 * remaining items. The detached items are inserted as standalone entries before commit, and
 * OnCompleted fires afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lumia.OneGallery.AppLogic.TimelineClustering;
using Lumia.OneGallery.Common;
using Lumia.OneGallery.Common.Utils;
using Lumia.OneGallery.Persistence;

namespace Lumia.OneGallery.AppData
{
	public class Split
	{
		public Action OnCompleted;
		private readonly IPersistentStorage _storage;

		public Split(IPersistentStorage storage)
		{
			_storage = storage;
		}

		public async Task Execute(IStoryData story, IList<IOrphanTimelineItem> items)
		{
			// Iterating a snapshot keeps the loop valid even if items is story.Items itself.
			var sourceItems = items.ToList();
			foreach (var item in sourceItems)
			{				
				item.ParentId = 0;
				item.IsProtected = true;
				story.Items.Remove(item);
			}

			story.Story.ChildrenCount = story.Items.Count;

			using (var transaction = _storage.StartTransaction())
			{
                // One remaining item or none leaves no story worth keeping.
                if (story.Story.ChildrenCount <= 1)
                {
                    await _storage.DeleteStory(story.Story, transaction.Id);
                }
				else
				{
					var storyContainer = new StoryContainer(() => new Story(), (id) => new Item(id), story.Items);
					story.Story.PrimaryLocationId = storyContainer.Story.PrimaryLocationId;
					story.Story.SecondaryLocationId = storyContainer.Story.SecondaryLocationId;
					// A count above one here guarantees First() and Last() find elements.
					story.Story.Timestamp = story.Items.First().Timestamp;
					story.Story.EndTimestamp = story.Items.Last().Timestamp;
					story.Story.Source = SourceType.ProcessedData;
					story.Story.IconImageId = story.Items.First().IconImageId;
					story.Story.IsProtected = true;
					await _storage.UpdateStory(story.Story, transaction.Id);

				}
				await _storage.InsertItems(sourceItems, transaction.Id, true, 1000);

				transaction.Commit();
			}

			// Runs only after the transaction block completes without throwing.
			DelegateHelper.SafeInvoke(OnCompleted);
		}

	}
}
