/*
 * Holds the command and HTTP context that an asynchronous RSS request carries to its callback.
 */
using System.Data.SqlClient;
using System.Web;

namespace garviRa.RSS_2_0
{
    public struct RssAsyncState
    {
        public SqlCommand cmd;
        public HttpContext context;
    }
}
