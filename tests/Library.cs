using System;

/// <summary>
/// A small library: analyte A123456 (isotopomer 2, compound Alanine, favoured metabolite) with
/// spectrum First (replica 3, RI 1500), and analyte A654321 (isotopomer 1, compound Glycine) with
/// spectra Proprietary (replica 1, RI 1300) and Second (replica 2, RI 1310). A spectrum's analyte
/// id is also its compound's id, as the project's joins read them.
/// </summary>
internal sealed class Library
{
    public readonly Guid Alanine = Guid.NewGuid(), Glycine = Guid.NewGuid(), Metabolite = Guid.NewGuid();
    public readonly Guid First = Guid.NewGuid(), Proprietary = Guid.NewGuid(), Second = Guid.NewGuid();
    public readonly Guid Chromatogram = Guid.NewGuid();

    public Library(Db db)
    {
        db.Execute("INSERT INTO GC_Method (id, code) VALUES (@p0, 'VAR5'), (@p1, 'MDN35')", RetentionIndexSqlTests.Var5, RetentionIndexSqlTests.Mdn35);
        db.Execute("INSERT INTO GC_Chromatogram (id, FK_Method, RT_C10, RT_C12, RT_C15) VALUES (@p0, @p1, 10, 12, 15)", Chromatogram, RetentionIndexSqlTests.Var5);
        db.Execute("INSERT INTO Analyte (id, PELVILIN_ID, isotopomer) VALUES (@p0, 'A123456', 2), (@p1, 'A654321', 1)", Alanine, Glycine);
        db.Execute("INSERT INTO Compound (id, name) VALUES (@p0, 'Alanine'), (@p1, 'Glycine')", Alanine, Glycine);
        db.Execute("INSERT INTO Metabolite (id) VALUES (@p0)", Metabolite);
        db.Execute("INSERT INTO FavouredAnalyteMetaboliteMapping (Analyte, Metabolite) VALUES (@p0, @p1)", Alanine, Metabolite);
        db.Execute("INSERT INTO Mapping_Analyte_Metabolite (FK_Analyte, FK_Metabolite) VALUES (@p0, @p1)", Alanine, Metabolite);
        Spectrum(db, First, Alanine, 3, "73:100 147:40 218:20", false, "Ann", new DateTime(2020, 1, 2), 1500);
        Spectrum(db, Proprietary, Glycine, 1, "73:100 102:50", true, "Bob", new DateTime(2020, 3, 4), 1300);
        Spectrum(db, Second, Glycine, 2, "73:90 102:60", false, "Bob", new DateTime(2020, 2, 3), 1310);
    }

    private void Spectrum(Db db, Guid id, Guid analyte, short replica, string peaks, bool proprietary, string authors, DateTime entered, double ri)
    {
        db.Execute("INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, spectrum_binary, proprietary, replica, authors, lib_entry_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
            id, analyte, Chromatogram, ri / 100, new udtMassSpectra(peaks), proprietary, replica, authors, entered);
        RetentionIndexSqlTests.StoredRi(db, id, "VanDenDool", RetentionIndexSqlTests.Var5, "ALK", ri);
    }
}
