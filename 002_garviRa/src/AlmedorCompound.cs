using System;
using System.Data.SqlClient;

namespace garviRa
{
    public class AlmedorCompound
    {
        /// <summary>
        /// State of the page tasks that look something up by one id; the Begin methods set cmd on
        /// their copy, so the callback takes the command from AsyncState.
        /// </summary>
        public struct GetSomeThingByIdAsyncParams
        {
            public Guid Id;
            public string AsyncAlmedorConnectionString;
            public SqlCommand cmd;
        }
    }
}
