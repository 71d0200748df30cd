using System;

namespace ADCleanup
{
    /// <summary>
    /// Metadata holds the dates an object was disabled on and is due to be deleted on
    /// </summary>
    public class Metadata
    {
        public DateTime DisabledOn;
        public DateTime DeleteOn;
    }
}
