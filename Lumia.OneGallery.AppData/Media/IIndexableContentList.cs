/*
 * Adds awaitable Initialize and a read-only SelectedIndex to media content lists.
 */
using System.Threading.Tasks;
using AlbumUserControlInterface;

namespace Lumia.OneGallery.AppData.Media
{
    public interface IIndexableContentList : IMediaContentList
    {
        Task Initialize();
        int SelectedIndex { get; }
    }
}
