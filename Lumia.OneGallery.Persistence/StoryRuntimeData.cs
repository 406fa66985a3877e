/*
 * Builds the display text for a story that spans two dates and up to two locations. The
 * constructor sets a date-based caption right away. When either location is present, it also
 * starts a thread-pool work item that looks up an address and may replace Caption and Place with a
 * place name. DateRange reads only the two dates.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;
using Lumia.Location;
using Lumia.OneGallery.Common;

namespace Lumia.OneGallery.Persistence
{
    internal class StoryRuntimeData : NotifyPropertyChanged, IStoryRuntimeData
    {
        #region Members


        private readonly IQuadKeyLocation _primaryLocation;
        private readonly IQuadKeyLocation _secondaryLocation;
        private DateTime _startDate;
        private DateTime _endDate;
        private string _caption;
        /// <summary>
        /// Holds the action returned by ThreadPool.RunAsync; the work item sets it back to null
        /// when it finishes.
        /// </summary>
        private IAsyncAction _captionThread;
        private string _place;

        #endregion

        #region Contructor

        public StoryRuntimeData(IQuadKeyLocation primaryLocation, IQuadKeyLocation secondaryLocation, DateTime startDate, DateTime endDate)
        {
            _primaryLocation = primaryLocation;
            _secondaryLocation = secondaryLocation;
            _startDate = startDate;
            _endDate = endDate;
            Initialize();
        }

        #endregion

        #region Properties

        public string Caption
        {
            get { return _caption; }
            private set
            {
                if (_caption != value)
                {
                    _caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        public string Place
        {
            get { return _place; }
            set
            {
                if (_place != value)
                {
                    _place = value;
                    OnPropertyChanged("Place");
                }
            }
        }

        #endregion

        #region Initialize Methods

        private void Initialize()
        {
            // The default caption is the month name of the start date, so the third to the fifth
            // of May gives "May".
            _caption = _startDate.ToString("MMMM");

            // A story that starts and ends on the same calendar day, even at different times,
            // shows that short date instead.
            if (_startDate.Year == _endDate.Year && _startDate.Month == _endDate.Month && _startDate.Day == _endDate.Day)
            {
                _caption = _startDate.ToShortDateString();
            }

            // With both locations null, no lookup runs and the date caption stays.
            if (_primaryLocation != null || _secondaryLocation != null)
            {
                _captionThread = ThreadPool.RunAsync((workItem =>
                {
                    var result = GetPlaceCaption();
                    // Waits synchronously on the async lookup; this blocks only the pool thread
                    // running the work item.
                    result.Wait();
                    var placeCaption = result.Result;

                    // An empty result, such as from a null address, keeps the date caption and
                    // leaves Place unset.
                    if (!string.IsNullOrEmpty(placeCaption))
                    {
                        // These setters run on the worker thread, so PropertyChanged fires from
                        // that thread.
                        Caption = placeCaption;
                        Place = placeCaption;
                    }

                    _captionThread = null;
                }));
            }
        }

        private async Task<string> GetPlaceCaption()
        {
            // The primary location is looked up, or the secondary when there is no primary.
            var address = await AutoCaptionConfiguration.AddressBook.GetAddress(_primaryLocation ?? _secondaryLocation);

            if (address != null)
            {
                // An empty City yields Country. With no home address it yields City, and when the
                // country matches home it also yields City. Otherwise it yields both, so City
                // "Paris" and Country "France" with a home abroad gives "Paris, France".
                return string.IsNullOrEmpty(address.City)
                    ? address.Country
                    : AutoCaptionConfiguration.HomeAddress == null
                        ? address.City
                        : address.Country == AutoCaptionConfiguration.HomeAddress.Country
                            ? address.City
                            : string.Format("{0}, {1}", address.City, address.Country);
            }

            return string.Empty;
        }
        #endregion

        public string DateRange
        {
            get
            {
                if (_startDate.Year == _endDate.Year)
                {
                    // Equal Date values imply the same month, so this tests for the same day.
                    if (_startDate.Month == _endDate.Month && _startDate.Date == _endDate.Date)
                    {
                        return _startDate.ToShortDateString();
                    }
                    else
                    {
                        return String.Format("{0} - {1}", _startDate.ToShortDateString(), _endDate.ToShortDateString());
                    }
                }
                // Across different years, only the two year numbers are shown.
                return String.Format("{0} - {1}", _startDate.Year, _endDate.Year);
            }
        }

    }
}
