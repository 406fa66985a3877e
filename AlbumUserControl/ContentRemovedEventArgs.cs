using System;
using System.Windows.Controls;

namespace AlbumUserControl
{
	/// <summary>
	/// Contains parameters for the ContentRemoved event
	/// </summary>
	public class ContentRemovedEventArgs : EventArgs
	{
		public string Uri { get; private set; }

		public ContentRemovedEventArgs(string uri)
		{
			// Uri of the entry that was removed.
			Uri = uri;
		}
	}
}
