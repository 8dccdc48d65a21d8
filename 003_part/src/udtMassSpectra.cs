using Microsoft.SqlServer.Server;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;

/// <summary>
/// Peaks are kept in a SortedDictionary keyed by m/z, so every enumeration runs in ascending mass
/// order. The comparison walks below rely on that order. An empty spectrum doubles as SQL NULL.
/// Each peak is written as two 4-byte floats, so MaxByteSize 8000 holds at most 1000 peaks, which
/// is the limit the parsers truncate to.
/// </summary>
[Serializable]
[SqlUserDefinedType(Format.UserDefined, MaxByteSize = 8000)]
public class udtMassSpectra : SortedDictionary<float, float>, INullable, IBinarySerialize, ICloneable, IDisposable
{
    #region Konstruktoren
    public udtMassSpectra() {}

    public udtMassSpectra(udtMassSpectra other) : base (other) {}

    public udtMassSpectra(IEnumerable<float> moz, IEnumerable<float> intensity) : this()
    {
        if (moz == null)
            throw new ArgumentNullException("moz");
        if (intensity == null)
            throw new ArgumentNullException("intensity");

        var mozEnumerator = moz.GetEnumerator();
        var intensityEnumerator = intensity.GetEnumerator();

        bool mozEnum = mozEnumerator.MoveNext();
        bool intEnum = intensityEnumerator.MoveNext();

        // Both sequences are advanced in lockstep. A length mismatch is found only when one side
        // runs out, after the earlier pairs were added.
        while (mozEnum || intEnum)
        {
            if (mozEnum != intEnum)
                throw new ArgumentException("number of m/z values and intensities do not match.");
            //
            if (this.ContainsKey(mozEnumerator.Current))
                throw new ArgumentException("DUPLICATED m/z value: '" + mozEnumerator.Current + "'");

            //else we add what we got in both lists
            Add(mozEnumerator.Current, intensityEnumerator.Current);

            mozEnum = mozEnumerator.MoveNext();
            intEnum = intensityEnumerator.MoveNext();
        };
    }

    public udtMassSpectra(IEnumerable<KeyValuePair<float, float>> kvps) : this()
    {
        foreach (var p in kvps)
        {
            if (this.ContainsKey(p.Key))
                throw new ArgumentException("DUPLICATED m/z value: '" + p.Key + "'");
            //
            Add(p.Key, p.Value);
        }
    }

    public udtMassSpectra(IEnumerable<float> mzi) : this()
    {
        var enumerator = mzi.GetEnumerator();

        // Values alternate m/z, intensity. Example: "100:1 150:2" gives 100,1,150,2, which becomes
        // two peaks. An odd count throws once the last m/z has no partner.
        bool mozOrIntEum = enumerator.MoveNext();
        float moz;
        while (mozOrIntEum)
        {
            moz = enumerator.Current;

            if (this.ContainsKey(moz))
                throw new ArgumentException("DUPLICATED m/z value: '" + enumerator.Current + "'");

            mozOrIntEum = enumerator.MoveNext();

            if (!mozOrIntEum) //catch case where not all have information
                throw new ArgumentException("number of m/z values and intensities do not match.");

            //else we add what we got in both lists
            Add(moz, enumerator.Current);

            mozOrIntEum = enumerator.MoveNext();
        };
    }

    public udtMassSpectra(string s) : this(udtMassSpectra.splitpeaks(s)) {}

    public udtMassSpectra(MatchCollection matches) : this(matches.OfType<Match>()) {}

    public udtMassSpectra(IEnumerable<Match> matches) :
        this(matches.Select(m => Single.Parse(m.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture))) {}

    // ctor with arrays of m/z and intnsities (doubles, 8byte) Base64-encoded
    public udtMassSpectra(string str64_moz, string str64_int) :
        this(Base64DecodeDouble(str64_moz), Base64DecodeDouble(str64_int)) {}
    #endregion

    public static MatchCollection splitpeaks(string s)
    {
        // The regex takes unsigned numbers only, so any other character acts as a separator. ':',
        // '|' and a '-' that is not an exponent's sign are blanked first.
        string str = Regex.Replace(s, @"[:|]|(?<![eE])-", " ").Trim();
        var r = new Regex(@"\d+(\.\d+([eE][\-\+]\d+)?)?", RegexOptions.Compiled);
        return r.Matches(str);
    }

    /// <summary>
    /// DAS ist die Null. oder die nichts.
    /// </summary>
    public static udtMassSpectra Null { get { return new udtMassSpectra(); } }

    #region Operators

    /// <summary>
    /// adds together two spectra. If peaks overlap they become combined otherwise they are simply added.
    /// </summary>
    /// <param name="spectrum1">spectrum one</param>
    /// <param name="spectrum2">spectrum two</param>
    /// <returns>combined spectrum one</returns>
    public static udtMassSpectra operator +(udtMassSpectra spectrum1, udtMassSpectra spectrum2)
    {
        // The copy leaves spectrum1 unchanged. Peaks combine only on exactly equal masses, with no
        // tolerance.
        var result = new udtMassSpectra(spectrum1);
        
        foreach (var massSpectraMass in spectrum2.Keys)
        {
            if (result.containsPeak(massSpectraMass))
                result[massSpectraMass] = result[massSpectraMass] + spectrum2[massSpectraMass];
            else
                result.Add(massSpectraMass, spectrum2[massSpectraMass]);
        }

        return result;
    }

    public static udtMassSpectra operator *(udtMassSpectra spectrum, float factor)
    {
        // Builds a new spectrum and leaves the operand untouched. Division by zero follows float
        // rules and gives infinity or NaN.
        return new udtMassSpectra(spectrum.Select(x => new KeyValuePair<float, float>(x.Key, x.Value * factor)));
    }

    public static udtMassSpectra operator /(udtMassSpectra spectrum, float factor)
    {
        return new udtMassSpectra(
            spectrum.Select(x => new KeyValuePair<float, float>(x.Key, x.Value / factor)));
    }

    public static udtMassSpectra operator -(udtMassSpectra spectrum)
    {
        //multiplies the intensities with -1 for mirroring spectra
        return new udtMassSpectra(spectrum.Select(x => new KeyValuePair<float, float>(x.Key, -x.Value)));
    }

    #endregion

    private IEnumerable<float> getMasses()
    {
        // A snapshot of the keys is needed because setting a value through the indexer invalidates
        // a live SortedDictionary enumerator. The same holds for the key copies in the other
        // in-place loops.
        return this.Keys.ToArray();
    }

    /// <summary>
    /// applies log10 to all intensities to visualise the spectra better/ vectorial representation can still be preformed
    /// </summary>
    public udtMassSpectra Log10()
    {
        removePeaksWithZerointensity();
        foreach (var massSpectraMass in getMasses())
        {
            float t = massSpectraMass;
            this[t] = (float)Math.Log10(this[t]);
        }
        return this;
    }

    /// <summary>
    /// applies natural logarithm to all intensities to visualise the spectra better/ vectorial representation can still be preformed
    /// </summary>
    public udtMassSpectra Ln()
    {
        removePeaksWithZerointensity();
        foreach (var massSpectraMass in getMasses())
        {
            float t = massSpectraMass;
            this[t] = (float)Math.Log(this[t], Math.E);
        }
        return this;
    }

    /// <summary>
    /// merges multiple spectra to one entity. minimumPercentageRationPresentPeaks defines which peaks are included in the merged spectrum.
    /// </summary>
    /// <param name="spectraW">the spectra to merge</param>
    /// <param name="minimumPercentageRationPresentPeaks">peaks which are not represented in at least this percentage will not be present in the final spectrum</param>
    /// <returns>merged spectrum containing the intrension of representing peaks</returns>
    public static udtMassSpectra merge(IEnumerable<udtMassSpectra> spectraW, float minimumPercentageRationPresentPeaks)
    {
        var spectra = new List<udtMassSpectra>();
        spectra.AddRange(spectraW);
        //prepare and init (get enumerators)
        var result = new udtMassSpectra();
        var specenums = new Queue<SortedDictionary<float, float>.Enumerator>();
        foreach (var enumerator in spectra.Select(massSpectra => massSpectra.GetEnumerator()))
        {
            if (enumerator.MoveNext())
                specenums.Enqueue(enumerator);
        }
        float minimum = float.MaxValue;
        float addi = 0;
        int foundrep = 1;

        // The loop goes on while the share of spectra that still have peaks can reach the
        // threshold. No later mass can be present in more spectra than are still active. Example:
        // spectra A{100:10, 101:4}, B{100:20}, C{102:6} with threshold 0.6. Mass 100 is in 2/3 of
        // them and is added as (10+20)/2 = 15. Mass 101 is in only 1/3 and is skipped. Once A runs
        // out, 1/3 < 0.6 ends the loop, so 102 is never examined.
        while ((float)specenums.Count / (float)spectra.Count >= minimumPercentageRationPresentPeaks)
        {
            minimum = float.MaxValue;
            addi = 0;
            foundrep = 0;
            // Finds the smallest current mass across all active spectra. It counts how many
            // spectra have exactly that mass (no tolerance) and sums their intensities.
            foreach (var specenum in specenums)
            {
                if (specenum.Current.Key <= minimum)
                {
                    if (specenum.Current.Key < minimum)
                    {
                        minimum = specenum.Current.Key;
                        foundrep = 1;
                        addi = specenum.Current.Value;
                    }
                    else
                    {
                        foundrep++;
                        addi += specenum.Current.Value;
                    }
                }
            }
            if ((float)foundrep / (float)spectra.Count >= minimumPercentageRationPresentPeaks)
                result.Add(minimum, addi / foundrep);
            //Advance in order to advance in specenums
            foundrep = specenums.Count;
            // The queue size is read first because exhausted enumerators are dropped during this
            // pass. Each enumerator is visited exactly once, and the queue order is preserved.
            for (int i = 0; i < foundrep; i++)
            {
                if (specenums.Peek().Current.Key.CompareTo(minimum) == 0)
                {
                    // SortedDictionary enumerators are structs, so Peek() returns a copy. An
                    // enumerator must be dequeued, advanced and enqueued again, or the advance is
                    // lost.
                    var t = specenums.Dequeue();
                    if (t.MoveNext())
                        specenums.Enqueue(t);
                }
                else
                    specenums.Enqueue(specenums.Dequeue());
            }
        }
        return result;
    }
    
    #region IsNull from .net datatype-interface
    /// <summary>
    /// Emptiness is the only NULL marker, so an empty spectrum and NULL cannot be told apart.
    /// </summary>
    public bool IsNull { get { return base.Count == 0; } }
    #endregion

    /// <summary>
    /// return the intensity of a specified mass in this spectrum
    /// </summary>
    /// <param name="moz">mass of peak you want to obtain the intensity from</param>
    /// <returns>
    /// intensity of a specified mass in this spectrum if
    /// zero if no peak is present at mass
    /// </returns>
    public float getIntensity(float moz)
    {
        float inten;
        // TryGetValue leaves 0 when no peak exists at exactly this mass.
        TryGetValue(moz, out inten);
        return inten;
    }

    public float getIntervalIntensity(float min, float max)
    {
        float result = 0;
        var en = GetEnumerator();
        while (en.MoveNext())
        {
            // Both bounds are inclusive, and the scan covers every peak.
            if (en.Current.Key >= min && en.Current.Key <= max)
                result += en.Current.Value;
        }
        return result;
    }

    /// <summary>
    /// rounds each peak intensity to desired number of decimals
    /// </summary>
    public udtMassSpectra roundIntensities(int decimals)
    {
        var m = new float[Count];
        Keys.CopyTo(m, 0);
        foreach (var massSpectraMass in m)
        {
            float f = massSpectraMass;
            // Math.Round rounds half to even. Example: 0.125f to 2 decimals gives 0.12. decimals
            // must be 0 to 15, or Round throws.
            this[f] = Convert.ToSingle(Math.Round(this[f], decimals));
        }
        return this;
    }

    /// <summary>
    /// sets the intensity of a specified peak
    /// </summary>
    /// <param name="moz">peak to set</param>
    /// <param name="newIntensity">new intensity of the peak</param>
    /// <returns>spectrum with new peak entry</returns>
    public udtMassSpectra SetIntensity(float moz, float newIntensity)
    {
        //remove peak if intensity is zero
        if (newIntensity == 0.0f)
        {
            if (ContainsKey(moz))
                Remove(moz);
        }
        else if (ContainsKey(moz))
            this[moz] = newIntensity;
        else
            Add(moz, newIntensity);
        return this;
    }

    /// <summary>
    /// rescales spectrum to new maximum (base peak int)
    /// </summary>
    public udtMassSpectra rescale(float newmax)
    {
        // Example: with a base peak intensity of 50 and newmax 100, every intensity is doubled. An
        // empty spectrum throws from BasePeak.
        return this*(newmax/BasePeakIntensity);
    }

    /// <summary>
    /// removes peaks from spec at specified masses
    /// </summary>
    /// <param name="masses">the masses to remove</param>
    /// <returns>reduced spectrum</returns>
    public udtMassSpectra removePeaks(IEnumerable<float> masses)
    {
        foreach (var mass in masses)
        {
            if (ContainsKey(mass))
                Remove(mass);
        }
        return this;
    }

    /// <summary>
    /// removes peaks from spectrum above a given threshold (when? vectorspace or intensity based?)
    /// </summary>
    /// <param name="selectedMasses"></param>
    /// <returns></returns>
    public udtMassSpectra selectPeaks(IEnumerable<float> selectedMasses)
    {
        return removePeaks(Keys.Except(selectedMasses).ToList());
    }

   /// <summary>
   /// adds missing masses with zero intensity (to plot removed peaks)
   /// </summary>
    public udtMassSpectra insertPeaksWithZerointensities()
    {
        var max = this.Max(x => x.Key);
        // Fills whole masses strictly between the smallest and the largest key. Example: keys
        // 100.5 and 104 add 101, 102 and 103. An empty spectrum throws from Max.
        for (var i = (Convert.ToInt32(Math.Floor(this.Min(x => x.Key))) + 1); i < max; i++)
        {
            if (!ContainsKey(i))
                Add(i, 0);
        }
        return this;
    }

    /// <summary>
    /// removes peaks entries where the intensity is zero aka removes m/z values with no observed peak
    /// </summary>
    public udtMassSpectra removePeaksWithZerointensity()
    {
        removePeaks(this.Where(a => a.Value == 0).Select(x => x.Key).ToList());
        return this;
    }

    /// <summary>
    /// reduces fragment mass peaks that are also formed in one amu distance of more intense peak
    /// </summary>
    public udtMassSpectra removeIsotopicOrganPipes()
    {
        removePeaksWithZerointensity();
        // Candidates are collected into a list before anything is removed, so removals do not
        // cascade to further neighbours. Example: 77:10, 78:50, 79:20 marks 77 and 79, each being
        // weaker than a peak exactly 1 m/z away.
        var rem = this.Where(peak => (ContainsKey(peak.Key - 1) && peak.Value < this[peak.Key-1]) || (ContainsKey(peak.Key+1) && peak.Value < this[peak.Key+1])).Select(b=>b.Key).ToList();
        removePeaks(rem);
        return this;
    }

    /// <summary>
    /// Creates a new spectrum that contains just a part of this spectrum
    /// </summary>
    /// <param name="mozMIN">lowest mass for the new spectrum</param>
    /// <param name="mozMAX">highest mass for the new spectrum</param>
    /// <returns>new spectrum</returns>
    public udtMassSpectra getSubSpectrum(float mozMIN, float mozMAX)
    {
        // ReSharper disable CompareOfFloatsByEqualityOperator
        if (mozMIN >= mozMAX)
            throw new ArgumentException(String.Format("mozMIN must not be greater or equal than mozMax"));
        // ReSharper restore CompareOfFloatsByEqualityOperator
        return new udtMassSpectra(this.Where(p => p.Key >= mozMIN && p.Key <= mozMAX).ToList());
    }

    /// <summary>
    /// returns the intensity of the base peak
    /// </summary>
    public float BasePeakIntensity { get { return this[BasePeak]; } }

    /// <summary>
    /// returns the mass of the base peak
    /// </summary>
    public float BasePeak
    {
        get
        {
            if (!IsNull)
            {
                // OrderByDescending is stable over ascending keys, so among equal intensities the
                // lowest mass wins.
                return this.OrderByDescending(w => w.Value).First().Key;
            }
            throw new NoNullAllowedException("spectrum is null and has no peaks");
        }
    }

    public int Count { get { return IsNull ? 0 : base.Count; } }

    #region udtMassSpectra functions
    /// <summary>
    /// returns whether a specific m/z value is part of the current mass spectrum
    /// </summary>
    /// <param name="moz">mass/charge value of interest</param>
    /// <returns>true if peak at m/z available</returns>
    public bool containsPeak(float moz)
    {
        return ContainsKey(moz);
    }

    /// <summary>
    /// Creates a spectrum out of a string containing spaces, semicolons or | as dividers
    /// </summary>
    /// <param name="s">string like 100:1 150:2 200:4 300:50</param>
    /// <returns>an appropriate spectrum</returns>
    public static udtMassSpectra Parse(SqlString s)
    {
        udtMassSpectra spec;

        // An empty string and SQL NULL both map to the empty spectrum.
        if (s.IsNull || s.ToString() == string.Empty)
            return udtMassSpectra.Null;
        //
        spec = new udtMassSpectra(s.ToString());
        // Truncation keeps the serialised form within the 8000-byte limit of 1000 peaks.
        spec.truncatePeakList(1000);
        return (spec);
    }

    [return: SqlFacet(MaxSize = -1)]
    public override string ToString()
    {
        if (IsNull)
            return @"no spectra (null)";

        var s = new StringBuilder();
        foreach (var massSpectraMass in this.Keys)
        {
            float current = massSpectraMass;
            // Both numbers are formatted in the invariant culture, which the parsers read, with up
            // to ten intensity decimals and trailing zeros dropped.
            s.AppendFormat(CultureInfo.InvariantCulture, @"{0}:{1} ", current, this[current].ToString("0.##########", CultureInfo.InvariantCulture));
        }
        if (s.Length > 0)
            s.Remove(s.Length - 1, 1);
        return s.ToString();
    }

    public string ToMspString()
    {
        var sb = new StringBuilder();
        int i = 0;
        foreach (var peak in this)
        {
            i++;
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}:{1} ", peak.Key, peak.Value.ToString("0.##########", CultureInfo.InvariantCulture));
            // Five pairs per line, each line ending in a newline. An empty spectrum gives an empty
            // string.
            if (i%5==0)
                sb.AppendLine();
        }
        if (i%5!=0)
            sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Creates a spectrum out of a string containing base64-encoded masses and intensities as a string (both!) containing doubles
    /// </summary>
    /// <param name="str64_moz">base64-encoded masses</param>
    /// <param name="str64_int">base64-encoded intensities</param>
    /// <returns>an appropriate spectrum</returns>
    public static udtMassSpectra ParseBase64(SqlString str64_moz, SqlString str64_int)
    {
        if (string.IsNullOrEmpty(str64_moz.ToString()) || string.IsNullOrEmpty(str64_int.ToString()))
            return udtMassSpectra.Null;
        //
        var spec = new udtMassSpectra(str64_moz.ToString(), str64_int.ToString());
        spec.truncatePeakList(1000);
        return spec;
    }
    #endregion

    /// <summary>
    /// returns a hex string representation of the mass spectrum
    /// </summary>
    /// <returns>hex string representation as it is required by mass bank</returns>
    [return: SqlFacet(MaxSize = -1)]
    public SqlString hexSpectrum()
    {
        // Each pair takes 8 bytes, which is 16 hex characters, plus the "0x" prefix. Bytes appear
        // in the platform's float byte order.
        var result = new StringBuilder((Count * 8*2) + 2);
        result.Append(@"0x");
        byte[] b;
        foreach (var spectralPair in this)
        {
            b = BitConverter.GetBytes(spectralPair.Key);
            result.AppendFormat(@"{0:X2}{1:X2}{2:X2}{3:X2}", b[0], b[1], b[2], b[3]);
            b = BitConverter.GetBytes(spectralPair.Value);
            result.AppendFormat(@"{0:X2}{1:X2}{2:X2}{3:X2}", b[0], b[1], b[2], b[3]);
        }
        return result.ToString();
    }

    /// <summary>
    /// removes peaks below 2% intensity, applies vector normalisation and trims peaklist to 1000 peaks (required by mass bank)
    /// fire and forget
    /// </summary>
    /// <returns></returns>
    public udtMassSpectra normalizeSpectrumPriorComparison()
    {
        // Order matters here. removeLowestPeaks first scales to the base peak, so 0.02 means 2% of
        // the base peak. The Euclidean scaling comes last so that dotprod sees unit-length
        // spectra.
        removeLowestPeaks(0.02f);
        if (Count > 1000)
            truncatePeakList(1000);
        SpectralVectorNorm();
        return this;
    }

    /// <summary>
    /// performs vector normalisation with vlength = max(intensity)
    /// </summary>
    public udtMassSpectra VectorLengthNorm()
    {
        float maximum = 0;

        // An empty spectrum throws from Max. Example: intensities 50 and 25 become 1 and 0.5.
        maximum = this.Max(x => x.Value);

        var intensities = new float[Count];
        Keys.CopyTo(intensities, 0);
        foreach (var massSpectraMass in intensities)
        {
            //basically no better way available because of spectrum type --> sortedDict
            // ReSharper disable once PossibleLossOfFraction
            this[massSpectraMass] = (this[massSpectraMass] / maximum);
        }
        return this;
    }

    /// <summary>
    /// performs vector normalisation with vlength = euclideanNorm(Spectrum)
    /// </summary>
    public udtMassSpectra SpectralVectorNorm()
    {
        double euclideanNorm = 0;
        foreach (var massSpectraIntensity in this.Values)
        {
            double f = massSpectraIntensity;
            euclideanNorm += Math.Pow(f, 2);
        }

        // Example: intensities 3 and 4 give a norm of 5, so they become 0.6 and 0.8. A spectrum of
        // all zeros gives 0/0, which is NaN, for every peak.
        euclideanNorm = Math.Sqrt(euclideanNorm);

        var intensities = new float[Count];
        Keys.CopyTo(intensities, 0);
        foreach (var massSpectraMass in intensities)
        {
            //basically no better way available because of spectrum type --> sortedDict
            // ReSharper disable once PossibleLossOfFraction
            this[massSpectraMass] = (float)(this[massSpectraMass] / euclideanNorm);
        }
        return this;
    }

    /// <summary>
    /// removes peaks whose intensity is below a specified (vlength norm'ed spectrum) threshold
    /// </summary>
    /// <param name="threshold">threshold of intensity to ignore peaks</param>
    public udtMassSpectra removeLowestPeaks(float threshold)
    {
        // Intensities stay scaled to the base peak afterwards, not just filtered.
        VectorLengthNorm();
        var massArray = new float[Count];
        Keys.CopyTo(massArray, 0);
        foreach (var mass in massArray)
        {
            if (this[mass] < threshold)
                Remove(mass);
        }
        return this;
    }

    /// <summary>
    /// trims spectra so only the most intense numberOfPeaksAllowed peaks remain
    /// </summary>
    /// <param name="numberOfPeaksAllowed"></param>
    public udtMassSpectra truncatePeakList(int numberOfPeaksAllowed)
    {
        if (Count > numberOfPeaksAllowed)
        {
            var listOfIntensity = new float[Count];
            Values.CopyTo(listOfIntensity, 0);
            Array.Sort(listOfIntensity);
            // The cutoff is the intensity one rank below the kept ones. Example: intensities
            // 1,2,3,4,5 with 3 allowed gives index 5-4 = 1, so the cutoff is 2 and three peaks
            // remain. Ties at the cutoff can leave fewer than the allowed number.
            var intLimit = listOfIntensity[listOfIntensity.Length - (numberOfPeaksAllowed + 1)]; //numberOfPeaksAllowed = 1000 so index in list (1000+1) requires -1
            //Achtung alle peaks die gleich des cutoffs sind werden entfernt
            var massArray = new float[Count];
            Keys.CopyTo(massArray, 0);
            foreach (var mass in massArray)
            {
                if (this[mass] <= intLimit)
                    Remove(mass);
            }
        }
        return this;
    }

    /// <summary>
    /// builds a copy of this spectra with peaks only in masses also present in master (sorted enumerable,
    /// so the order with the best fit is kept for comparison)
    /// </summary>
    /// <param name="master">new mass values are taken from master</param>
    public udtMassSpectra selectForward(udtMassSpectra master)
    {
        return selectForward((IEnumerable)master.Keys);
    }

    /// <summary>
    /// builds a copy of this spectra with peaks only in masses also present in master (sorted enumerable,
    /// so the order with the best fit is kept for comparison) required due to overloading of comparable
    /// </summary>
    /// <param name="masses">masses of which only pairs, both in masses and result will be kept</param>
    public udtMassSpectra selectForward(IEnumerable masses)
    {
        var resultspec = new udtMassSpectra();
        // Each item is unboxed as float, so any other element type throws InvalidCastException.
        // Masses match exactly.
        foreach (float b in masses)
        {
            if (ContainsKey(b))
                resultspec.Add(b, this[b]);
        }
        return resultspec;
    }

    /// <summary>
    /// builds a copy of this spectra with peaks only close (defined by tolerance) to any peaks present in master (sorted
    /// enumerable, so the order with the best fit is kept for comparison) the result is compatible to dotProduct-functions.
    /// </summary>
    /// <param name="master">new mass values are taken AND peaks close to master.key +-tolerance are withheld</param>
    /// <param name="tolerance">distance of peaks that can still present the kept peak masses</param>
    public udtMassSpectra selectForward(udtMassSpectra master, float tolerance)
    {
        return selectForward(master.Keys, tolerance);
    }

    /// <summary>
    /// builds a copy of this spectra with peaks only close (defined by tolerance) to any peaks present in master (sorted
    /// enumerable, so the order with the best fit is kept for comparison) the result is compatible to other comparison-functions.
    /// LeftToRight Walk method
    /// </summary>
    /// <param name="masses">entities at masses kept AND peaks close to master.key +-tolerance are withheld</param>
    /// <param name="tolerance">distance of peaks that can still present the kept peak masses</param>
    /// <returns>Spectrum with peaks only within the defined tolerances</returns>
    public udtMassSpectra selectForward(IEnumerable<float> masses, float tolerance)
    {
        var resultspec = new udtMassSpectra();
        var spectrumEnumerator = GetEnumerator();
        var massesEnumerator = masses.GetEnumerator();
        bool spect = spectrumEnumerator.MoveNext();
        bool mass = massesEnumerator.MoveNext();
        // A left-to-right walk over two ascending sequences. A match consumes one item from each
        // side, so a mass pairs with at most one peak. The masses must be ascending. Example:
        // peaks 100 and 101, masses {100.3}, tolerance 0.5: only 100 is kept.
        while (spect || mass)
        {
            if (spect && mass && (Math.Abs(spectrumEnumerator.Current.Key - massesEnumerator.Current) <= tolerance))
            {
                resultspec.Add(spectrumEnumerator.Current.Key, spectrumEnumerator.Current.Value);
                spect = spectrumEnumerator.MoveNext();
                mass = massesEnumerator.MoveNext();
                continue;
            }
            //coming down here when no hit, but can not advance because of end of spec enum
            if (mass && (!spect || !mass || !(spectrumEnumerator.Current.Key < massesEnumerator.Current)))
            {
                // With no match, masses advance when the spectrum is exhausted or its current peak
                // is not below the current mass. Otherwise the spectrum advances.
                mass = massesEnumerator.MoveNext();
            }
            else
            {
                spect = spectrumEnumerator.MoveNext();
            }
        }
        return resultspec;
    }

    /// <summary>
    /// returns a textual representation of he intensities limited by an minimum and maximum mass
    /// </summary>
    /// <param name="minMoZ">minimum mass</param>
    /// <param name="maxMoZ">maximum mass</param>
    /// <returns>semicolon separated string of intensity values for each whole mass/charge between the minimum und maximum mass</returns>
    [return: SqlFacet(MaxSize = -1)]
    public string nominalIntensitys(int minMoZ, int maxMoZ)
    {
        if (minMoZ > maxMoZ)
            throw new ArgumentException(String.Format(@"error max must be greater than min (min:{0}, max:{1}", minMoZ, maxMoZ));
        //
        var s = new StringBuilder();

        // Both ends of the range are inclusive.
        for (int i = minMoZ; i <= maxMoZ; i++)
        {
            var temp = (float) 0;
            // The int is converted to a float key, so only whole-number masses are found. Missing
            // ones print as 0, in the invariant culture so that no decimal comma meets a separator.
            TryGetValue(i, out temp);
            s.AppendFormat(CultureInfo.InvariantCulture, @"{0},", temp);
        }
        if (s.Length > 0)
            s.Remove(s.Length - 1, 1);    //remove last 

        return s.ToString();
    }

    /// <summary>
    /// returns a textual representation of he peak occurrence limited by an minimum and maximum mass
    /// </summary>
    /// <param name="minMoZ">minimum mass</param>
    /// <param name="maxMoZ">maximum mass</param>
    /// <returns>semicolon separated string of intensity values for each whole mass/charge between the minimum und maximum mass</returns>
    [return: SqlFacet(MaxSize = -1)]
    public string booleanPeakRepresentation(int minMoZ, int maxMoZ)
    {
        if (minMoZ > maxMoZ)
            throw new ArgumentException(String.Format(@"error max must be greater than min (min:{0}, max:{1}", minMoZ, maxMoZ));
        var s = new StringBuilder();

        for (int i = minMoZ; i <= maxMoZ; i++)
        {
            s.AppendFormat(@"{0},", (ContainsKey(i) ? "1" : "0"));
        }
        if (s.Length > 0)
            s.Remove(s.Length - 1, 1);    //remove last , or ;
        return s.ToString();
    }

    /// <summary>
    /// returns the distance between peaks in the spectrum in a limited interval
    /// includes distances higher or lower than the defined interval
    /// </summary>
    /// <param name="minimalFragmentSize">lower ontainment range</param>
    /// <param name="maximalFragmentSize">upper ontainment range</param>
    /// <returns></returns>
    [return: SqlFacet(MaxSize = -1)]
    public string nominalBreakupProducts(int minimalFragmentSize, int maximalFragmentSize)
    {
        if (minimalFragmentSize > maximalFragmentSize)
            throw new ArgumentException(String.Format(@"error max must be greater than min (min:{0}, max:{1}", minimalFragmentSize, maximalFragmentSize));
        //
        var abstandsHisto = new SortedDictionary<int, int>();
        var peaks = new float[Count];
        this.Keys.CopyTo(peaks, 0);

        for (int i = 0; i < peaks.Length - 1; i++)
        {
            for (int j = i+1; j < peaks.Length; j++)
            {
                // Masses are truncated before subtracting, and keys ascend, so every distance is
                // non-negative. Example: 100.7 and 150.2 give 50. All pairs are compared, so the
                // cost grows with the square of the peak count.
                var abstand = (int) (peaks[j]) - (int) (peaks[i]);
                if (abstandsHisto.ContainsKey(abstand))
                    abstandsHisto[abstand]++;
                else
                    abstandsHisto.Add(abstand, 1);
                
            }
        }
        //hier ist Platz f'r besseres ( skalierung oder tief-hoch interators für die braucht hier don't care) 
        var s = new StringBuilder();
        int current = 0;
        // Prints one count for every distance from min to max inclusive, with 0 where none
        // occurred.
        for (int i = minimalFragmentSize; i <= maximalFragmentSize; i++)
        {
            if (abstandsHisto.TryGetValue(i, out current))
                s.AppendFormat(@"{0},", current);
            else
                s.Append("0,");
        }
        if (s.Length > 0)
            s.Remove(s.Length - 1, 1);    //remove last 

        return s.ToString();
    }

    /// <summary>
    /// quadratic sum of peak differences
    /// </summary>
    /// <param name="a">spectrum to compare against</param>
    /// <param name="WindowSize">window size</param>
    /// <returns>RMSD</returns>
    public float euclidean(udtMassSpectra a, float WindowSize)
    {
        int count = 0;
        double num = 0;
        var specief = GetEnumerator();
        var aspecief = a.GetEnumerator();

        bool specNext = specief.MoveNext();
        bool aspecNext = aspecief.MoveNext();
        while (specNext || aspecNext)
        {
            // Each matched pair and each unmatched peak adds one to the count, so the result is a
            // root mean square over those terms.
            count++;
            if (specNext && aspecNext && (Math.Abs(specief.Current.Key - aspecief.Current.Key) <= WindowSize))
            {
                // Triangular weight: 1 at equal masses, falling to 0 at WindowSize. Example:
                // window 0.5 and difference 0.25 give a factor of 0.5. WindowSize must be above
                // zero, because an exact match would otherwise give 0/0.
                double scalefac = 1 - (Math.Abs((specief.Current.Key - aspecief.Current.Key))/(WindowSize));
                num += Math.Pow((scalefac*(specief.Current.Value - aspecief.Current.Value)), 2);
                specNext = specief.MoveNext();
                aspecNext = aspecief.MoveNext();
            }
            else
            {
                // Peaks without a partner inside the window add their full squared intensity.
                if (aspecNext && (!specNext || !aspecNext || !(specief.Current.Key < aspecief.Current.Key)))
                {
                    num += Math.Pow(aspecief.Current.Value, 2);
                    aspecNext = aspecief.MoveNext();
                }
                else
                {
                    num += Math.Pow(specief.Current.Value, 2);
                    specNext = specief.MoveNext();
                }
            }
        }
        // Two empty spectra give 0/0 here, which is NaN.
        return Convert.ToSingle(Math.Sqrt(num/count));
    }

    /// <summary>
    /// returns one minus the weighted dot product of two mass spectra considering tolerance window
    /// </summary>
    /// <param name="a">spectra to compare</param>
    /// <param name="WindowSize">tolerance between peaks</param>
    /// <returns></returns>
    public float dotprod(udtMassSpectra a, float WindowSize)
    {
        double dpSum = 0;
        var specief = GetEnumerator();
        var aspecief = a.GetEnumerator();
        bool specNext = specief.MoveNext();
        bool aspecNext = aspecief.MoveNext();
        double weightfac;
        while (specNext || aspecNext)
        {
            if (specNext && aspecNext && (Math.Abs(specief.Current.Key - aspecief.Current.Key) <= WindowSize))
            {
                // weight factor by dMass with triangle shaped window
                weightfac = 1 - (Math.Abs((specief.Current.Key - aspecief.Current.Key))/WindowSize);
                dpSum += weightfac*specief.Current.Value*aspecief.Current.Value;
                specNext = specief.MoveNext();
                aspecNext = aspecief.MoveNext();
            }
            else
            {
                if (aspecNext && (!specNext || !aspecNext || !(specief.Current.Key < aspecief.Current.Key)))
                    aspecNext = aspecief.MoveNext();
                else
                    specNext = specief.MoveNext();
            }
        }
        // For two spectra already scaled by SpectralVectorNorm, the sum is a tolerance-weighted
        // cosine. The result runs from 0 for identical spectra to 1 for no overlap.
        return Convert.ToSingle(1 - dpSum);
    }

    /// <summary>
    /// number of masses present in this or spec
    /// </summary>
    /// <param name="a">spectrum to compare</param>
    /// <param name="WindowSize">window size</param>
    /// <returns>hamming distance</returns>
    public int hamming(udtMassSpectra a, float WindowSize)
    {
        int count = 0;
        var specief = GetEnumerator();
        var aspecief = a.GetEnumerator();

        bool specNext = specief.MoveNext();
        bool aspecNext = aspecief.MoveNext();
        while (specNext || aspecNext)
        {
            if (specNext && aspecNext && (Math.Abs(specief.Current.Key - aspecief.Current.Key) <= WindowSize))
            {
                specNext = specief.MoveNext();
                aspecNext = aspecief.MoveNext();
            }
            else
            {
                // Every peak in either spectrum without a partner inside the window counts once.
                count++;                
                if (aspecNext && (!specNext || !aspecNext || !(specief.Current.Key < aspecief.Current.Key)))
                    aspecNext = aspecief.MoveNext();
                else
                    specNext = specief.MoveNext();
            }
        }
        return count;
    }

    /// <summary>
    /// only counts masses once if present in both spectra, useful for indicating recognition rate
    /// </summary>
    /// <param name="a">spectrum to compare</param>
    /// <param name="WindowSize"></param>
    /// <returns>jaccard distance</returns>
    public float jaccard(udtMassSpectra a, float WindowSize)
    {
        int doubleCount = 0;
            // number of masses hit perfect (paar within the window return r1=1); count once for one match (JACCARD)
        int singleCount = 0; //number of masses with no partner within the window; count both for one match (JACCARD)

        var specEnumerator = GetEnumerator();
        var aspecEnumerator = a.GetEnumerator();

        bool specNext = specEnumerator.MoveNext();
        bool aspecNext = aspecEnumerator.MoveNext();

        while (specNext || aspecNext)
        {
            if (specNext && aspecNext && (Math.Abs(specEnumerator.Current.Key - aspecEnumerator.Current.Key) <= WindowSize))
            {
                doubleCount++;
                specNext = specEnumerator.MoveNext();
                aspecNext = aspecEnumerator.MoveNext();
            }
            else
            {
                singleCount++;
                if (aspecNext && (!specNext || !aspecNext || !(specEnumerator.Current.Key < aspecEnumerator.Current.Key)))
                    aspecNext = aspecEnumerator.MoveNext();
                else
                    specNext = specEnumerator.MoveNext();
            }
        }
        // The share of unmatched peaks among all matched pairs and unmatched peaks. Two empty
        // spectra give 0/0, which is NaN.
        return Convert.ToSingle(singleCount)/Convert.ToSingle(doubleCount + singleCount);
    }

    /// <summary>
    /// not really working after considerate tests, deprecated!
    /// </summary>
    /// <param name="a"></param>
    /// <param name="WindowSize"></param>
    /// <returns></returns>
    public float s12GowerLegendreDist(udtMassSpectra a, float WindowSize)
    {
        // Summation of (x_ik)*(y_ik) , where i = 1...N over all elements of X and Y
        var specief = GetEnumerator();
        var aspecief = a.GetEnumerator();

        int n11 = 0; //number of masses hit perfect (paar within the window return r1=1); count once for one match (JACCARD)
        int n10 = 0; // number of masses with no partner within the window; count both for one match (JACCARD) // no partner for X
        int n01 = 0; // number of masses with no partner within the window; count both for one match (JACCARD) // no partner for Y

        bool specNext = specief.MoveNext();
        bool aspecNext = aspecief.MoveNext();

        while (specNext || aspecNext)
        {
            if (specNext && aspecNext && (Math.Abs(specief.Current.Key - aspecief.Current.Key) <= WindowSize))
            {
                n11++;
                specNext = specief.MoveNext();
                aspecNext = aspecief.MoveNext();
            }
            else
            {
                if (aspecNext && (!specNext || !aspecNext || !(specief.Current.Key < aspecief.Current.Key)))
                {
                    n01++;
                    aspecNext = aspecief.MoveNext();
                }
                else
                {
                    n10++;
                    specNext = specief.MoveNext();
                }
            }
        }
        return Convert.ToSingle(Math.Sqrt(1 - (n11/Math.Sqrt((n11 + n10)*(n11 + n01)))));
    }

    #region serialization (binary IO) of spectra
    /// <summary>
    /// Each peak takes 8 bytes, two 4-byte singles in the key-then-value order that Write uses.
    /// Example: a 24-byte stream yields 3 peaks. Trailing bytes short of a full pair are ignored. A
    /// repeated mass makes Add throw.
    /// </summary>
    public void Read(BinaryReader r)
    {
        //does not need to check whether end of file reached
        int nums = (int) ((r.BaseStream.Length - r.BaseStream.Position)/8); //8 bytes per double
        for (int i = 0; i < nums; i++)
            Add(r.ReadSingle(), r.ReadSingle());
    }

    public void Write(BinaryWriter w)
    {
        // Pairs come out in ascending mass order, so Read rebuilds the same ordering.
        foreach (var spectralPair in this)
        {
            w.Write(spectralPair.Key);
            w.Write(spectralPair.Value);
        }
    }

    public static udtMassSpectra Deserialise(string base63encodedString)
    {
        var res = new udtMassSpectra();
        try
        {
            using (var memory = new MemoryStream(Convert.FromBase64String(base63encodedString)))
            {
                using (var reader = new BinaryReader(memory))
                {
                    res.Read(reader);
                }
            }
        }
        catch (ArgumentNullException argumentNullException)
        {
            throw new Exception("Argument Null Exception in Deserialise", argumentNullException);
        }
        catch (FormatException formatException)
        {
            throw new Exception("Format Exception in Deserialise", formatException);
        }
        // An empty decoded spectrum comes back as a C# null, not as an empty instance.
        if (res.Count == 0)
            res = null;
        return res;
    }

    public string Serialise()
    {
        string TempResult;
        using (udtMassSpectra thisCopy = new udtMassSpectra(this))
        {
            using (var memory = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memory))
                {
                    // Zero-intensity peaks are dropped on the copy only, so this spectrum keeps
                    // them.
                    thisCopy.removePeaksWithZerointensity();
                    thisCopy.Write(writer);
                    // GetBuffer returns the whole internal buffer, which can be longer than the
                    // written data, so the length is bounded by memory.Length.
                    TempResult = Convert.ToBase64String(memory.GetBuffer(), 0, (int) (memory.Length), Base64FormattingOptions.None);
                }
            }
        }
        return TempResult;
    }
    #endregion

    #region base64 and IO
    /// <summary>
    /// expects a UTF8 String and returns it as Base64-Version
    /// </summary>
    public static SqlString Encode(SqlString str)
    {
        //UTF8 to mouldable bytes
        byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(str.ToString());
        //Return encoded bytes to normal str
        return Convert.ToBase64String(encData_byte);
    }

    /// <summary>
    /// expects a string containing doubles encoded as base64 and returns them as a float-list
    /// </summary>
    public static List<float> Base64DecodeDouble(string str)
    {
        int i = 0;
        var data = Convert.FromBase64String(str);
        var values = new List<float>();
        // The byte length must be a multiple of 8, because a partial final value makes
        // BitConverter throw. Byte order is the platform's.
        while (8*i < data.Length)
            values.Add((float)BitConverter.ToDouble(data, 8*i++));
        return values;
    }

    /// <summary>
    /// returns an SqlString with a utf-8 string representation of the decoded input
    /// </summary>
    public static SqlString Base64DecodeDouble2Str(string str)
    {
        var s = new StringBuilder();
        foreach (var i in Base64DecodeDouble(str))
        {
            float i1 = i;
            s.AppendFormat(@" {0}", i1);
        }
        // Remove drops the leading space. An empty decode leaves nothing to remove and throws.
        return s.Remove(0, 1).ToString();
    }

    public static List<float> Base64DecodeFloat(SqlString str)
    {
        int i = 0;
        var data = Convert.FromBase64String(str.ToString());
        var values = new List<float>();
        // The byte length must be a multiple of 4, for the same reason.
        while (4*i < data.Length)
            values.Add(BitConverter.ToSingle(data, 4*i++));
        return values;
    }

    public static SqlString Base64DecodeFloat2Str(SqlString str)
    {
        var s = new StringBuilder();
        foreach (var i in Base64DecodeFloat(str))
        {
            float i1 = i;
            s.AppendFormat(@" {0}", i1);
        }
        return s.Remove(0, 1).ToString();
    }
    #endregion
    
    /// <summary>
    /// returns the mass spectrum as datatable!
    /// </summary>
    /// <returns>dataTable with one row representing the spectrum</returns>
    public DataTable getDataTable()
    {
        var result = new DataTable();
        var content = new ArrayList(Count);
        foreach (var key in Keys)
        {
            float temp = key;
            // Column names round the mass to a whole number, so 100.2 and 100.4 both become
            // "0100", and the second Add throws DuplicateNameException.
            result.Columns.Add(temp.ToString("0000"), typeof (float));
            content.Add(this[temp]);
        }
        result.Rows.Add(content.ToArray());
        return result;
    }
    #region Info about Assembly -- copied from not really usefull source
    public string version
    {
        get
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format(@"Info über {0}", AssemblyTitle));
            sb.AppendLine((AssemblyProduct));
            sb.AppendLine(String.Format(@"Version {0}", AssemblyVersion));
            sb.AppendLine((AssemblyCopyright));
            sb.AppendLine((AssemblyCompany));
            sb.AppendLine((AssemblyDescription));
            return sb.ToString();
        }
    }

    public string AssemblyTitle
    {
        get
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute),
                                                                                      false);
            if (attributes.Length > 0)
            {
                AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute) attributes[0];
                if (titleAttribute.Title != "")
                {
                    return titleAttribute.Title;
                }
            }
            // Used when no title attribute exists or its title is empty.
            return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
        }
    }

    public string AssemblyVersion
    {
        get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
    }

    public string AssemblyDescription
    {
        get
        {
            object[] attributes =
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyDescriptionAttribute) attributes[0]).Description;
        }
    }

    public string AssemblyProduct
    {
        get
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof (AssemblyProductAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyProductAttribute) attributes[0]).Product;
        }
    }

    public string AssemblyCopyright
    {
        get
        {
            object[] attributes =
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCopyrightAttribute) attributes[0]).Copyright;
        }
    }

    public string AssemblyCompany
    {
        get
        {
            object[] attributes =
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCompanyAttribute) attributes[0]).Company;
        }
    }
    #endregion

    #region IClonable and IDisposible

    public object Clone()
    {
        return new udtMassSpectra(this);
    }

    public void Dispose()
    {
        // Disposing only empties this instance, so a copy made earlier keeps its peaks.
        Clear();
    }
    #endregion

    public static udtMassSpectra GetMassBankSpectrum(string threeCollumnSpectrum) //three collumn spectrum divided by return
    {
        //mass intensity derivedIntensity
        var rx = new Regex(@"^\s*(?<mass>(\d|\.)+)\s(?<int1>(\d|\.)+)\s(?<int2>(\d|\.)+)$", RegexOptions.Compiled | RegexOptions.Singleline);
        var result = new udtMassSpectra();
        Match currentMatch;
        string s;
        using (StringReader sr = new StringReader(threeCollumnSpectrum))
        {
            while ((s = sr.ReadLine()) != null)
            {
                currentMatch = rx.Match(s);
                // Only the first intensity column is kept. A line that does not match gives empty
                // groups, and float.Parse then throws.
                result.Add(float.Parse(currentMatch.Groups["mass"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture),
                           float.Parse(currentMatch.Groups["int1"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture));
            }
        }
        return result;
    }
}
