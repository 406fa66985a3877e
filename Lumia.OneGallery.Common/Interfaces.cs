using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Lumia.Location;

namespace Lumia.OneGallery.Common
{
    public delegate void StatusChangedEventHandler(object sender, PlacesStatusChangedEventArgs e);

    public class PlacesStatusChangedEventArgs : EventArgs
    {
        public InitializationStatus Status { get; set; }
    }

    /// <summary>
    /// The rules that group items into stories.
    /// </summary>
    public interface IClusteringSettings
    {
        /// <summary>Longest gap between two shots of one story at home.</summary>
        TimeSpan TimeSpanHome { get; }

        /// <summary>Longest gap between two shots of one story away from home.</summary>
        TimeSpan TimeSpanAway { get; }

        /// <summary>Longest distance between two shots of one story at home.</summary>
        double MaxTravelHomeMeters { get; }

        /// <summary>Longest distance between two shots of one story away from home.</summary>
        double MaxTravelAwayMeters { get; }

        /// <summary>Radius around home that counts as home.</summary>
        double HomeRadiusMeters { get; }

        /// <summary>Home, or null when it is not known.</summary>
        double? HomeLatitude { get; }

        double? HomeLongitude { get; }

        /// <summary>Fewest items that make a story.</summary>
        int MinClusterSize { get; }
    }

    public interface IFavorites
    {
        Task<IList<ITimelineItem>> GetFavorites();

        Task Add(ITimelineItem item);

        Task Remove(ITimelineItem item);
    }

    /// <summary>
    /// The texts of a story that are worked out at run time.
    /// </summary>
    public interface IStoryRuntimeData : INotifyPropertyChanged
    {
        string Caption { get; }

        string Place { get; }

        string DateRange { get; }
    }

    public interface IStoryData
    {
        IStoryTimelineItem Story { get; }

        IList<IOrphanTimelineItem> Items { get; }
    }

    /// <summary>
    /// The timeline that is told to reload when its content changes.
    /// </summary>
    public interface ITimelineData
    {
        Action ContentChanged { get; }
    }

    /// <summary>
    /// Where automatic story captions find place names.
    /// </summary>
    public static class AutoCaptionConfiguration
    {
        public static IAddressBook AddressBook { get; set; }

        public static IAddress HomeAddress { get; set; }
    }
}
