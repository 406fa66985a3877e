using System;
using System.Collections.Generic;

namespace Lumia.OneGallery.Common.Places
{
    /// <summary>
    /// A place on the map: where, how many items and the newest date.
    /// </summary>
    public interface IPlaceDateCount
    {
        string LocationId { get; }

        int Count { get; }

        DateTime MaxDate { get; }

        double Latitude { get; }

        double Longitude { get; }
    }

    public class PlaceDateCount : IPlaceDateCount
    {
        public string LocationId { get; set; }

        public int Count { get; set; }

        public DateTime MaxDate { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    /// <summary>
    /// A place of one zoom level with its parent and children on the other levels.
    /// </summary>
    public interface IPlace
    {
        IPlaceDateCount PlaceInfo { get; }

        IPlace Parent { get; }

        IList<IPlace> Children { get; }
    }

    /// <summary>
    /// The places of the timeline's items for each zoom level.
    /// </summary>
    public interface IPlacesModel
    {
        InitializationStatus Status { get; }

        IList<ITimelineItem> Items { get; }

        List<IPlace> GetPlaces(int zoomLevel);

        void Refresh(IList<ITimelineItem> items);
    }

    /// <summary>
    /// A list of place highlights.
    /// </summary>
    public interface IPlacesData
    {
        event StatusChangedEventHandler StatusChanged;

        InitializationStatus Status { get; }

        IList<IPlaceDateCount> Items { get; }

        void Refresh(IList<ITimelineItem> items);
    }
}
