-- Stands in for the XRM/ERP order database the service reads through XrmOffice:ConnectionString
-- (XrmReportSource): customers, orders, order lines, the XRM portal users and the customers each
-- may read. The same text runs on SQL Server and on SQLite (for stubs/TdsServer):
--   sqlite3 xrm.sqlite < stubs/XrmDatabase/xrm.sql
CREATE TABLE cariler (
  cari_id INT NOT NULL PRIMARY KEY,
  cari_kodu VARCHAR(20) NOT NULL,
  cari_unvani NVARCHAR(200) NOT NULL);
CREATE TABLE siparisler (
  siparis_id INT NOT NULL PRIMARY KEY,
  siparis_no INT NOT NULL,
  siparis_tarihi DATE NOT NULL,
  cari_id INT NOT NULL REFERENCES cariler (cari_id));
CREATE TABLE siparis_kalemleri (
  siparis_id INT NOT NULL REFERENCES siparisler (siparis_id),
  kalem_no NVARCHAR(10) NOT NULL,
  kalem_kodu VARCHAR(30) NOT NULL,
  urun_adi NVARCHAR(200) NOT NULL,
  adet INT NOT NULL,
  birim_fiyat DECIMAL(18, 2) NOT NULL,
  PRIMARY KEY (siparis_id, kalem_no));
CREATE TABLE xrm_kullanicilar (
  kullanici_id INT NOT NULL PRIMARY KEY,
  aktif BIT NOT NULL);
CREATE TABLE xrm_kullanici_carileri (
  kullanici_id INT NOT NULL REFERENCES xrm_kullanicilar (kullanici_id),
  cari_id INT NOT NULL REFERENCES cariler (cari_id),
  PRIMARY KEY (kullanici_id, cari_id));

INSERT INTO cariler (cari_id, cari_kodu, cari_unvani) VALUES
  (101, 'C-101', 'Anadolu Gıda Ltd.'),
  (102, 'C-102', 'Boğaziçi Yapı A.Ş.'),
  (103, 'C-103', 'Çukurova Tekstil'),
  (104, 'C-104', 'Ege %50 İndirim Market');
INSERT INTO siparisler (siparis_id, siparis_no, siparis_tarihi, cari_id) VALUES
  (1, 5001, '2026-03-02', 101),
  (2, 5002, '2026-03-05', 102),
  (3, 5003, '2026-03-09', 103),
  (4, 5004, '2026-04-01', 101);
INSERT INTO siparis_kalemleri (siparis_id, kalem_no, kalem_kodu, urun_adi, adet, birim_fiyat) VALUES
  (1, '1', 'UN-50', 'Un 50 kg', 10, 420.00),
  (1, '2', 'SEKER-25', 'Şeker 25 kg', 4, 610.50),
  (2, '1', 'CIMENTO', 'Çimento torba', 120, 95.75),
  (3, '1', 'IPLIK-30', 'Pamuk iplik 30/1', 300, 12.40),
  (4, '1', 'YAG-5', 'Ayçiçek yağı 5 l', 24, 289.90);
INSERT INTO xrm_kullanicilar (kullanici_id, aktif) VALUES (7, 1), (8, 1), (9, 0);
INSERT INTO xrm_kullanici_carileri (kullanici_id, cari_id) VALUES
  (7, 101), (7, 102), (7, 104),
  (8, 103),
  (9, 101);
