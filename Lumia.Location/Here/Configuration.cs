/*
 * Holds the culture and the application credentials sent with each request. The test flag is fixed
 * at construction and picks one of two credential pairs here. The request classes also read it to
 * choose the test host.
 */
using System.Globalization;

namespace Lumia.Location.Here
{
    public class Configuration
    {
        /// <summary>
        /// Gets the <see cref="CultureInfo">culture</see> used.
        /// </summary>
        /// <value>
        /// The culture.
        /// </value>
        public CultureInfo Culture { get; private set; }

        public string ApplicationId { get; private set; }
        public string ApplicationCode { get; private set; }
        public bool UseTestInstance { get; private set; }

        public Configuration(CultureInfo culture, bool useTestInstance = false)
        {
            Culture = culture;
            UseTestInstance = useTestInstance;

            if (UseTestInstance)
            {
                ApplicationId = "YOUR_TEST_APP_ID";
                ApplicationCode = "YOUR_TEST_APP_CODE";
            }
            else
            {
                ApplicationId = "YOUR_APP_ID";
                ApplicationCode = "YOUR_APP_CODE";
            }
        }
    }
}
