-- Schema of the GC-MS metabolite database (T-SQL for SQL Server; the stand-in in
-- stubs/SqlServer runs it as it is). Batches are separated by GO.

CREATE SCHEMA spectra
GO
CREATE SCHEMA xeml
GO
CREATE SCHEMA profile
GO
CREATE SCHEMA tf
GO

-- CLR code of 003_part and 001_gmdRetentionIndex; a deployment gives the paths of the built assemblies.
CREATE ASSEMBLY MassSpectra FROM 'MassSpectra.dll' WITH PERMISSION_SET = SAFE
GO
CREATE ASSEMBLY gmdRetentionIndex FROM 'gmdRetentionIndex.dll' WITH PERMISSION_SET = SAFE
GO
CREATE TYPE dbo.udtMassSpectra EXTERNAL NAME MassSpectra.[udtMassSpectra]
GO

CREATE TABLE dbo.GC_Method (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    code varchar(50) NOT NULL
);
CREATE TABLE dbo.GC_Chromatogram (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    FK_Method uniqueidentifier NOT NULL,
    RT_C10 float NULL, RT_C12 float NULL, RT_C15 float NULL, RT_C18 float NULL, RT_C19 float NULL,
    RT_C22 float NULL, RT_C28 float NULL, RT_C32 float NULL, RT_C36 float NULL,
    RT_C8ME float NULL, RT_C9ME float NULL, RT_C10ME float NULL, RT_C12ME float NULL, RT_C14ME float NULL,
    RT_C16ME float NULL, RT_C18ME float NULL, RT_C20ME float NULL, RT_C22ME float NULL, RT_C24ME float NULL,
    RT_C26ME float NULL, RT_C28ME float NULL, RT_C30ME float NULL
);
CREATE TABLE dbo.Analyte (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    PELVILIN_ID char(7) NULL,
    isotopomer smallint NULL
);
CREATE TABLE dbo.Compound (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    name varchar(255) NULL
);
CREATE TABLE dbo.Metabolite (
    id uniqueidentifier NOT NULL PRIMARY KEY
);
CREATE TABLE dbo.Mapping_Analyte_Metabolite (
    FK_Analyte uniqueidentifier NOT NULL,
    FK_Metabolite uniqueidentifier NOT NULL
);
CREATE TABLE dbo.FavouredAnalyteMetaboliteMapping (
    Analyte uniqueidentifier NOT NULL PRIMARY KEY,
    Metabolite uniqueidentifier NOT NULL
);
CREATE TABLE dbo.Mapping_Compound_Link (
    FK_Compound uniqueidentifier NOT NULL,
    FK_Link_repository varchar(50) NOT NULL,
    value varchar(255) NOT NULL
);
CREATE TABLE dbo.ReferenceSubstance (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    FK_Compound_id uniqueidentifier NULL,
    date_in datetime NULL
);
CREATE TABLE dbo.StructuralKey (
    FK_Compound uniqueidentifier NOT NULL
);
CREATE TABLE dbo.GC_Spectrum (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    FK_Analyte uniqueidentifier NULL,
    FK_Chromatogram uniqueidentifier NULL,
    RT float NULL,
    spectrum_binary udtMassSpectra NULL,
    proprietary bit NOT NULL DEFAULT 0,
    exclusion bit NOT NULL DEFAULT 0,
    exclusion_reasoning1 varchar(255) NULL,
    exclusion_reasoning2 varchar(255) NULL,
    replica smallint NULL,
    rank smallint NULL,
    PEG_Hit_Text varchar(255) NULL,
    authors varchar(255) NULL,
    lib_entry_date datetime NULL
);
CREATE TABLE dbo.GC_RI_Method (
    name varchar(255) NOT NULL PRIMARY KEY,
    empirical bit NOT NULL
);
CREATE TABLE dbo.GC_RI_Variants (
    FK_GC_RI_Method varchar(255) NOT NULL,
    FK_GC_Method uniqueidentifier NOT NULL,
    score int NOT NULL
);
CREATE TABLE dbo.GC_RI (
    FK_GC_Spectrum uniqueidentifier NOT NULL,
    FK_GC_RI_Method varchar(255) NOT NULL,
    FK_Targeted_GC_Method uniqueidentifier NOT NULL,
    FK_RI_Marker varchar(4) NOT NULL,
    dimension int NOT NULL,
    value float NULL
);
CREATE TABLE dbo.TF_MSTAnnotation (
    FK_Analyte uniqueidentifier NULL,
    comment varchar(255) NULL
);
CREATE TABLE tf.TagList (
    id uniqueidentifier NOT NULL PRIMARY KEY,
    name varchar(255) NULL
);
CREATE TABLE profile.MappingXemlTagFile (
    XemlId uniqueidentifier NOT NULL,
    taglist uniqueidentifier NOT NULL
);
CREATE TABLE xeml.[Document] (
    Id int NOT NULL PRIMARY KEY,
    XemlId uniqueidentifier NOT NULL,
    name varchar(255) NULL,
    xeml xml NULL
);
CREATE TABLE xeml.ExperimentKeywords (
    FK_Document int NOT NULL,
    Keyword varchar(255) NOT NULL
);
CREATE TABLE xeml.Annotation (
    FK_Document int NOT NULL,
    Id int NOT NULL,
    SubId int NULL,
    Tag varchar(255) NULL,
    Annotation varchar(255) NULL
);
CREATE TABLE xeml.Term (
    FK_Document int NOT NULL,
    Id int NOT NULL,
    Name varchar(255) NULL,
    TermId varchar(255) NULL
);
CREATE TABLE xeml.IndividualsPool (
    FK_Document int NOT NULL,
    Id int NOT NULL,
    GermPlasm varchar(255) NULL,
    AnnotationId int NULL
);
CREATE TABLE xeml.ObservationPoint (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    Id int NOT NULL
);
CREATE TABLE xeml.Observation (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    Id int NOT NULL,
    FK_ObservationPoint int NOT NULL,
    FK_IndividualsPool int NOT NULL
);
CREATE TABLE xeml.DevelopmentalStage (
    FK_Document int NOT NULL,
    FK_Observation int NOT NULL,
    FK_Term int NOT NULL
);
CREATE TABLE xeml.Sample (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    Id int NOT NULL
);
CREATE TABLE xeml.Partition (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    Id int NOT NULL,
    FK_Observation int NOT NULL,
    FK_Sample int NOT NULL
);
CREATE TABLE xeml.Material (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    FK_Partition int NOT NULL,
    FK_Term int NOT NULL
);
CREATE TABLE xeml.ReplicaGroup (
    FK_Document int NOT NULL,
    HashCode int NOT NULL,
    Id int NOT NULL,
    Label varchar(255) NULL
);
CREATE TABLE xeml.ReplicaGroupMapping (
    FK_Document int NOT NULL,
    FK_Story int NOT NULL,
    FK_Sample int NOT NULL,
    FK_HashCode int NOT NULL
);
GO

-- every spectrum with the quad of its analyte: PELVILIN id, isotopomer and replica
CREATE VIEW dbo.uniqueSpectrumReplica4AnalyteIsotopes AS
SELECT s.id AS spectrumID, a.PELVILIN_ID AS analyte, a.isotopomer, s.replica
FROM GC_Spectrum AS s INNER JOIN Analyte AS a ON s.FK_Analyte = a.id
GO

-- the released spectra that hold a retention index
CREATE VIEW spectra.Library AS
SELECT s.id AS [spectrum id], r.FK_GC_RI_Method AS [RI method], r.value AS [RI]
FROM GC_Spectrum AS s INNER JOIN GC_RI AS r ON r.FK_GC_Spectrum = s.id
WHERE s.exclusion = 0 AND s.proprietary = 0
GO

-- the quad of a spectrum, A123456-2-3: analyte, isotopomer, replica
CREATE FUNCTION spectra.getSpectrumTitle(@spectrumID uniqueidentifier) RETURNS varchar(50) AS BEGIN RETURN (
SELECT a.PELVILIN_ID + '-' + CAST(a.isotopomer AS varchar(10)) + '-' + CAST(s.replica AS varchar(10))
FROM GC_Spectrum AS s INNER JOIN Analyte AS a ON s.FK_Analyte = a.id
WHERE s.id = @spectrumID)
END
GO

CREATE FUNCTION dbo.RiChromatogram(@ChromatogramID uniqueidentifier, @RT real, @GC_Column nvarchar(10), @GC_Marker nvarchar(10), @DataFitting nvarchar(20)) RETURNS real
AS EXTERNAL NAME gmdRetentionIndex.RI_UserDefinedFunctions.RiChromatogram
GO
CREATE FUNCTION dbo.RiSpectrum(@SpectrumID uniqueidentifier, @GC_Column nvarchar(10), @GC_Marker nvarchar(10), @DataFitting nvarchar(20)) RETURNS real
AS EXTERNAL NAME gmdRetentionIndex.RI_UserDefinedFunctions.RiSpectrum
GO
CREATE FUNCTION dbo.RiAnalyte_Measured(@AnalyteID uniqueidentifier, @GC_Column nvarchar(10), @GC_Marker nvarchar(10), @DataFitting nvarchar(20)) RETURNS real
AS EXTERNAL NAME gmdRetentionIndex.RI_UserDefinedFunctions.RiAnalyte_Measured
GO
CREATE FUNCTION dbo.RiAnalyte_Predicted(@AnalyteID uniqueidentifier, @GC_Column nvarchar(10), @GC_Marker nvarchar(10), @DataFitting nvarchar(20)) RETURNS real
AS EXTERNAL NAME gmdRetentionIndex.RI_UserDefinedFunctions.RiAnalyte_Predicted
GO
CREATE FUNCTION dbo.RiAnalyte(@AnalyteID uniqueidentifier, @GC_Column nvarchar(10), @GC_Marker nvarchar(10), @DataFitting nvarchar(20)) RETURNS real
AS EXTERNAL NAME gmdRetentionIndex.RI_UserDefinedFunctions.RiAnalyte
GO
CREATE AGGREGATE dbo.spectraAverage(@spectrum udtMassSpectra) RETURNS udtMassSpectra
EXTERNAL NAME MassSpectra.spectraAverage
GO
CREATE AGGREGATE dbo.udtMassSpectraAggregatePeakWise(@Value uniqueidentifier) RETURNS udtMassSpectra
EXTERNAL NAME MassSpectra.udtMassSpectraAggregatePeakWise
GO

-- released spectra whose retention index on the column and marker lies in the window
CREATE PROCEDURE spectra.queryLibrary @riMIN float, @riMAX float, @gcMarker varchar(4), @gcColumn varchar(5), @dimension int
AS
SELECT s.id, s.FK_Analyte, r.value, s.spectrum_binary
FROM GC_Spectrum AS s INNER JOIN GC_RI AS r ON r.FK_GC_Spectrum = s.id
    INNER JOIN GC_Method AS m ON r.FK_Targeted_GC_Method = m.id
WHERE r.value BETWEEN @riMIN AND @riMAX AND r.FK_RI_Marker = @gcMarker AND m.code = @gcColumn
    AND r.dimension = @dimension AND s.exclusion = 0 AND s.proprietary = 0
ORDER BY r.value
GO

-- numbers the spectra of each analyte 1, 2, .. in the order they entered the library
CREATE PROCEDURE spectra.populateReplicaNumber
AS
UPDATE GC_Spectrum SET replica = (
    SELECT COUNT(*) FROM GC_Spectrum AS o
    WHERE o.FK_Analyte = GC_Spectrum.FK_Analyte
        AND (o.lib_entry_date < GC_Spectrum.lib_entry_date OR (o.lib_entry_date = GC_Spectrum.lib_entry_date AND o.id <= GC_Spectrum.id)))
GO

-- compounds whose name holds the keyword, with their identifier in the given repository
CREATE PROCEDURE dbo.GetMapManIDs @externalIdentifier varchar(50), @keyword varchar(255)
AS
SELECT CASE WHEN UPPER(c.name) = UPPER(@keyword) THEN 100 ELSE 50 END AS score, c.id AS compound, l.value AS identifier
FROM Compound AS c INNER JOIN Mapping_Compound_Link AS l ON l.FK_Compound = c.id
WHERE l.FK_Link_repository = @externalIdentifier AND c.name LIKE '%' + @keyword + '%'
ORDER BY score DESC, l.value
GO

-- the samples taken at an observation point of an experiment, with their partitions
CREATE PROCEDURE xeml.XemlSampleHistory @XemlId uniqueidentifier, @ObservationPointId int
AS
SELECT xeml.Sample.Id AS Sample, xeml.Partition.Id AS [Partition], xeml.Observation.Id AS Observation
FROM xeml.[Document] INNER JOIN xeml.Observation ON xeml.Observation.FK_Document = xeml.[Document].Id
    INNER JOIN xeml.Partition ON xeml.Partition.FK_Document = xeml.Observation.FK_Document AND xeml.Partition.FK_Observation = xeml.Observation.Id
    INNER JOIN xeml.Sample ON xeml.Sample.FK_Document = xeml.Partition.FK_Document AND xeml.Sample.FK_Story = xeml.Partition.FK_Story AND xeml.Sample.Id = xeml.Partition.FK_Sample
WHERE xeml.[Document].XemlId = @XemlId AND xeml.Observation.FK_ObservationPoint = @ObservationPointId
ORDER BY xeml.Sample.Id, xeml.Partition.Id
GO
