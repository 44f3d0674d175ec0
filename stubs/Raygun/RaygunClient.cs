// Stand-in for Mindscape.Raygun4Net's RaygunClient, an outside error-reporting service that NuGet
// does not serve here. It sends nothing anywhere: each exception goes to the trace listeners.
using System;
using System.Diagnostics;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        /// <summary>
        /// Reports the exception; a null exception is passed over.
        /// </summary>
        public void Send(Exception exception)
        {
            if (exception != null)
            {
                Trace.TraceError(exception.ToString());
            }
        }
    }
}
