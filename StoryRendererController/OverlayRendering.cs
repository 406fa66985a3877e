/*
 * Turns one story element's overlay into a bitmap. RenderTextIntoBitmap maps the element's overlay
 * type to a XAML template and to pairs of TextBlock name and text, then loads the template as a
 * Grid. It fills or collapses the named TextBlocks, lays the Grid out at a fixed 1280x720, and
 * renders it into a new WriteableBitmap of the requested size. Start and end overlays take their
 * text from the StoryLine, while the default overlay takes it from the StoryElement's date,
 * caption and location. Overlay types without a case give null instead of a bitmap.
 */
using Windows.UI;
using System.IO;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System;
using System.Windows.Media;

namespace StoryRendererController
{
    static class OverlayRendering
    {
        /// <summary>
        /// Returns null for OverlayTypeEnum.None or any unlisted value, and otherwise a width by
        /// height bitmap. Dictionary keys must match x:Name values in the chosen template. A null
        /// value collapses that TextBlock instead of leaving the template's own text.
        /// </summary>
        public static WriteableBitmap RenderTextIntoBitmap(StoryLine storyLine, StoryElement storyElement, int width, int height)
        {
            var overlayTexts = new Dictionary<string, string>();
            string overlayTemplateUri;

            switch (storyElement.OverlayType)
            {
                case StoryElement.OverlayTypeEnum.Default:
                    {
                        if (storyElement.ShowDate)
                        {
                            var theDate = storyElement.DateTime;
                            // The month abbreviation follows the current culture and is
                            // upper-cased, while the day uses the invariant culture; 5 March gives
                            // a day of 5 and a month such as MAR under an English culture.
                            var theDateMonth = theDate.ToString("MMM").ToUpper();
                            var theDateDay = theDate.Day.ToString(System.Globalization.CultureInfo.InvariantCulture);

                            overlayTexts.Add("Text_Month", theDateMonth);
                            overlayTexts.Add("Text_Day", theDateDay);

                            // Caption wins over location, and if both are null the caption
                            // TextBlock is collapsed.
                            if (storyElement.CaptionString != null)
                            {
                                overlayTexts.Add("Text_Caption", storyElement.CaptionString);
                            }
                            else if (storyElement.LocationString != null)
                            {
                                overlayTexts.Add("Text_Caption", storyElement.LocationString);
                            }
                            else
                            {
                                overlayTexts.Add("Text_Caption", null);
                            }
                        }
                        else
                        {
                            // Without a date, month and day are collapsed and the caption shows
                            // only when CaptionString is set; the location is not used on this
                            // path.
                            overlayTexts.Add("Text_Month", null);
                            overlayTexts.Add("Text_Day", null);
                            overlayTexts.Add("Text_Caption", storyElement.CaptionString);
                        }

                        overlayTemplateUri = "/StoryRendererController;component/Assets/OverlayTemplates/Default.xaml";

                        break;
                    }
                case StoryElement.OverlayTypeEnum.StartOfTheStory:
                    {
                        overlayTexts.Add("Text_Title", storyLine.NameString);
                        overlayTexts.Add("Text_Location", storyLine.LocationString);

                        overlayTemplateUri = "/StoryRendererController;component/Assets/OverlayTemplates/Start.xaml";

                        break;
                    }

                case StoryElement.OverlayTypeEnum.EndOfTheStory:
                    {
                        // The date range is shown after a fixed text prefix.
                        overlayTexts.Add("Text_DateRange", "Lumia Storyteller " + storyLine.DateRangeString);

                        overlayTemplateUri = "/StoryRendererController;component/Assets/OverlayTemplates/Ending.xaml";

                        break;
                    }
                default:
                    return null;
            }

            var bitmap = new WriteableBitmap(width, height);

            using (var streamReader = new StreamReader(Application.GetResourceStream(new Uri(overlayTemplateUri, UriKind.RelativeOrAbsolute)).Stream))
            {
                var overlay = (Grid)XamlReader.Load(streamReader.ReadToEnd());

                foreach (var overlayText in overlayTexts)
                {
                    if (overlayText.Key == null)
                    {
                        continue;
                    }

                    // Keys with no matching TextBlock in the template are skipped.
                    var textBlock = overlay.FindName(overlayText.Key) as TextBlock;

                    if (textBlock != null)
                    {
                        if (overlayText.Value != null)
                        {
                            textBlock.Text = overlayText.Value;
                        }
                        else
                        {
                            textBlock.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // Layout always happens at 1280x720 whatever size was requested; the scale
                // transform below maps that layout onto the bitmap.
                overlay.Width = 1280;
                overlay.Height = 720;

                // Call arrange / measure / arrange to align items inside overlay as expected
                overlay.Arrange(new Rect(0.0, 0.0, overlay.Width, overlay.Height));
                overlay.Measure(new Size(overlay.Width, overlay.Height));
                overlay.UpdateLayout();
                overlay.Arrange(new Rect(0.0, 0.0, overlay.Width, overlay.Height));
                overlay.UpdateLayout();

                // A transform is made only when width differs from 1280, and both axes scale by
                // height over 720, so a 640x360 target gets 0.5. The target width is not part of
                // the factor.
                var transform = width != 1280 ? new ScaleTransform()
                {
                    ScaleX = height / overlay.Height,
                    ScaleY = height / overlay.Height,
                    CenterX = 0.5,
                    CenterY = 0.5,
                } : null;
                
                bitmap.Render(overlay, transform);
                
                // Invalidate is needed after Render for the drawn overlay to show up in the
                // bitmap.
                bitmap.Invalidate();
            }

            return bitmap;
        }
    }
}
