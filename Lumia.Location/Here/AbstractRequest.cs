/*
 * Base for service requests: each holds the shared configuration and builds its own request URI,
 * and may add HTTP headers, which are none by default.
 */
using System;
using System.Collections.Generic;

namespace Lumia.Location.Here
{
    public abstract class AbstractRequest
    {
        protected Configuration Configuration { get; private set; }

        protected AbstractRequest(Configuration configuration)
        {
            Configuration = configuration;
        }

        public abstract Uri ToUri();

        public virtual IDictionary<string,string> Headers
        {
            get { return new Dictionary<string, string>(); }
        }
    }
}
