/*
 * Profile type built on GmdCommon, with a format string taking one argument.
 */
using System.Xml.Serialization;

namespace garviRa
{
    public class GmdProfile : GmdCommon
    {   
        public const string gmdOnlineLink = "http://gmd.example/profile/default.aspx?XemlId={0}&ReplicaGroupId=1";

        public GmdProfile()
        { }


    }
}
