/*
 * SQL Server CLR aggregates over mass spectra. spectraAverage keeps a running mean spectrum and
 * the number of spectra folded into it; spectraAverage_BASE holds that state and serializes it.
 * udtMassSpectraAggregatePeakWise only gathers spectrum GUIDs, stores them as raw 16-byte blocks,
 * and in Terminate queries GC_Spectrum once per GUID over the context connection. Between Init,
 * Accumulate and Terminate the server may round-trip state through Write and Read, so both must
 * agree on the byte layout.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using Microsoft.SqlServer.Server;

public class spectraAverage_BASE : IBinarySerialize
{
   /// <summary>
   /// Number of spectra already averaged into spectrum; it weights the old mean in Accumulate and
   /// is written first by Write.
   /// </summary>
   protected int spectraCount;
   protected udtMassSpectra spectrum;

   public void Init()
   {
      spectrum = new udtMassSpectra();
      spectraCount = 0;
   }

   public udtMassSpectra Terminate()
   {
      return spectrum;
   }

   public void Write(BinaryWriter w)
   {
      w.Write(spectraCount);
      // The layout is this count, then spectrum.Count, then the spectrum's own data, and Read
      // consumes them in the same order.
      w.Write(spectrum.Count);
      spectrum.Write(w);
      
   }

   public void Read(BinaryReader r)
   {
      Init();
      spectraCount = r.ReadInt32();
      int count = r.ReadInt32();
      // Sets the stream end to eight bytes per entry past the current position, so spectrum.Read
      // sees just that span; 100 entries give 800 bytes.
      r.BaseStream.SetLength(r.BaseStream.Position + count * 2 * 4);
      spectrum.Read(r);
      
   }
}

[Serializable]
[Microsoft.SqlServer.Server.SqlUserDefinedAggregate(
    Format.UserDefined, 
    IsInvariantToNulls = true, 
    IsInvariantToDuplicates = false, 
    IsInvariantToOrder = false,
    IsNullIfEmpty = true,
    MaxByteSize = 8000)]
public class spectraAverage : spectraAverage_BASE
{
   /// <summary>
   /// Initializes the working class
   /// </summary>
   public void Init()
   {
      base.Init();
   }

   public udtMassSpectra Terminate()
   {
      return base.Terminate();
   }

   /// <summary>
   /// Calculates weighted sum and subsequent arithmetic mean spectrum
   /// </summary>
   /// <param name="spectrum">Covered mass spectrum</param>
   public void Accumulate(udtMassSpectra spectrum)
   {
      // Weighted running mean: the old mean times n, plus the new spectrum, divided by n + 1. With
      // n = 2, an entry whose mean is 10 and a new value of 16 give (20 + 16) / 3 = 12.
      this.spectrum = (this.spectrum * (float)spectraCount + spectrum) / (float)(spectraCount + 1);
      spectraCount += 1;
      
   }

   /// <summary>
   /// Not implemented
   /// </summary>
   /// <param name="Group"></param>
   public void Merge(spectraAverage Group)
   {
      throw new NotImplementedException("Merge");
   }
}

[Serializable]
[Microsoft.SqlServer.Server.SqlUserDefinedAggregate(
    Format.UserDefined, 
    IsInvariantToNulls = true, 
    IsInvariantToDuplicates = false, 
    IsInvariantToOrder = false,
    IsNullIfEmpty = true,
    MaxByteSize = -1)]
public struct udtMassSpectraAggregatePeakWise : IBinarySerialize
{
   private List<Guid> spectraIDs;

   /// <summary>
   /// Initializes the working class
   /// </summary>
   public void Init()
   {
      spectraIDs = new List<Guid>();
   }

   /// <summary>
   /// Passes the spectra list
   /// </summary>
   /// <param name="Value"></param>
   public void Accumulate(Guid Value)
   {
      spectraIDs.Add(Value);
   }

   /// <summary>
   /// Appends the spectra IDs of another group
   /// </summary>
   /// <param name="Group"></param>
   public void Merge(udtMassSpectraAggregatePeakWise Group)
   {
      // Identifiers are appended in order with duplicates kept, so a spectrum listed in both
      // groups is loaded twice.
      foreach (Guid id in Group.spectraIDs)
         this.spectraIDs.Add(id);      
   }

   /// <summary>
   /// Loads the covered spectra from the database
   /// </summary>
   /// <returns>Always null</returns>
   public udtMassSpectra Terminate()
   {
      List<udtMassSpectra> spectra = new List<udtMassSpectra>();

      using (SqlConnection cnn = new SqlConnection("context connection=true"))
      {
         using (SqlCommand cmd = cnn.CreateCommand())
         {
            try
            {
               cmd.CommandText = "SELECT spectrum_binary FROM GC_Spectrum WHERE id = @SpectrumID;";
               cnn.Open();

               // The parameter is added once, and only its value changes for each identifier.
               cmd.Parameters.Add("@SpectrumID", SqlDbType.UniqueIdentifier);

               foreach (Guid id in this.spectraIDs)
               {
                  cmd.Parameters["@SpectrumID"].Value = id;

                  using (SqlDataReader reader = cmd.ExecuteReader())
                  {
                     while (reader.Read())
                     {
                        spectra.Add((udtMassSpectra)reader.GetValue(0));                        
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               throw ex;
            }
            finally
            {
               cnn.Close();
            }
         }
      }

      return null;
   }

   public void Write(BinaryWriter w)
   {
      // Each GUID takes 16 raw bytes with no length prefix. MaxByteSize -1 lets the state grow
      // past 8000 bytes, beyond 500 identifiers.
      foreach(Guid id in this.spectraIDs)
         w.Write(id.ToByteArray());
   }

   public void Read(BinaryReader r)
   {
       Init();
       // The identifier count is the remaining bytes divided by 16; 48 bytes give 3, and a partial
       // trailing block is not read.
       int count = (int)((r.BaseStream.Length - r.BaseStream.Position)/16);

       for (int i = 0; i < count; i++)
          this.spectraIDs.Add(new Guid(r.ReadBytes(16)));
   }
}
