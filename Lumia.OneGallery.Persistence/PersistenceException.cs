using System;

namespace Lumia.OneGallery.Persistence
{
    /// <summary>
    /// Exception that is thrown when TimelinePersistence+ related errors occur.
    /// </summary>
    public class PersistenceException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PersistenceException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public PersistenceException(string message) : base(message) 
        {
        }
    }
}
