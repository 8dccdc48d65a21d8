/*
 * Scalar SQL CLR functions that turn a gas chromatography retention time into a retention index. A
 * call to RiAnalyte runs RiAnalyte_Measured, which averages RiSpectrum over matching spectra.
 * RiSpectrum looks up the spectrum's chromatogram and time and calls RiChromatogram.
 * RiChromatogram reads the chromatogram's marker retention times and fits them with the chosen
 * method from the Fitting namespace. When nothing is measured, RiAnalyte_Predicted maps an index
 * stored under another method onto the requested system with a polynomial calibration. Every
 * function except GetRiSpectrum uses the in-process context connection, and they pass enum choices
 * to each other as member-name strings.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections.Generic;

using Microsoft.SqlServer.Server;

using Fitting;
using gmdRetentionIndex;

public class RI_UserDefinedFunctions{
	/// <summary>
	/// Fitting methods selectable by name. Poly1 to Poly8 become a Polynomial whose constructor
	/// argument is one more than the number in the member name. The other members dispatch to their
	/// own fitting classes in RiChromatogram.
	/// </summary>
	public enum FittingType : short
    {
        Poly1 = 1,
        Poly2 = 2,
        Poly3 = 3,
        Poly4 = 4,
        Poly5 = 5,
        Poly6 = 6,
        Poly7 = 7,
        Poly8 = 8,
        Spline = 10,
        Log = 11,
        Exp = 12,
        VanDenDool = 13,
        Kovac = 14,
        Kovac_delta = 15
    }
    public enum GcColumnType : short {
        VAR5 = 1,
        MDN35 = 2,
    }

    /// <summary>
    /// GC method id for each column type. It is used as FK_Method when reading chromatogram marker
    /// times and as FK_Targeted_GC_Method in GetRiSpectrum.
    /// </summary>
    public static readonly Dictionary<GcColumnType, Guid> MethodIDs = new Dictionary<GcColumnType,Guid>() {
        {GcColumnType.VAR5, new Guid("59d79b06-f270-40c4-94b5-95547f66fadc")},
        {GcColumnType.MDN35, new Guid("3e047434-2a85-4037-a153-5b8a7a0efe6f")}
    };
    public enum GcMarkerType : short {
        ALK = 1,
        FAME = 2,
    }
    /// <summary>
    /// The error flag of Obsolete makes any use of this enum a compile error.
    /// </summary>
    [Obsolete("nirgends referenziert",true)]
    public enum RiSource : byte {
        poly3 = 1,
        VanDenDool = 2,
    }
    /// <summary>
    /// Copies the time-to-marker pairs of a spec into the point collection used by the Log, Exp,
    /// VanDenDool, Kovac and Kovac_delta fits, with the marker's integer value as the y value.
    /// </summary>
    private static ObservationPointDictionary convert(RetentionTimeSpec rts) {
        var points = new ObservationPointDictionary();
        foreach (var poi in rts.time2index) {
            points.Add((double)poi.Key, (double)poi.Value);
        }
        return points;
    }
    /// <summary>
    /// Bundles the time to convert (RT) with the marker times of its chromatogram, keyed by
    /// retention time.
    /// </summary>
    private struct RetentionTimeSpec {
        public SqlSingle RT;
        public Dictionary<Double, RI_GoldenBook> time2index;
    }

    /// <summary>
    /// Each member name must equal a GC_Chromatogram column name, because columns are mapped back
    /// to members with Enum.Parse. The integer value of each member is the index value that its
    /// retention time is fitted to.
    /// </summary>
    public enum RI_GoldenBook : int {
        RT_C10 = 1000,
        RT_C12 = 1200,
        RT_C15 = 1500,
        RT_C18 = 1800,
        RT_C19 = 1900,
        RT_C22 = 2200,
        RT_C28 = 2800,
        RT_C32 = 3200,
        RT_C36 = 3600,
        RT_C8ME = 262320,
        RT_C9ME = 323120,
        RT_C10ME = 381020,
        RT_C12ME = 487220,
        RT_C14ME = 582620,
        RT_C16ME = 668720,
        RT_C18ME = 747420,
        RT_C20ME = 819620,
        RT_C22ME = 886620,
        RT_C24ME = 948820,
        RT_C26ME = 1006900,
        RT_C28ME = 1061700,
        RT_C30ME = 1113100
    }
    /// <summary>
    /// Reads one GC_Chromatogram row and returns its non-NULL marker columns as retention time to
    /// marker. The marker system picks the column set, and the column type picks the method id.
    /// Failures surface as RowNotInTableException or DataException. RiChromatogram catches both,
    /// because RowNotInTableException derives from DataException.
    /// </summary>
    private static Dictionary<Double, RI_GoldenBook> get_RetentionTimeSystem_by_Chromatogram(SqlConnection conn, SqlGuid chromatogram, GcMarkerType RetentionTimeSystem, GcColumnType column) {
        string sql = string.Empty;
        switch (RetentionTimeSystem) {
            case GcMarkerType.ALK:
                sql = "SELECT RT_C10, RT_C12, RT_C15, RT_C18, RT_C19, RT_C22, RT_C28, RT_C32, RT_C36 FROM GC_Chromatogram WHERE id = @ChromatogramId AND (FK_Method = @MethodId);";
                break;
            case GcMarkerType.FAME:
                sql = "SELECT RT_C8ME, RT_C9ME, RT_C10ME, RT_C12ME, RT_C14ME, RT_C16ME, RT_C18ME, RT_C20ME, RT_C22ME, RT_C24ME, RT_C26ME, RT_C28ME, RT_C30ME FROM GC_Chromatogram WHERE id = @ChromatogramId AND (FK_Method = @MethodId);";
                break;
        }

        // Keyed by time, so two markers with the same retention time make Add throw
        // ArgumentException. That exception is not a DataException.
        var time2index = new Dictionary<double, RI_GoldenBook>();
        var SqlCommand = new SqlCommand(sql, conn);
            SqlCommand.Parameters.Add("@ChromatogramId", SqlDbType.UniqueIdentifier).Value = chromatogram.Value;
            SqlCommand.Parameters.Add("@MethodId", SqlDbType.UniqueIdentifier);
            // Enum.Parse also accepts numeric strings such as "7", which produce undefined values
            // and land in the default branch.
            switch (column) {
                case GcColumnType.VAR5:
                    SqlCommand.Parameters["@MethodId"].Value = MethodIDs[GcColumnType.VAR5];
                    break;
                case GcColumnType.MDN35:
                    SqlCommand.Parameters["@MethodId"].Value = MethodIDs[GcColumnType.MDN35];
                    break;
                default:
                    throw new RowNotInTableException("the given method could not be found. [UserDefinedFunctions.get_RetentionTimeSystem_by_Chromatogram()]");
            }
        var DataReader = SqlCommand.ExecuteReader();
        
        // A chromatogram that exists but was recorded with a different method also matches no row
        // and ends here.
        if (!DataReader.HasRows) {
            DataReader.Close();
            conn.Close();
            throw new RowNotInTableException(string.Format("the chromatogram with id '{0}' could not be found.", chromatogram.ToString()));
        }
        DataReader.Read();
        // Column order follows the SELECT list. For example, a row whose RT_C12 is 7.3 and whose
        // other columns are NULL except RT_C15 at 9.1 yields {7.3: RT_C12, 9.1: RT_C15}.
        for (int i = 0; i < DataReader.FieldCount; ++i) {
            if (!DataReader.GetSqlDouble(i).IsNull) {
                time2index.Add(DataReader.GetDouble(i), (RI_GoldenBook)Enum.Parse(typeof(RI_GoldenBook), DataReader.GetName(i)));
            }
        }
        // A fit needs at least two points. With fewer, DataException makes the caller return NULL.
        if(time2index.Count <2){
            throw new DataException(string.Format("there are not enough retentiontimes of standards available in chromatogram with id '{0}' to interpolate a function.", chromatogram.ToString()));
        }
        return time2index;
    }
    /// <summary>
    /// Reads a spectrum's RT on its own context connection. A NULL RT leaves NaN, and a missing
    /// spectrum throws RowNotInTableException.
    /// </summary>
    private static SqlSingle get_RetentionTime(SqlGuid spectrum) {
        double retval = double.NaN;
        using (var cmd = new SqlCommand()) {
            using (cmd.Connection = new SqlConnection("context connection=true")) {
                cmd.CommandText = "SELECT RT FROM GC_Spectrum WHERE id = @SpectrumID;";
                cmd.Connection.Open();
                cmd.Parameters.Add("@SpectrumID",SqlDbType.UniqueIdentifier).Value = spectrum;
                using (var rdr = cmd.ExecuteReader()) {
                    if (!rdr.HasRows) {
                        rdr.Close();
                        cmd.Connection.Close();
                        throw new RowNotInTableException(string.Format("the spectrum with id '{0}' could not be found.", spectrum.ToString()));
                    }
                    rdr.Read();
                    if (!rdr.IsDBNull(0)) {
                        retval = rdr.GetDouble(0);
                    }
                    rdr.Close();
                }
                cmd.Connection.Close();
            }
        }
        return new SqlSingle(retval);
    }
	/// <summary>
	/// Returns an index already stored in GC_RI for a spectrum, rather than computing one. It opens
	/// its own connection from the given connection string. Among the matching variants, the row
	/// with the lowest v.score wins because the sort is ascending and TOP(1) is taken. The result
	/// is empty when no row matches.
	/// </summary>
	public static RetentionIndex GetRiSpectrum(Guid SpectrumID, GcColumnType column, GcMarkerType marker, string connectionstring) {
		using (var cmd = new SqlCommand()) {
			using (cmd.Connection = new SqlConnection(connectionstring)) {
				cmd.CommandText = @"
SELECT TOP(1) r.value, m.empirical
FROM         GC_RI_Variants v INNER JOIN
                      GC_RI r ON v.FK_GC_RI_Method = r.FK_GC_RI_Method AND v.FK_GC_Method = r.FK_Targeted_GC_Method INNER JOIN
                      GC_RI_Method m ON v.FK_GC_RI_Method = m.name
WHERE r.FK_GC_Spectrum = @spectrumId 
                AND r.FK_Targeted_GC_Method = @GcMethod                    
                AND r.FK_RI_Marker = @RiMarker
                AND r.dimension = @dimension
ORDER BY v.score";
				cmd.Parameters.AddWithValue("@spectrumId", SpectrumID);
				cmd.Parameters.AddWithValue("@GcMethod", MethodIDs[column]);
				// The marker is matched by its member name, for example "ALK", and only dimension
				// 1 is read.
				cmd.Parameters.AddWithValue("@RiMarker", Enum.GetName(typeof(GcMarkerType), marker));
				cmd.Parameters.AddWithValue("@dimension", 1);
				try {
					cmd.Connection.Open();
					using (var rdr = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess)) {
						if (rdr.Read()) {
							// The double value is narrowed to single precision. The second column
							// fills the empirical flag.
							return new RetentionIndex(Convert.ToSingle(rdr.GetDouble(0)), rdr.GetBoolean(1));
						} else {
							return RetentionIndex.GetEmpty();
						}
					}
				} catch (Exception exc) {
					throw exc;
				} finally {
					if (cmd.Connection.State == ConnectionState.Open) {
						cmd.Connection.Close();
					}
				}
			}
		}
	}

	/// <summary>
	/// Computes the index for a retention time within one chromatogram. A NULL time, a chromatogram
	/// that is missing or under another method, and fewer than two marker times all give NULL.
	/// Unknown argument names make Enum.Parse throw.
	/// </summary>
	[SqlFunction(DataAccess = DataAccessKind.Read)]
	public static SqlSingle RiChromatogram(SqlGuid ChromatogramID, SqlSingle RT, SqlString GC_Column, SqlString GC_Marker, SqlString DataFitting) {
		// convert string arguments
		var column = (GcColumnType)Enum.Parse(typeof(GcColumnType), GC_Column.Value);
		var marker = (GcMarkerType)Enum.Parse(typeof(GcMarkerType), GC_Marker.Value);
		var fitting = (FittingType)Enum.Parse(typeof(FittingType), DataFitting.Value);

		// neither ChromatogramID nor Column can be null
		if (RT.IsNull) { return SqlSingle.Null; }

		// get retention times
		RetentionTimeSpec spec = new RetentionTimeSpec();
		using (SqlConnection conn = new SqlConnection("context connection=true")) {
			conn.Open();
			try {
				spec.time2index = get_RetentionTimeSystem_by_Chromatogram(conn, ChromatogramID, marker, column);
			}catch(DataException){
				spec.time2index = new Dictionary<double, RI_GoldenBook>();
			}
			spec.RT = RT;
			conn.Close();
		}

        if (spec.time2index.Count < 2) { return SqlSingle.Null; }

		// do the work
		double retval = double.MinValue;
		// Turns time to marker into time to index value. For example, RT_C12 at 7.3 becomes the
		// point (7.3, 1200.0).
		Dictionary<double, double> antwort = new Dictionary<double,double>(spec.time2index.Count);
		foreach (var time in spec.time2index) {
			antwort.Add(time.Key, (double)time.Value);
		}
		switch (fitting) {
			// polynoms
			case FittingType.Poly1:
				Polynomial poly1 = new Polynomial(antwort, 2);
				retval = poly1.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly2:
				Polynomial poly2 = new Polynomial(antwort, 3);
				retval = poly2.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly3:
				Polynomial poly3 = new Polynomial(antwort, 4);
				retval = poly3.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly4:
				Polynomial poly4 = new Polynomial(antwort, 5);
				retval = poly4.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly5:
				Polynomial poly5 = new Polynomial(antwort, 6);
				retval = poly5.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly6:
				Polynomial poly6 = new Polynomial(antwort, 7);
				retval = poly6.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly7:
				Polynomial poly7 = new Polynomial(antwort, 8);
				retval = poly7.Interpolate((double)spec.RT.Value);
				break;
			case FittingType.Poly8:
				Polynomial poly8 = new Polynomial(antwort, 9);
				retval = poly8.Interpolate((double)spec.RT.Value);
				break;
			// spline3
			case FittingType.Spline:
				Spline spliny = new Spline(antwort);
				retval = spliny.Interpolate((double)spec.RT.Value);
				break;
			// powerlaw (logarithmic)
			case FittingType.Log:
				retval = Logarithmic.RI_logarithmic(convert(spec), (double)spec.RT.Value);
				break;
			// exponential
			case FittingType.Exp:
				retval = Exponential.RI_exponential(convert(spec), (double)spec.RT.Value);
				break;
			case FittingType.VanDenDool:
				retval = VanDenDool.ri(convert(spec), (double)spec.RT.Value);
				break;
			case FittingType.Kovac:
				retval = Kovac.ri(convert(spec), (double)spec.RT.Value);
				break;
			case FittingType.Kovac_delta:
				// The braces scope time2ri and the inner switch to this case.
				double delta = double.NaN;
                {
                    // Inverts the spec so each marker finds its retention time. Every marker used
                    // below must be present, or the indexer throws KeyNotFoundException.
                    Dictionary<RI_GoldenBook, double> time2ri = new Dictionary<RI_GoldenBook, double>();
                    foreach (var time in spec.time2index) {
                        time2ri.Add(time.Value, time.Key);
                    }
                    // compute reference marker depending on
                    switch (marker) {
                        case GcMarkerType.ALK:
                            // Solves (t15+d)^2 = (t12+d)(t18+d) for d, the shift that makes the
                            // three marker times a geometric sequence. For example, t12=10, t15=16
                            // and t18=24 give (256-240)/(24+10-32) = 8. Evenly spaced times make
                            // the denominator zero, so double division yields an infinite or NaN
                            // delta.
                            delta = (Math.Pow(time2ri[RI_GoldenBook.RT_C15], 2.0) - time2ri[RI_GoldenBook.RT_C12] * time2ri[RI_GoldenBook.RT_C18]) / (time2ri[RI_GoldenBook.RT_C18] + time2ri[RI_GoldenBook.RT_C12] - 2.0 * time2ri[RI_GoldenBook.RT_C15]);
                            break;
                        case GcMarkerType.FAME:
                            // This is the same three-point shift, taken over the C22, C24 and C26
                            // methyl ester times.
                            delta = (Math.Pow(time2ri[RI_GoldenBook.RT_C24ME], 2.0) - time2ri[RI_GoldenBook.RT_C22ME] * time2ri[RI_GoldenBook.RT_C26ME]) / (time2ri[RI_GoldenBook.RT_C26ME] + time2ri[RI_GoldenBook.RT_C22ME] - 2.0 * time2ri[RI_GoldenBook.RT_C24ME]);
                            break;
                        default:
                            throw new NotImplementedException(); 
                    }
                    // The spec's RT is single precision and is widened to double for the call.
                    retval = KovacDelta.ri(convert(spec), spec.RT.Value, delta);
                }
				break;
			default:
				throw new InvalidExpressionException("unknown regression method");
		}
		return (float)retval;
	}

	/// <summary>
	/// Resolves a spectrum to its chromatogram and retention time, then delegates to
	/// RiChromatogram. Any exception along the way, including a missing spectrum, ends in NULL
	/// rather than an error.
	/// </summary>
	[SqlFunction(DataAccess = DataAccessKind.Read)]
	public static SqlSingle RiSpectrum(SqlGuid SpectrumID, SqlString GC_Column, SqlString GC_Marker, SqlString DataFitting) {
		var column = (GcColumnType)Enum.Parse(typeof(GcColumnType), GC_Column.Value);
		var marker = (GcMarkerType)Enum.Parse(typeof(GcMarkerType), GC_Marker.Value);
		var fitting = (FittingType)Enum.Parse(typeof(FittingType), DataFitting.Value);

		// get the chromatogram
		SqlGuid chromatogram = SqlGuid.Null;
		double time = double.NaN;
		using (SqlConnection conn = new SqlConnection("context connection=true")) {
			// The empty catch after this block discards read errors, so a missing spectrum or NULL
			// RT leaves time at NaN.
			try {
				conn.Open();
				string sql = "SELECT FK_Chromatogram, RT FROM GC_Spectrum WHERE id = @SpectrumID;";

				SqlCommand SqlCommand = new SqlCommand(sql, conn);
					SqlCommand.Parameters.Add("@SpectrumID", SqlDbType.UniqueIdentifier).Value = SpectrumID;
				var DataReader = SqlCommand.ExecuteReader();
				if (!DataReader.HasRows) {
					DataReader.Close();
					conn.Close();
					throw new RowNotInTableException(string.Format("the spectrum with id '{0}' could not be found in the GC_Spectrum table.", SpectrumID.ToString()));
				}
				DataReader.Read();
				// A NULL FK_Chromatogram gives SqlGuid.Null. RiChromatogram then throws when it
				// reads the id's Value, and the catch below turns that into NULL.
				chromatogram = DataReader.GetSqlGuid(0);
				if (!DataReader.IsDBNull(1)) {
					time = DataReader.GetDouble(1);
				}
				DataReader.Close();
			}catch{}
			finally{conn.Close();}
		}

		// Double.CompareTo treats NaN as equal to NaN, so this detects a time that was never read.
		if (time.CompareTo(double.NaN) == 0) { return SqlSingle.Null; }
        try {
			// The parsed enums are turned back into their names because RiChromatogram takes
			// strings.
			return RiChromatogram(chromatogram, new SqlSingle(time), Enum.GetName(typeof(GcColumnType), column), Enum.GetName(typeof(GcMarkerType), marker), Enum.GetName(typeof(FittingType), fitting));
		} catch { }
        return SqlSingle.Null;
	}
	public enum AlkaneRetentionIndexGcColumnComposition : short {
		none = 0,
		VAR5 = 1,
		MDN35 = 2,
	}
	public enum Fame_Methods : short {
		RI35_EINS = 1,
		RI35_EIFIEHN = 2,
	}
	public enum Alkan_Methods : short {
		RI05_EIGTMS = 1,
		RI05_EITRAPTMS = 2,
		RI05_EITTMS = 3,
		RI05_EISTR = 4,
		RI05_EIMOR = 5,
		RI05_EIROE = 6,
		RI05_EIQTMS = 7,
	}

	/// <summary>
	/// Averages the spectrum indices of every non-excluded spectrum that shares this analyte's
	/// PELVILIN_ID and isotopomer. Spectra returning NULL are skipped, so the indices 1510, 1520
	/// and NULL give 1515. When none yield a value, the result is NULL.
	/// </summary>
	[SqlFunction(DataAccess = DataAccessKind.Read)]
	public static SqlSingle RiAnalyte_Measured(SqlGuid AnalyteID, SqlString GC_Column, SqlString GC_Marker, SqlString DataFitting) {
		// convert parameters
		var column = (GcColumnType)Enum.Parse(typeof(GcColumnType), GC_Column.Value);
		var marker = (GcMarkerType)Enum.Parse(typeof(GcMarkerType), GC_Marker.Value);
		var fitting = (FittingType)Enum.Parse(typeof(FittingType), DataFitting.Value);

		string pelvilin = string.Empty;
		SqlInt16 isotopomer = SqlInt16.Null;
		var idList = new List<Guid>();
		using(var conn=new SqlConnection("context connection=true")){
			conn.Open();
			// search the analyte table
			string sql = "SELECT PELVILIN_ID, isotopomer FROM Analyte WHERE id = @AnalyteId;";
			var cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@AnalyteId", SqlDbType.UniqueIdentifier).Value = AnalyteID;
			var rdr = cmd.ExecuteReader();
			if (rdr.HasRows) {
				rdr.Read();
				pelvilin = rdr.GetString(0);
				// GetInt16 throws if the isotopomer column is NULL. GetString throws likewise for
				// a NULL PELVILIN_ID.
				isotopomer = rdr.GetInt16(1);
				rdr.Close();
			} else {
				rdr.Close();
				conn.Close();
				throw new RowNotInTableException(string.Format("the analayte with id '{0}' could not be found in the analyte table.", AnalyteID.ToString()));
			}

			// which spectra to retrive
			if ((isotopomer == 101) || (isotopomer == 111)) {
				// Isotopomers 101 and 111 are pooled, so either one collects the spectra of both.
				sql = @"SELECT GC_Spectrum.id FROM GC_Spectrum INNER JOIN Analyte ON GC_Spectrum.FK_Analyte = Analyte.id WHERE (Analyte.PELVILIN_ID = @PELVILIN_ID) AND (Analyte.isotopomer IN (101, 111)) AND (GC_Spectrum.exclusion = 0);";
			} else {
				sql = @"SELECT GC_Spectrum.id FROM GC_Spectrum INNER JOIN Analyte ON GC_Spectrum.FK_Analyte = Analyte.id WHERE (Analyte.PELVILIN_ID = @PELVILIN_ID) AND (Analyte.isotopomer = @isotopomer) AND (GC_Spectrum.exclusion = 0)";
			}
			cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@PELVILIN_ID", SqlDbType.Char, 7).Value = pelvilin;
				// This parameter is bound in both branches, although only the second query refers
				// to it.
				cmd.Parameters.Add("@isotopomer", SqlDbType.SmallInt).Value = isotopomer.Value;
			rdr = cmd.ExecuteReader();
			while (rdr.Read()) {
				idList.Add(rdr.GetGuid(0));
			}
			rdr.Close();
			conn.Close();
		}

		// The sum is kept in double and divided only by the number of non-NULL results.
		int nonNull = 0;
		double RI = 0.0;
		foreach (Guid x in idList) {
			SqlSingle temp = SqlSingle.Null;
			temp = RiSpectrum(x, Enum.GetName(typeof(GcColumnType),column), Enum.GetName(typeof(GcMarkerType),marker), Enum.GetName(typeof(FittingType),fitting));
			if (!temp.IsNull) {
				RI += temp.Value;
				++nonNull;
			}
		}
		if (nonNull == 0) {
			return SqlSingle.Null;
		}
		return new SqlSingle(RI / nonNull);
	}

	/// <summary>
	/// Estimates an index when nothing is measured. It takes this analyte's average stored index
	/// under the first source method that has one. It then fits a polynomial from that method's
	/// per-analyte averages to the measured indices of the same analytes and evaluates it at the
	/// analyte's value. Only VAR5 with ALK and MDN35 with FAME are served. Any other pairing
	/// returns NULL.
	/// </summary>
	[SqlFunction(DataAccess = DataAccessKind.Read)]
	public static SqlSingle RiAnalyte_Predicted(SqlGuid AnalyteID, SqlString GC_Column, SqlString GC_Marker, SqlString DataFitting) {
		var column = (GcColumnType)Enum.Parse(typeof(GcColumnType), GC_Column.Value);
		var marker = (GcMarkerType)Enum.Parse(typeof(GcMarkerType), GC_Marker.Value);
		var fitting = (FittingType)Enum.Parse(typeof(FittingType), DataFitting.Value);

		// Passes only VAR5 with ALK or MDN35 with FAME. For example, VAR5 with FAME fails both
		// tests and returns NULL.
		if ((column != GcColumnType.VAR5) || (marker != GcMarkerType.ALK)) {
			if ((column != GcColumnType.MDN35) || (marker != GcMarkerType.FAME)) {
				return SqlSingle.Null;
			}
		}

		double predictor = 0.0;
		SqlSingle repsonse = SqlSingle.Null;
		string sql = string.Empty;
		System.Data.SqlClient.SqlCommand SqlCommand = null;
		using(var conn=new SqlConnection("context connection=true")){
			conn.Open();
			if (marker == GcMarkerType.ALK) {
				Alkan_Methods flag = 0;
				// Enum.GetValues returns the members in ascending value order, so the methods are
				// tried by their numbers and the first with data wins.
				foreach (Alkan_Methods x in Enum.GetValues(typeof(Alkan_Methods))) {
					SqlCommand = new SqlCommand(@"SELECT AVG(GC_RI.value) AS ri FROM GC_Spectrum INNER JOIN GC_RI ON GC_Spectrum.id = GC_RI.FK_GC_Spectrum WHERE (GC_Spectrum.FK_Analyte = @AnalyteID) AND (GC_RI.FK_GC_RI_Method = @Method) AND (GC_Spectrum.exclusion = 0);", conn);
					SqlCommand.Parameters.Add("@AnalyteID", SqlDbType.UniqueIdentifier).Value = AnalyteID.Value;
					SqlCommand.Parameters.Add("@Method", SqlDbType.VarChar, 255).Value = Enum.GetName(typeof(Alkan_Methods), x);
					var scalar = SqlCommand.ExecuteScalar();
					// AVG over no matching rows returns SQL NULL, which ExecuteScalar reports as
					// DBNull, so the search moves on to the next method.
					if (scalar != DBNull.Value) {
						predictor = Convert.ToDouble(scalar);
						flag = x;
						break;
					}
				}
				// flag stays 0 when no method matched, because 0 is not a member of the enum. In
				// that case sql stays empty and the result is NULL.
				if (flag != 0) {
					// Builds the calibration set. Each analyte with both values pairs its average
					// index under the chosen method (x) with its measured VAR5/ALK index from
					// RiAnalyte_Measured with VanDenDool (y). That function is evaluated for every
					// analyte row.
					sql = @"
                    with 
	                var5alk as (
		                select id, dbo.RiAnalyte_Measured(id, 'VAR5', 'ALK', 'VanDenDool') as value from analyte
	                ),
	                source as (
                        SELECT     GC_Spectrum.FK_Analyte AS analyte, AVG(GC_RI.value) AS value
                            FROM         GC_RI INNER JOIN
                                                  GC_Spectrum  ON GC_RI.FK_GC_Spectrum = GC_Spectrum.id
                            WHERE     (GC_RI.FK_GC_RI_Method = @method) AND (GC_Spectrum.exclusion = 0)
                            GROUP BY GC_Spectrum.FK_Analyte
                    )
	                SELECT source.value as sourcefrom, var5alk.value as var5alk FROM var5alk
		                INNER JOIN source on var5alk.id = source.analyte
	                WHERE (NOT var5alk.value is null) AND (NOT source.value IS NULL);
                    ";
					SqlCommand = new System.Data.SqlClient.SqlCommand(sql, conn);
						SqlCommand.Parameters.Add("@method", SqlDbType.VarChar, 255).Value = Enum.GetName(typeof(Alkan_Methods), flag);
				}
			} else if(marker==GcMarkerType.FAME){
				Fame_Methods flag = 0;
				foreach (Fame_Methods x in Enum.GetValues(typeof(Fame_Methods))) {
					SqlCommand = new System.Data.SqlClient.SqlCommand(@"SELECT AVG(GC_RI.value) AS ri FROM GC_Spectrum INNER JOIN GC_RI ON GC_Spectrum.id = GC_RI.FK_GC_Spectrum WHERE (GC_Spectrum.FK_Analyte = @AnalyteID) AND (GC_RI.FK_GC_RI_Method = @Method) AND (GC_Spectrum.exclusion = 0);", conn);
						SqlCommand.Parameters.Add("@AnalyteID", SqlDbType.UniqueIdentifier).Value = AnalyteID.Value;
						SqlCommand.Parameters.Add("@Method", SqlDbType.VarChar, 255).Value = Enum.GetName(typeof(Fame_Methods), x);
					var scalar = SqlCommand.ExecuteScalar();
					if (scalar != DBNull.Value) {
						predictor = Convert.ToDouble(scalar);
						flag = x;
						break;
					}
				}
				if (flag != 0) {
					// This is the same calibration as in the alkane branch, with the measured
					// MDN35/FAME VanDenDool index as the target.
					sql = @"
                    with 
	                mdn35fame as (
		                select id, dbo.RiAnalyte_Measured(id, 'MDN35', 'FAME', 'VanDenDool') as value from analyte
	                ),
	                source as (
                        SELECT     GC_Spectrum.FK_Analyte AS analyte, AVG(GC_RI.value) AS value
                            FROM         GC_RI INNER JOIN
                                                  GC_Spectrum  ON GC_RI.FK_GC_Spectrum = GC_Spectrum.id
                            WHERE     (GC_RI.FK_GC_RI_Method = @method) AND (GC_Spectrum.exclusion = 0)
                            GROUP BY GC_Spectrum.FK_Analyte
	                )
	                SELECT source.value as sourcefrom, mdn35fame.value as mdn35fame FROM mdn35fame
		                INNER JOIN source on mdn35fame.id = source.analyte
	                WHERE NOT mdn35fame.value is null AND NOT source.value IS NULL;
                    ";
					SqlCommand = new System.Data.SqlClient.SqlCommand(sql, conn);
						SqlCommand.Parameters.Add("@method", SqlDbType.VarChar, 255).Value = Enum.GetName(typeof(Fame_Methods), flag);
				}
			} else {
				throw new NotImplementedException("should never be reached!!!!");	
			}
			// When no source method matched, sql is still empty and SqlCommand is only the last
			// scalar query, so nothing is fitted and the result stays NULL.
			if (sql != string.Empty) {
				var rdr = SqlCommand.ExecuteReader();
				if (!rdr.HasRows) {
					rdr.Close();
					conn.Close();
					return SqlSingle.Null;
				}
				Polynomial poly = null;
				// Only Poly1 to Poly7 are accepted here. Any other fitting, including Spline or
				// VanDenDool, throws once calibration rows exist.
				switch (fitting) {
					case FittingType.Poly1:
						poly = new Polynomial(2);
						break;
					case FittingType.Poly2:
						poly = new Polynomial(3);
						break;
					case FittingType.Poly3:
						poly = new Polynomial(4);
						break;
					case FittingType.Poly4:
						poly = new Polynomial(5);
						break;
					case FittingType.Poly5:
						poly = new Polynomial(6);
						break;
					case FittingType.Poly6:
						poly = new Polynomial(7);
						break;
					case FittingType.Poly7:
						poly = new Polynomial(8);
						break;
					default:
						throw new ArgumentException(string.Format("data fitting `{0}` is not available here", Enum.GetName(typeof(FittingType), fitting)), "_fitting");
				}
				// Each row adds one calibration point: the source-method average first, then the
				// measured index, read as a float to match the SQL real returned by the function.
				while (rdr.Read()) {
					poly.Add(rdr.GetDouble(0), rdr.GetFloat(1));
				}
				rdr.Close();
				repsonse = new SqlSingle(poly.Interpolate(predictor));
			}
			conn.Close();
		}
		return repsonse;
	}

	/// <summary>
	/// Prefers the measured index, which is always computed with VanDenDool whatever DataFitting
	/// says. The requested fitting is used only when falling back to the predicted index.
	/// </summary>
	[SqlFunction(DataAccess = DataAccessKind.Read)]
	public static SqlSingle RiAnalyte(SqlGuid AnalyteID, SqlString GC_Column, SqlString GC_Marker, SqlString DataFitting) {
		var column = (GcColumnType)Enum.Parse(typeof(GcColumnType), GC_Column.Value);
		var marker = (GcMarkerType)Enum.Parse(typeof(GcMarkerType), GC_Marker.Value);
		var fitting = (FittingType)Enum.Parse(typeof(FittingType), DataFitting.Value);

		SqlSingle retval = RiAnalyte_Measured(AnalyteID, Enum.GetName(typeof(GcColumnType), column), Enum.GetName(typeof(GcMarkerType), marker), Enum.GetName(typeof(FittingType), FittingType.VanDenDool));
		if (retval.IsNull) {
			// Reached only when no spectrum of the analyte yields a measured value.
			retval = RiAnalyte_Predicted(AnalyteID, Enum.GetName(typeof(GcColumnType), column), Enum.GetName(typeof(GcMarkerType), marker), Enum.GetName(typeof(FittingType), fitting));
		}
		return retval;
	}
}
