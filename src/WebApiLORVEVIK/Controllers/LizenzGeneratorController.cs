/*
 * Builds license data strings and stores them in the MySQL table lorvevik_lizenzen. getLicence
 * copies many bank and customer values into a License_Tools object and calls createLicense.
 * getLicenceLORVEVIKDirekt fills the same object with fixed bank values for BLZ 99999999, calls
 * createLicenseLORVEVIKDirekt, and can insert or update a row. updateLicensesByBLZ checks the key
 * and starts AktualisiereLizenzen on a background task. That task regenerates every license of one
 * BLZ through one of the two generators, writes the results back and adds a syslog entry. Both
 * generators return either license data or a text starting with E01 or E02, and
 * AktualisiereLizenzen checks for that prefix.
 */
using System;
using System.Web.Http;
using System.Reflection;
using log4net;
using System.Configuration;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WebApiLORVEVIK.Controllers
{
    /// <summary>
    /// Every method reads the connection string "MySQLConnectionString" from configuration and logs
    /// through the shared xlog field.
    /// </summary>
    public class LicenseGeneratorController : ApiController
    {
        /// <summary>
        /// Runs only on the background task started by updateLicensesByBLZ, so its outcome reaches
        /// no HTTP caller, only the log and the syslog table. All rows are buffered in updateItems
        /// before any UPDATE, because the reader must be closed before the same connection can run
        /// another command. There is no transaction, so rows written before an exception stay
        /// written.
        /// </summary>
        private void AktualisiereLizenzen(string blz, string pruefSchluessel)
        {
            xlog.Info("Starte Lizenzaktualisierung für BLZ: " + blz);

            // anzUpd counts written rows and is split into anzAktiv plus anzArchiv, so anzUpd
            // always equals their sum.
            int anzUpd = 0;
            int anzAktiv = 0;
            int anzArchiv = 0;

            var updateItems = new List<LicenseUpdateItem>();
            try
            {
                // If the configuration has no entry under this name, the indexer yields null, the
                // property access throws, and the catch at the end logs it.
                string mysqlCon = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
                using (MySqlConnection connection = new MySqlConnection(mysqlCon))
                {
                    connection.Open();

                    // === Lizenzen aus DB ===
                    using (MySqlCommand cmd = new MySqlCommand(@"SELECT id, email, license_name, adpDate, uuid, guid, blz1, bname1, blz2, bname2, serienNummer, kundenNummer, mandant, vnr, mitglieder, mehrbenutzer, jahreslizenz, ablaufverhalten, archiv, kurs FROM lorvevik_lizenzen WHERE blz = @blz", connection))
                    { 
                        // The BLZ is passed as a parameter and not spliced into the SQL text.
                        cmd.Parameters.AddWithValue("@blz", blz);

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            int counter = 0;
                            while (reader.Read())
                            {
                                counter++;

                                // Most columns become strings through ToString, so a NULL column
                                // (DBNull) turns into an empty string. Only id and adpDate are
                                // converted. A NULL in either of them throws InvalidCastException,
                                // which ends the whole run in the outer catch.
                                updateItems.Add(new LicenseUpdateItem
                                {
                                    Id = Convert.ToInt32(reader["id"]),
                                    Email = reader["email"].ToString(),
                                    LicenseName = reader["license_name"].ToString(),
                                    AdpDate = Convert.ToDateTime(reader["adpDate"]).ToString("yyyy-MM-dd"),
                                    Uuid = reader["uuid"].ToString(),
                                    Guid = reader["guid"].ToString(),
                                    Blz1 = reader["blz1"].ToString(),
                                    Blz1_Name = reader["bname1"].ToString(),
                                    Blz2 = reader["blz2"].ToString(),
                                    Blz2_Name = reader["bname2"].ToString(),
                                    SerienNummer = reader["serienNummer"].ToString(),
                                    kundenNummer = reader["kundenNummer"].ToString(),
                                    mandant = reader["mandant"].ToString(),
                                    vnr = reader["vnr"].ToString(),
                                    mitglieder = reader["mitglieder"].ToString(),
                                    mehrbenutzer = reader["mehrbenutzer"].ToString(),
                                    jahreslizenz = reader["jahreslizenz"].ToString(),
                                    ablaufverhalten = reader["ablaufverhalten"].ToString(),
                                    archiv = reader["archiv"].ToString(),
                                    kurs = reader["kurs"].ToString()
                                });
                            }

                            

                            // counter always equals updateItems.Count once the loop ends.
                            xlog.Info($"Lizenzen Anzahl für Aktualisierung: {counter}");
                        }
                    }

                    // === Lizenzdaten erzeugen + updaten ===
                    foreach (var item in updateItems)
                    {
                        string strLicenseData = "";
                        // The flags are normalised case-insensitively after trimming. "True" or "
                        // true " becomes "1"; anything else becomes "0", including null, "" and
                        // "1".
                        string strMehrbenutzer = item.mehrbenutzer?.Trim().ToLower() == "true" ? "1" : "0";
                        string strJahreslizenz = item.jahreslizenz?.Trim().ToLower() == "true" ? "1" : "0";
                        string strArchiv = item.archiv?.Trim().ToLower() == "true" ? "1" : "0";
                        // Rows under BLZ 99999999 are direct licenses. The stored Guid is passed
                        // non-null, so the generator skips its GUID lookup, and createDbEntry is
                        // null, so it writes nothing itself; the UPDATE below stores the result.
                        // item.Blz1 goes through the same BLZ trimming as a web call.
                        if (blz == "99999999")
                        {
                            // The key is passed on because each generator checks it again itself.
                            strLicenseData = getLicenceLORVEVIKDirekt(item.Blz1, item.LicenseName, item.Email, pruefSchluessel, null, item.Uuid, item.Guid, item.kurs, item.AdpDate);
                        }
                        else
                        {
                            // The bank fields start empty, so a BLZ without a lorvevik_bankuser
                            // row still gets a license, only with blank bank address data.
                            string strBankName = "";
                            string strBankNameZusatz = "";
                            string strBankStrasse = "";
                            string strBankPLZ = "";
                            string strBankOrt = "";
                            string strBankTelefon = "";
                            string strBankErreichbarkeit = "";
                            string strBankTelefax = "";

                            // This lookup and the maintenance lookup below depend only on blz, not
                            // on item. Each opens its own short connection per item.
                            using (MySqlConnection con = new MySqlConnection(mysqlCon))
                            {
                                con.Open();
                                MySqlCommand cmdBank = con.CreateCommand();
                                cmdBank.CommandText = "SELECT * FROM lorvevik_bankuser WHERE BankBLZ = @blz";
                                cmdBank.Parameters.AddWithValue("@blz", blz);

                                using (var readerBank = cmdBank.ExecuteReader())
                                {
                                    // Only the first matching bank row is used; any further rows
                                    // are ignored.
                                    if (readerBank.Read())
                                    {
                                        strBankName = readerBank["BankName"].ToString();
                                        strBankNameZusatz = readerBank["BankNameZusatz"].ToString();
                                        strBankStrasse = readerBank["BankStrasse"].ToString();
                                        strBankPLZ = readerBank["BankPLZ"].ToString();
                                        strBankOrt = readerBank["BankOrt"].ToString();
                                        strBankTelefon = readerBank["BankTelefon"].ToString();
                                        strBankErreichbarkeit = readerBank["BankErreichbarkeit"].ToString();
                                        strBankTelefax = readerBank["BankTelefax"].ToString();
                                    }
                                }
                            }
                            // These stay empty when no maintenance row exists. getLicence then
                            // stores an empty version number, and its date conversion of "" throws
                            // FormatException, which it turns into an empty string.
                            string versionsnr_wartungsvertrag = "";
                            string versionsnr_abgelaufen_am = "";

                            using (MySqlConnection con = new MySqlConnection(mysqlCon))
                            {
                                con.Open();
                                MySqlCommand cmdWartung = con.CreateCommand();
                                cmdWartung.CommandText = "SELECT * FROM lorvevik_blz_wartung WHERE bankleitzahl = @blz";
                                cmdWartung.Parameters.AddWithValue("@blz", blz);

                                using (var readerWartung = cmdWartung.ExecuteReader())
                                {
                                    if (readerWartung.Read())
                                    {
                                        versionsnr_wartungsvertrag = readerWartung["versionsnr_wartungsvertrag"].ToString();
                                        versionsnr_abgelaufen_am = readerWartung["versionsnr_abgelaufen_am"].ToString();
                                    }
                                }
                            }
                            // The arguments follow getLicence's positional parameters. The house
                            // number is passed as "", adpW and adpF as null, the outer blz as
                            // bankblz, and AdpDate, already in yyyy-MM-dd, as adp.
                            strLicenseData = getLicence(
                                    strBankName, strBankNameZusatz, strBankStrasse, "", strBankPLZ, strBankOrt, strBankTelefon,
                                    item.Blz1, item.Blz1_Name, item.Blz2, item.Blz2_Name, item.SerienNummer, item.kundenNummer, item.mandant, item.LicenseName,
                                    item.Email, pruefSchluessel, blz, item.AdpDate, null, null, item.vnr, item.Guid, item.Uuid,
                                    item.mitglieder, strMehrbenutzer, strJahreslizenz, item.ablaufverhalten, item.kurs, strArchiv,
                                    strBankErreichbarkeit, strBankTelefax, versionsnr_wartungsvertrag, versionsnr_abgelaufen_am);
                        }
                        // Both generators signal failure with texts starting with E01 or E02. A
                        // row with such a result keeps its old license_data and dirty value and is
                        // not counted.
                        if (strLicenseData == "" || strLicenseData.StartsWith("E0"))
                        {
                            xlog.Error($"Lizenz {item.Id} nicht aktualisiert: {strLicenseData}");
                            continue;
                        }
                        // This runs on the outer connection, which is free again because the
                        // reader above was disposed. Clearing dirty marks the row as regenerated.
                        using (MySqlCommand cmdUpdate = new MySqlCommand(@"UPDATE lorvevik_lizenzen SET license_data = @xml, dirty = 0 WHERE id = @id", connection))
                        {
                            cmdUpdate.Parameters.AddWithValue("@xml", strLicenseData);
                            cmdUpdate.Parameters.AddWithValue("@id", item.Id);
                            cmdUpdate.ExecuteNonQuery();
                            anzUpd++;
                            // A row counts as archived only when its raw archiv text is exactly
                            // "True"; every other value counts as active.
                            if (item.archiv == "True") anzArchiv++; else anzAktiv++;
                        }

                        // Logs the running total after each written row, not once at the end.
                        xlog.Info($"Aktualisierte Lizenzen: {anzUpd}");
                    }
					
					
					 // === Eintrag in syslog ===
                    string sqlSyslog = @"
    INSERT INTO syslog (blz, message, created_at, updated_at)
    VALUES (@blz, @message, @created_at, @updated_at)";
					
				// Logs only the SQL text; the parameter values are not included.
				xlog.Debug(sqlSyslog);
					
                    using (MySqlCommand cmdSyslog = new MySqlCommand( sqlSyslog, connection))
                    {
                        cmdSyslog.Parameters.AddWithValue("@blz", blz);
                        // The entry is written after the loop no matter how many rows were
                        // skipped. For example, three rows where one returns E02 and two
                        // non-archived rows succeed give "Gesamt: 2 (aktiv: 2, archiviert: 0)".
                        cmdSyslog.Parameters.AddWithValue("@message", 
                            $"ENDE: Die Lizenzen wurden erfolgreich aktualisiert. Gesamt: {anzUpd} (aktiv: {anzAktiv}, archiviert: {anzArchiv})");
                        // One local server timestamp fills both columns, so they are identical for
                        // this row.
                        var now = DateTime.Now;
                        cmdSyslog.Parameters.AddWithValue("@created_at", now);
                        cmdSyslog.Parameters.AddWithValue("@updated_at", now);
                        cmdSyslog.ExecuteNonQuery();
                    }
                    // The using block would dispose the connection anyway; Close only ends it
                    // before the final debug log.
                    connection.Close();
                }
                xlog.Debug("updateLicensesByBLZ Aktualisiert: " + anzUpd.ToString());
            }
            catch (Exception ex)
            {
                // Every exception is swallowed here, so the catch around the call in
                // updateLicensesByBLZ only sees failures that escape this handler.
                xlog.Error("updateLicensesByBLZ Exception", ex);
            }
        }
        /// <summary>
        /// One logger named after the declaring type. The background task and every method write
        /// through it.
        /// </summary>
        public readonly ILog xlog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //________________________________________________________________________________________________________
        /************************************************************************************************************
        Lizenz erstellen für jedermann: LORVEVIK-Verein
        Ruft die Funktionen der Klasse "License_Tools.cs" auf
        1.) getLicence -> LORVEVIK-Verein
        aus den übergebenen Daten wird der Lizenzschlüssel erstellt
         ************************************************************************************************************/
        /// <summary>
        /// Lizenz für jedermann erstellen
        /// </summary>
        [HttpPost]
        public string getLicence(string bankName = null, string bankNameZusatz = null, string bankStrasse = null, string bankHausNr = null, string bankPLZ = null, string bankOrt = null, string bankTelefon = null,
            string bank1_BLZ = null, string bank1_Name = null, string bank2_BLZ = null, string bank2_Name = null, string serienNummer = null, string kundenNummer = null, string mandant = null, string vereinName = null, string eMail = null, string pruefSchluessel = null, string bankblz = null, string adp = null, string adpW = null, string adpF = null,
            string vnr = null, string guid = null, string uuid = null, string mitglieder = null, string mehrbenutzer = null, string jahreslizenz = null,  string ablaufverhalten = null, string kursverwaltung = null,  string archiv = null,string bankErreichbarkeit = null, string bankTelefax = null, string versionsnr_wartungsvertrag = null, string versionsnr_abgelaufen_am = null)
            {
                // Serves both as a POST action and as a direct call from AktualisiereLizenzen, so
                // every parameter is optional and defaults to null. The key check comes first. A
                // mismatch returns an E01 text that contains vereinName, eMail and the passed key.
                // Any exception during creation returns E02, with details only in the log.
                xlog.Debug("LicenseGeneratorController.getLicence()");
                // The comparison is ordinal string equality, so a null or differently cased key
                // never matches.
                string strPrKey = "PRUEFSCHLUESSEL_PLACEHOLDER";
                string strLicenceData = "";

                if (strPrKey == pruefSchluessel)
                {
                    try
                    {
                        

                        // Each call gets its own License_Tools instance. All fields are set first,
                        // and createLicense runs last.
                        License_Tools lizenziere = new License_Tools();

                        // Only a supplied uuid replaces lizenzUuid. A malformed string makes
                        // Guid.Parse throw FormatException, which ends in the E02 result.
                        if (uuid != null)
                        {
                            lizenziere.lizenzUuid = System.Guid.Parse(uuid);
                        }
                        lizenziere.customerEmail = eMail;
                        lizenziere.customerName = vereinName;
                        lizenziere.bankBLZ = bankblz;
                        lizenziere.bankName = bankName;
                        lizenziere.bankNameZusatz = bankNameZusatz;
                        lizenziere.bankStrasse = bankStrasse;
                        lizenziere.bankHausNr = bankHausNr;
                        lizenziere.bankPLZ = bankPLZ;
                        lizenziere.bankOrt = bankOrt;
                        lizenziere.bankTelefon = bankTelefon;
                        lizenziere.adp = adp;
                        lizenziere.adpW = adpW;
                        lizenziere.adpF = adpF;
                        lizenziere.vnr = vnr;
                        lizenziere.bank1_BLZ = bank1_BLZ;
                        lizenziere.bank1_Name = bank1_Name;
                        lizenziere.bank2_BLZ = bank2_BLZ;
                        lizenziere.bank2_Name = bank2_Name;
                        lizenziere.serienNummer = serienNummer;
                        lizenziere.kundenNummer = kundenNummer;
                        lizenziere.mandant = mandant;
                        lizenziere.lizenzGuid = guid;
                        // kundenName is always blank; the club name goes to customerName instead.
                        lizenziere.kundenName = "";
                        lizenziere.mitglieder = mitglieder;
			lizenziere.mehrbenutzer = mehrbenutzer;
                        lizenziere.jahreslizenz = jahreslizenz;
                        lizenziere.kursverwaltung = kursverwaltung;
                        lizenziere.ablaufverhalten = ablaufverhalten;
                        lizenziere.archiv = archiv;
                        lizenziere.erreichbarkeit = bankErreichbarkeit;
                        lizenziere.telefax = bankTelefax;
                        // A null version number becomes "", so License_Tools never receives null
                        // here.
                        if (versionsnr_wartungsvertrag != null) lizenziere.versionsnr_wartungsvertrag = versionsnr_wartungsvertrag;
                        else lizenziere.versionsnr_wartungsvertrag = "";
                        // The expiry date is reparsed with Convert.ToDateTime under the current
                        // culture and written as dd.MM.yyyy. Text that cannot be parsed, such as
                        // "", becomes "" instead of failing the license.
                        if (versionsnr_abgelaufen_am != null)
                        {
                            try
                            {
                                lizenziere.versionsnr_abgelaufen_am = Convert.ToDateTime(versionsnr_abgelaufen_am).ToString("dd.MM.yyyy");
                            }
                            catch (Exception)
                            {
                                lizenziere.versionsnr_abgelaufen_am = "";
                            }

                        }
                        else lizenziere.versionsnr_abgelaufen_am = "";
                        // createLicense runs only after every field above has been assigned; its
                        // return value is the method's result.
                        strLicenceData = lizenziere.createLicense();
                        uuid = lizenziere.lizenzUuid.ToString().ToUpper();
                    }
                    catch (Exception e)
                    {
                        xlog.Error("LicenseGeneratorController.getLicence() ", e);

                        strLicenceData = "E02 - Lizenzschlüssel konnte nicht erstellt werden.";
                    }
                }
                else
                {
                    strLicenceData = "E01 - Lizenzschlüssel konnte nicht erstellt werden. " +
                        "-VN:" + vereinName + "-EM:" + eMail + "-PK:" + pruefSchluessel + "-";
                }

                return strLicenceData;
            }


        /************************************************************************************************************
        Lizenz erstellen für jedermann: LORVEVIK-Direkt
        Ruft die Funktionen der Klasse "License_Tools.cs" auf

        2.) getLicenceLORVEVIKDirekt
        für die Direkt-Lizenz entfällt das vorherige Auslesen der Kunden-Daten, da diese bereits per Variabeln übergeben werden.
        anschließend wird dann der Lizenzschlüssel erstellt
         ************************************************************************************************************/
        [HttpPost]
        public string getLicenceLORVEVIKDirekt(string customerBLZ = null, string vereinName = null, string eMail = null, string pruefSchluessel = null, string createDbEntry = null,string uuid = null, string guid = null, string kursverwaltung = null, string adpDate = null)
        {

            // Builds a direct license with fixed bank data for BLZ 99999999. Only the customer
            // BLZ, the club name, the e-mail, the UUID, the GUID and the expiry date vary. When
            // createDbEntry has any non-null value and creation succeeded, it also inserts a new
            // row or updates the existing rows for this e-mail. It returns the license text, or
            // E01 or E02.
            xlog.Debug("LicenseGeneratorController.getLicenceLORVEVIKDirekt()");
            string strLicenceData = "";

            // Without a supplied GUID, an e-mail that already has a direct row reuses the GUID of
            // its highest-ID row, so an extension keeps its GUID. Otherwise a new upper-case GUID
            // is created.
            if (guid == null)
            {
                if (getVerlaengerung(eMail) == false)   //ist neu Lizenz (keine Verlängerung)
                {
                    guid = System.Guid.NewGuid().ToString().ToUpper();
                }
                else //ist Verlängerung
                {
                    // Returns "" if the lookup fails, and that empty GUID is then passed on to
                    // License_Tools.
                    guid = getLizenzGuidVerlaengerung(eMail);
                }
            }

            bool blnStop = false;

            xlog.Debug("LicenseGeneratorController.getLicenceLORVEVIKDirekt().adpDate1: " + adpDate);

            
            #region: Verein mit 8-stelliger oder 4-stelliger BLZ (mit Bindestrich bzw. mit BLZ am Anfang)
            string strCustomerBLZ = "";

            //_____bei LorveVik-Direkt kann die BLZ als 8-stellige One-Time-BLZ, oder 4-stellige Standart-BLZ oder mit Bindestrich bzw. 8-stellig mit den ersten 4-Stellen (nicht für die One-Time-BLZ!) angegeben werden_____
            //_____in LorveVik-Direkt ist alles auf die 8-stellige BLZ (One-Time-BLZ) ausgelegt_____
            //_____hier erfolgt daher die Anpassung auf die 8-stellige BLZ_____

            //BLZ kann mit einem Bindestrich angegeben sein (d.h. <OrgID>-<Subsysteme>)
            //Ziel: <OrgID>
            //_____in LorveVik-Direkt ist alles auf die 8-stellige BLZ (One-Time-BLZ) ausgelegt_____
            strCustomerBLZ = customerBLZ.Replace(" ", "");
            // customerBLZ must not be null. Values of up to 8 characters pass unchanged after
            // spaces are removed. Longer values keep the 8 characters starting at index 4, so
            // "ABCD12345678" becomes "12345678". Lengths of 9 to 11 make Substring throw outside
            // any try, so the exception reaches the caller.
            if (strCustomerBLZ.Length > 8) strCustomerBLZ = strCustomerBLZ.Substring(4, 8);
            xlog.Debug("strCustomerBLZ: " + strCustomerBLZ);
            #endregion
            
            // As in getLicence, a key mismatch skips creation and, through blnStop, also skips the
            // database write.
            string strPrKey = "PRUEFSCHLUESSEL_PLACEHOLDER";

            if (strPrKey == pruefSchluessel)
            {
                try
                {
                    License_Tools lizenziere = new License_Tools();

                    if (uuid != null)
                    {
                        lizenziere.lizenzUuid = System.Guid.Parse(uuid);
                    }
                    lizenziere.customerEmail = eMail;
                    lizenziere.customerName = vereinName;
                    // The bank identity is fixed for every direct license; only bank1_BLZ and
                    // bank1_Name come from the caller's BLZ.
                    lizenziere.bankBLZ = "99999999";
                    lizenziere.bankName = "LORVEVIK-Verein (Direkt-Lizenz)";
                    lizenziere.bankNameZusatz = "Beispiel GmbH";
                    lizenziere.bankStrasse = "Musterstr. 1";
                    lizenziere.bankHausNr = "";
                    lizenziere.bankPLZ = "12345";
                    lizenziere.bankOrt = "Musterstadt";
                    lizenziere.bankTelefon = "";
                    // Without adpDate, the expiry is one year from today in the server culture's
                    // short date format. Otherwise the first 10 characters are kept, so
                    // "yyyy-MM-dd HH:mm:ss" keeps its date part. Text shorter than 10 characters
                    // throws and yields E02.
                    if (adpDate == null)
                    {
                        lizenziere.adp = DateTime.Today.AddYears(1).ToShortDateString();
                    }
                    else
                    {
                        lizenziere.adp = adpDate.Substring(0, 10);
                    }
                    
                    lizenziere.vnr = "";
                    lizenziere.bank1_BLZ = strCustomerBLZ;
                    // If lorvevik_blz has no row for this BLZ, getBankname throws and the result
                    // is E02.
                    lizenziere.bank1_Name = getBankname(strCustomerBLZ);
                    lizenziere.bank2_BLZ = "";
                    lizenziere.bank2_Name = "";
                    lizenziere.serienNummer = "";
                    lizenziere.kundenNummer = "";
                    lizenziere.mandant = "";
                    lizenziere.lizenzGuid = guid;
                    lizenziere.kundenName = "";
                    lizenziere.mitglieder = "";
                    lizenziere.mehrbenutzer = "";
                    // The annual-license and course-management flags are always "j", and the
                    // expiry behaviour is always "D".
                    lizenziere.jahreslizenz = "j";
		    lizenziere.kursverwaltung = "j";
                    lizenziere.ablaufverhalten = "D";
                    lizenziere.archiv = "";
					lizenziere.erreichbarkeit = "Ticketsystem: https://support.example";
                    lizenziere.telefax = "";
                    // Uses the direct variant of license creation, not createLicense.
                    strLicenceData = lizenziere.createLicenseLORVEVIKDirekt();
                    uuid = lizenziere.lizenzUuid.ToString().ToUpper();
                }
                catch (Exception e)
                {
                    xlog.Error("LicenceController.getLicenceLORVEVIKDirekt()", e);
                    // blnStop stops the database block below, so a failed creation never stores
                    // E02 text as license_data.
                    blnStop = true;
                    strLicenceData = "E02 - Lizenzschlüssel konnte nicht erstellt werden.";
                }
            }
            else
            {
                blnStop = true;
                strLicenceData = "E01 - Lizenzschlüssel konnte nicht erstellt werden. " +
                        "-VN:" + vereinName + "-EM:" + eMail + "-PK:" + pruefSchluessel + "-";
            }

#region LORVEVIK-UPDATE110724
            // The write happens only after a successful creation and only when createDbEntry is
            // non-null; its value itself is not checked.
            if (!(blnStop))
            {
                if (createDbEntry != null)
                {
                    // Repeats the bank-name lookup above. It already succeeded there, so this BLZ
                    // has a row.
                    string strBankname = getBankname(strCustomerBLZ);

                    xlog.Debug("LicenseGeneratorController.getLicenceLORVEVIKDirekt().adpDate2: " + adpDate);
                    // The database expiry defaults to one year from today. A supplied adpDate is
                    // parsed by Convert.ToDateTime under the current culture and stored as
                    // yyyy-MM-dd.
                    DateTime datAblaufdatum = DateTime.Today.AddYears(1); //Datum 1 Jahr von heute
                    if (!string.IsNullOrEmpty(adpDate))
                    {
                        datAblaufdatum = Convert.ToDateTime(adpDate);
                    }

                    xlog.Debug("LicenseGeneratorController.getLicenceLORVEVIKDirekt().datAblaufdatum1: " + datAblaufdatum.ToString());

                    String connectionString = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
                    MySqlConnection conn = new MySqlConnection();
                    conn.ConnectionString = connectionString;
                    MySqlCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;

                    // Any existing direct row for the e-mail selects the UPDATE, which changes
                    // every row matching the e-mail with BLZ 99999999, not just one. If counting
                    // fails, the count is 0 and an INSERT follows.
                    if (getAnzahlLizenzenEmail(eMail) > 0)
                    {
                        xlog.Debug("LicenceController.getLicenceLORVEVIKDirekt().VERLAENGERUNG1");
                        //VERLAENGERUNG wurde mit createDbEntry = j an diesen Controller übergeben
                        cmd.CommandText = "UPDATE lorvevik_lizenzen " +
                            "SET adpDate = @adpDate, " +
                            "dirty = 0, " +
                            "license_data = @license_data " +
                            "WHERE email = @Email AND blz = '99999999'";
                        cmd.Parameters.AddWithValue("@adpDate", datAblaufdatum.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@Email", eMail);
                        cmd.Parameters.AddWithValue("@license_data", strLicenceData);
                    }
                    else
                    {
                        //Neue Lizenz

                        cmd.CommandText = "INSERT INTO lorvevik_lizenzen (blz, uuid, guid, license_name, serienNummer, email, vnr, adp, adpDate, blz1, bname1, license_data, created_at, archiv, dirty, ablaufverhalten, jahreslizenz, basislizenz, anzahlLizenzabgleich, MaxAnzahlInstallation, mandant, kundenNummer";
                        // A new row always gets BLZ 99999999, vnr '4.0', adp 1, archiv 0, dirty 0
                        // and expiry behaviour 'D'. serienNummer receives the club name, like
                        // license_name.
                        cmd.CommandText += ") VALUES ('99999999', @uuid, @guid, @license_name, @serienNummer, @email, '4.0', 1, @adpDate, @blz1, @bname1, @license_data, NOW(), 0, 0, 'D', 0, 0, 0, 0, '', '')";
                        // uuid was reassigned from License_Tools after creation, so the stored
                        // value matches the one inside the license, in upper case.
                        cmd.Parameters.AddWithValue("@uuid", uuid);
                        cmd.Parameters.AddWithValue("@guid", guid);
                        cmd.Parameters.AddWithValue("@license_name", vereinName);
                        cmd.Parameters.AddWithValue("@serienNummer", vereinName);
                        cmd.Parameters.AddWithValue("@email", eMail);
                        cmd.Parameters.AddWithValue("@adpDate", datAblaufdatum.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@blz1", strCustomerBLZ);
                        cmd.Parameters.AddWithValue("@bname1", strBankname);
                        cmd.Parameters.AddWithValue("@license_data", strLicenceData);
                    }

                    // Only ExecuteNonQuery is inside the try. A failed write is only logged, and
                    // the caller still receives the license string.
                    conn.Open();
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        xlog.Error("Haltupunkt6: " + e.Message);
                    }
                    conn.Close();
                }
            }
#endregion
            return strLicenceData;
        }

        //________________________________________________________________________________________________________
        [HttpPost]
        public IHttpActionResult updateLicensesByBLZ(string blz, string pruefSchluessel)
        {

            // Only the key is checked before returning. The response "Update gestartet." says
            // nothing about the outcome, which appears only in the log and the syslog table.
            xlog.Debug("LicenseGeneratorController.updateLicensesByBLZ() gestartet");
            string strPrKey = "PRUEFSCHLUESSEL_PLACEHOLDER";

            if (pruefSchluessel != strPrKey)
            {
                // A wrong key returns HTTP 400 before any database access or background work.
                return BadRequest("E01 - Ungültiger Prüfschlüssel.");
            }

            // Asynchrone Ausführung starten
            _ = Task.Run(() =>
            {
                try
                {
                    // The key is forwarded because AktualisiereLizenzen passes it to the
                    // generators, which check it again for every row.
                    AktualisiereLizenzen(blz, pruefSchluessel);
                }
                catch (Exception ex)
                {
                    xlog.Error("Fehler im Hintergrundjob", ex);
                }
            });

            // Sofort Antwort zurück
            return Ok("Update gestartet.");
        }

        
        /************************************************************************************************
         * Zur BLZ des auszugebenden Schlüssels wird der entsprechende Bankname aus LORVEVIKDirekt benötigt  *
         ************************************************************************************************/
        public string getBankname(string strBLZ)
        {
            // Returns the kurzb value of the first lorvevik_blz row for the BLZ. With no row,
            // ExecuteScalar returns null and ToString throws NullReferenceException. A NULL kurzb
            // value yields "".
            String connectionString = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection();
            conn.ConnectionString = connectionString;
            System.Data.Common.DbCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT kurzb FROM lorvevik_blz WHERE blz=@blz";
            System.Data.Common.DbParameter paramBlz = cmd.CreateParameter();
            paramBlz.ParameterName = "@blz";
            paramBlz.Value = strBLZ;
            cmd.Parameters.Add(paramBlz);
            conn.Open();
            string strBankname = cmd.ExecuteScalar().ToString();
            conn.Close();
            return strBankname;
        }

        /************************************************************************************************
         * Anzahl der Direkt-Lizenzen zur E-Mail-Adresse                                                *
         ************************************************************************************************/
        private int getAnzahlLizenzenEmail(string strEmail)
        {
            // Counts the direct rows (BLZ 99999999) for an e-mail address. A query error is logged
            // and counts as 0, which makes getLicenceLORVEVIKDirekt choose the INSERT path.
            String connectionString = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection();
            conn.ConnectionString = connectionString;
            MySqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT COUNT(*) FROM lorvevik_lizenzen WHERE email=@email AND blz='99999999'";
            cmd.Parameters.AddWithValue("@email", strEmail);
            conn.Open();
            int anzahl;
            try
            {
                anzahl = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception e)
            {
                anzahl = 0;
                xlog.Error("getAnzahlLizenzenEmail: " + e.Message);
            }
            conn.Close();
            return anzahl;
        }

        /************************************************************************************************
         * Prüft, ob zur E-Mail-Adresse bereits eine Direkt-Lizenz existiert (Verlängerung)             *
         ************************************************************************************************/
        public bool getVerlaengerung(string emailAdresse)
        {
            // Runs the same count as getAnzahlLizenzenEmail and returns true for any nonzero
            // result. A query error leaves anzahl at 0 and returns false, which leads the caller
            // to create a new GUID.
            int anzahl = 0;
            String connectionString = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection();
            conn.ConnectionString = connectionString;
            MySqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT COUNT(*) FROM lorvevik_lizenzen WHERE email=@email AND blz='99999999'";
            cmd.Parameters.AddWithValue("@email", emailAdresse);
            conn.Open();
            try
            {
                anzahl = Convert.ToInt32(cmd.ExecuteScalar());
                xlog.Debug("Verlaengerung(1) anzahl: " + anzahl.ToString() + " | emailAdresse:" + emailAdresse);
            }
            catch (Exception e)
            {
                xlog.Error("getVerlaengerung: " + e.Message);
            }
            conn.Close();

            if (anzahl != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the GUID of the direct row with the highest ID for the e-mail, because
        /// ExecuteScalar reads only the first row of the descending order. With no row,
        /// ExecuteScalar returns null, ToString throws, and the catch returns "". It is only called
        /// after getVerlaengerung reports an existing row.
        /// </summary>
        private string getLizenzGuidVerlaengerung(string emailAdresse)
        {
            string strLizenzGuid = "";

            String connectionString = ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString;
            MySqlConnection conn = new MySqlConnection();
            conn.ConnectionString = connectionString;
            MySqlCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT guid FROM lorvevik_lizenzen WHERE email=@email AND blz='99999999' ORDER BY ID DESC"; //DESC = descending (absteigend) 
            cmd.Parameters.AddWithValue("@email", emailAdresse);
            conn.Open();

            try
            {
                strLizenzGuid = cmd.ExecuteScalar().ToString();
                xlog.Debug("Verlaengerung: " + strLizenzGuid + " | emailAdresse:" + emailAdresse);
            }
            catch (Exception e)
            {
                strLizenzGuid = "";
                xlog.Error("getLizenzGuidVerlaengerung: " + e.Message);
            }
            conn.Close();
            return strLizenzGuid;
        }


    }


}
