#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Navigation;
using Lumia.JpegEditDetectionLibrary;
using Lumia.Media.Packaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Windows.Storage;

namespace StoryRendererController {
    public partial class EditPage : PhoneApplicationPage {
        private bool _isNavigationInitiated;

        public EditPage() {
            InitializeComponent();
            EditTitle.Text = LocalizedStrings.GetString("NLNokiaStorytellerEditHeaderText").ToUpper();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            // Cleared on every arrival, so only a tap made during this visit counts when the page
            // is left.
            _isNavigationInitiated = false;
            base.OnNavigatedTo(e);
            // Nothing is done when this page started the navigation, when there is no back
            // history, or when the current source is some other page.
            if (e.IsNavigationInitiator || !NavigationService.CanGoBack || NavigationService.Source != new Uri("/StoryRendererController;component/EditPage.xaml", UriKind.RelativeOrAbsolute)) {
                return;
            }
            // The newest back entry is removed first, so GoBack goes to the entry before it.
            NavigationService.RemoveBackEntry();
            NavigationService.GoBack();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) {
            base.OnNavigatedFrom(e);
            // After a tap on an edit choice, a forward navigation removes the newest back entry.
            if (_isNavigationInitiated && e.NavigationMode == NavigationMode.New) {
                NavigationService.RemoveBackEntry();
                return;
            }
            // A new navigation that the page did not start, while EditPage is still the current
            // source, is turned into going back.
            if (!_isNavigationInitiated && e.NavigationMode == NavigationMode.New && NavigationService.CanGoBack && NavigationService.Source == new Uri("/StoryRendererController;component/EditPage.xaml", UriKind.RelativeOrAbsolute)) {
                NavigationService.GoBack();
            }
        }

        private void TextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            EditSelectionItem item = EditSelectionListBox.SelectedItem as EditSelectionItem;
            // Without a subscriber to the event or a selected item, the tap does nothing and the
            // flag stays false.
            if (StoryRendererInterface.Instance.StoryRendererEvent == null || item == null) {
                return;
            }
            switch (item.m_editSelection) {
                case EditSelectionEnum.SelectMusic:
                    Analytics.AnalyticsEvent(Analytics.StoryRendererAnalyticsEvent.EditSelectMusicTapped);
                    StoryRendererInterface.Instance.StoryRendererEvent(StoryRendererEventMessage.SelectMusic, null);
                    // The flag is set only after the message was sent; OnNavigatedFrom reads it.
                    _isNavigationInitiated = true;
                    break;
                case EditSelectionEnum.SelectContent:
                    Analytics.AnalyticsEvent(Analytics.StoryRendererAnalyticsEvent.EditSelectContentTapped);
                    StoryRendererInterface.Instance.StoryRendererEvent(StoryRendererEventMessage.SelectPhotos, null);
                    _isNavigationInitiated = true;
                    break;
                case EditSelectionEnum.Randomise:
                    Analytics.AnalyticsEvent(Analytics.StoryRendererAnalyticsEvent.EditRandomiseTapped);
                    StoryRendererInterface.Instance.StoryRendererEvent(StoryRendererEventMessage.Randomize, null);
                    _isNavigationInitiated = true;
                    break;
            }
        }
    }
}
