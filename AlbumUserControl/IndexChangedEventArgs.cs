/*
 * Event-argument classes carrying the payloads for index changes, semantic-view transitions,
 * caption changes and state saving. Each value is set only in its constructor and has a private
 * setter, so the arguments cannot be changed after they are raised.
 */
using System;
using System.Windows.Controls;

namespace AlbumUserControl
{
    /// <summary>
    /// Definition of EventArgs class for IndexChanged event
    /// </summary>
    public class IndexChangedEventArgs : EventArgs
    {
        public int Index { get; private set; }
        public string Uri { get; private set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="index">new index</param>
        /// <param name="uri">URI of the entry at the new index</param>
        public IndexChangedEventArgs(int index, string uri)
        {
            this.Uri = uri;
            this.Index = index;
        }
    }

    public class GoingToSemanticViewEventArgs : EventArgs
    {
        /// <summary>
        /// The image passed in at construction, exposed as is.
        /// </summary>
        public Image Screenshot { get; private set; }
        public GoingToSemanticViewEventArgs(Image screenshot)
        {
            Screenshot = screenshot;
        }
    }

    public class CaptionChangedEventArgs : EventArgs
    {
        public string CaptionText { get; private set; }
        public CaptionChangedEventArgs(string captionText)
        {
            CaptionText = captionText;
        }
    }

    public class SaveStateEventArgs : EventArgs
    {
        /// <summary>
        /// Typed as object, so handlers must cast it to whatever type the raiser stored.
        /// </summary>
        public object State { get; private set; }

        public SaveStateEventArgs(object state)
        {
            State = state;
        }
    }
}
