-- Tabellen, die LicenseGeneratorController liest und schreibt
CREATE TABLE IF NOT EXISTS lorvevik_lizenzen (
  id INT AUTO_INCREMENT PRIMARY KEY,
  blz VARCHAR(20), uuid VARCHAR(40), guid VARCHAR(40), license_name VARCHAR(255), serienNummer VARCHAR(255),
  email VARCHAR(255), vnr VARCHAR(20), adp INT, adpDate DATE, blz1 VARCHAR(20), bname1 VARCHAR(255),
  blz2 VARCHAR(20) DEFAULT '', bname2 VARCHAR(255) DEFAULT '', license_data MEDIUMTEXT, created_at DATETIME,
  archiv TINYINT(1) DEFAULT 0, dirty TINYINT(1) DEFAULT 0, ablaufverhalten VARCHAR(10), jahreslizenz TINYINT(1) DEFAULT 0,
  basislizenz TINYINT(1) DEFAULT 0, anzahlLizenzabgleich INT DEFAULT 0, MaxAnzahlInstallation INT DEFAULT 0,
  mandant VARCHAR(50) DEFAULT '', kundenNummer VARCHAR(50) DEFAULT '', mitglieder VARCHAR(20) DEFAULT '',
  mehrbenutzer TINYINT(1) DEFAULT 0, kurs VARCHAR(10) DEFAULT ''
);
CREATE TABLE IF NOT EXISTS lorvevik_bankuser (
  BankBLZ VARCHAR(20) PRIMARY KEY, BankName VARCHAR(255), BankNameZusatz VARCHAR(255), BankStrasse VARCHAR(255),
  BankPLZ VARCHAR(10), BankOrt VARCHAR(255), BankTelefon VARCHAR(50), BankErreichbarkeit VARCHAR(255), BankTelefax VARCHAR(50)
);
CREATE TABLE IF NOT EXISTS lorvevik_blz_wartung (
  bankleitzahl VARCHAR(20) PRIMARY KEY, versionsnr_wartungsvertrag VARCHAR(20), versionsnr_abgelaufen_am DATE
);
CREATE TABLE IF NOT EXISTS lorvevik_blz (blz VARCHAR(20) PRIMARY KEY, kurzb VARCHAR(255));
CREATE TABLE IF NOT EXISTS syslog (
  id INT AUTO_INCREMENT PRIMARY KEY, blz VARCHAR(20), message TEXT, created_at DATETIME, updated_at DATETIME
);
