using System;
using System.Web;
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace garviRa.XRefs
{
    /// <summary>
    /// Enum for XRefs
    /// </summary>
    public enum XRefDestination : byte
    {
        /// <summary>
        /// Something went wrong.
        /// </summary>
        ERROR,
        /// <summary>
        /// ChEBI
        /// </summary>
        ChEBI,
        /// <summary>
        /// ChemSpider
        /// </summary>
        ChemSpider,
        /// <summary>
        /// The byte values follow declaration order, with ERROR as 0. Inserting or reordering
        /// members changes every later value.
        /// </summary>
        CAS,
        KEGG_Compound,
        KEGG_Reaction,
        MapMan,
        KNApSAcK_ID,
        HMDB_ID,
        PubChem_CID,
        PubChem_SID,
        CHLAMYCYC_ID,
        BRENDA,
        MetaCyc
    }

    /// <summary>
    /// Async State class for XRefs
    /// </summary>
    public struct AsyncState
    {
        /// <summary>
        /// Chooses the destination of the cross-reference request. A default struct has ERROR,
        /// since that member is 0.
        /// </summary>
        public XRefDestination xref;
        public SqlCommand cmd;
        public HttpContext context;
    }
}
