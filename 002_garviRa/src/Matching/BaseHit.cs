/*
 * Holds one match of a spectrum and an analyte, with a retention index and its absolute distance
 * from the queried index.
 */
using System;

namespace garviRa.Matching
{
    public class BaseHit
    {
        private Guid _spectrumID;
        private Guid _analyteID;
        private float _ri;
        private float _riDiscrepancy;

        public Guid spectrumID
        {
            get { return _spectrumID; }
            set { _spectrumID = value; }
        }

        public Guid analyteID
        {
            get { return _analyteID; }
            set { _analyteID = value; }
        }

        public float ri
        {
            get { return _ri; }
            set { _ri = value; }
        }

        public float riDiscrepancy
        {
            get { return _riDiscrepancy; }
            set { _riDiscrepancy = value; }
        }

        /// <summary>
        /// Leaves both IDs as Guid.Empty and both numbers at zero.
        /// </summary>
        public BaseHit()
        { }

        /// <summary>
        /// The distance is taken in double before being narrowed to float: ri 1500.5 and queryRi
        /// 1498 give riDiscrepancy 2.5, always non-negative.
        /// </summary>
        public BaseHit(Guid spectrumID, Guid analyteID, double ri, float queryRi)
        {
            this.spectrumID = spectrumID;
            this.analyteID = analyteID;

            this.ri = Convert.ToSingle(ri);
            this.riDiscrepancy = Convert.ToSingle(Math.Abs(ri - queryRi));
        }

        /// <summary>
        /// Copies all four values; Guid and float are value types, so later changes to either
        /// object do not affect the other.
        /// </summary>
        public BaseHit(BaseHit other)
        {
            this.spectrumID = other.spectrumID;
            this.analyteID = other.analyteID;
            this.ri = other.ri;
            this.riDiscrepancy = other.riDiscrepancy;
        }
    }
}
