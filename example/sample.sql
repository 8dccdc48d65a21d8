-- Sample rows for the example: one VAR5 chromatogram with alkane marker times, three analytes
-- (each analyte's compound has the analyte's id, as the library's joins read them), four
-- spectra with their retention times and stored Van den Dool retention indices.
INSERT INTO GC_Method (id, code) VALUES ('59d79b06-f270-40c4-94b5-95547f66fadc', 'VAR5');
INSERT INTO GC_Chromatogram (id, FK_Method, RT_C10, RT_C12, RT_C15, RT_C18, RT_C19, RT_C22, RT_C28, RT_C32, RT_C36)
    VALUES ('c0000000-0000-0000-0000-000000000001', '59d79b06-f270-40c4-94b5-95547f66fadc', 6.5, 8.9, 12.1, 15.0, 15.9, 18.4, 22.8, 25.4, 27.7);
INSERT INTO Analyte (id, PELVILIN_ID, isotopomer) VALUES ('a0000000-0000-0000-0000-000000000001', 'A101001', 1);
INSERT INTO Compound (id, name) VALUES ('a0000000-0000-0000-0000-000000000001', 'Alanine');
INSERT INTO Analyte (id, PELVILIN_ID, isotopomer) VALUES ('a0000000-0000-0000-0000-000000000002', 'A102001', 1);
INSERT INTO Compound (id, name) VALUES ('a0000000-0000-0000-0000-000000000002', 'Glycine');
INSERT INTO Analyte (id, PELVILIN_ID, isotopomer) VALUES ('a0000000-0000-0000-0000-000000000003', 'A103001', 1);
INSERT INTO Compound (id, name) VALUES ('a0000000-0000-0000-0000-000000000003', 'Valine');
-- 73:100 116:85 147:30 190:15
INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, spectrum_binary, proprietary, exclusion, replica, authors, lib_entry_date)
    VALUES ('50000000-0000-0000-0000-000000000001', 'a0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000001', 9.5, 0x000092420000C8420000E8420000AA42000013430000F04100003E4300007041, 0, 0, 1, 'example', '2020-01-10');
INSERT INTO GC_RI (FK_GC_Spectrum, FK_GC_RI_Method, FK_Targeted_GC_Method, FK_RI_Marker, dimension, value) VALUES ('50000000-0000-0000-0000-000000000001', 'VanDenDool', '59d79b06-f270-40c4-94b5-95547f66fadc', 'ALK', 1, 1256.25);
-- 73:100 116:80 147:35 190:10
INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, spectrum_binary, proprietary, exclusion, replica, authors, lib_entry_date)
    VALUES ('50000000-0000-0000-0000-000000000002', 'a0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000001', 9.52, 0x000092420000C8420000E8420000A0420000134300000C4200003E4300002041, 0, 0, 2, 'example', '2020-02-11');
INSERT INTO GC_RI (FK_GC_Spectrum, FK_GC_RI_Method, FK_Targeted_GC_Method, FK_RI_Marker, dimension, value) VALUES ('50000000-0000-0000-0000-000000000002', 'VanDenDool', '59d79b06-f270-40c4-94b5-95547f66fadc', 'ALK', 1, 1258.125);
-- 73:100 102:60 147:20 204:15
INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, spectrum_binary, proprietary, exclusion, replica, authors, lib_entry_date)
    VALUES ('50000000-0000-0000-0000-000000000003', 'a0000000-0000-0000-0000-000000000002', 'c0000000-0000-0000-0000-000000000001', 9.6, 0x000092420000C8420000CC4200007042000013430000A04100004C4300007041, 0, 0, 1, 'example', '2020-03-12');
INSERT INTO GC_RI (FK_GC_Spectrum, FK_GC_RI_Method, FK_Targeted_GC_Method, FK_RI_Marker, dimension, value) VALUES ('50000000-0000-0000-0000-000000000003', 'VanDenDool', '59d79b06-f270-40c4-94b5-95547f66fadc', 'ALK', 1, 1265.625);
-- 73:100 144:90 147:25 218:10
INSERT INTO GC_Spectrum (id, FK_Analyte, FK_Chromatogram, RT, spectrum_binary, proprietary, exclusion, replica, authors, lib_entry_date)
    VALUES ('50000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000003', 'c0000000-0000-0000-0000-000000000001', 11.0, 0x000092420000C842000010430000B442000013430000C84100005A4300002041, 0, 0, 1, 'example', '2020-04-13');
INSERT INTO GC_RI (FK_GC_Spectrum, FK_GC_RI_Method, FK_Targeted_GC_Method, FK_RI_Marker, dimension, value) VALUES ('50000000-0000-0000-0000-000000000004', 'VanDenDool', '59d79b06-f270-40c4-94b5-95547f66fadc', 'ALK', 1, 1396.875);
