/*
 * Runs the Web API's own route and binding setup in memory, through an HttpServer that serves an
 * HttpClient, and calls the LicenseGenerator endpoints by query string without any network
 * listener. Each test first seeds or clears its rows with raw SQL, then posts or gets, and checks
 * both the answer and the rows the endpoint leaves behind. Licences come back as XML strings, and
 * named attributes are read from them with Attr. The update endpoint works in the background, so
 * its tests poll the database with WaitFor instead of reading the reply.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace WebApiLORVEVIK.Tests
{
    // Über die echte Routing- und Bindungskette (WebApiConfig.Register) im Speicher, gegen MariaDB aus Web.config
    public class LicenseGeneratorControllerTests
    {
        const string Key = "PRUEFSCHLUESSEL_PLACEHOLDER";
        /// <summary>
        /// A single client is built once, when the type initializes, and is shared by every test.
        /// </summary>
        static readonly HttpClient client = CreateClient();

        static HttpClient CreateClient()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            config.EnsureInitialized();
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/api/LicenseGenerator/") };
        }

        /// <summary>
        /// Blocks on Result, so every call is synchronous and returns the full response, whatever
        /// its status code.
        /// </summary>
        static HttpResponseMessage Send(HttpMethod method, string query) => client.SendAsync(new HttpRequestMessage(method, query)).Result;

        /// <summary>
        /// Reads the body through the configured formatters, so a licence arrives as the XML text
        /// and a lookup arrives as a bool.
        /// </summary>
        static T Call<T>(HttpMethod method, string query) => Send(method, query).Content.ReadAsAsync<T>().Result;

        static object Sql(string sql)
        {
            // Every statement opens its own connection. ExecuteScalar gives the first column of
            // the first row, or null when the batch yields no result set, as with the DELETE,
            // REPLACE and INSERT setup batches.
            using (var con = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnectionString"].ConnectionString))
            {
                con.Open();
                return new MySqlCommand(sql, con).ExecuteScalar();
            }
        }

        // der Hintergrundjob von updateLicensesByBLZ: höchstens 30 s warten
        static object WaitFor(string sql)
        {
            object value = null;
            // Returns null if no row appears before the last try. A row whose column holds SQL
            // NULL still ends the wait, because DBNull is not null.
            for (int i = 0; i < 100 && (value = Sql(sql)) == null; i++) Thread.Sleep(300);
            return value;
        }

        static string Attr(object licence, string name) =>
            XElement.Parse((string)licence).Descendants("Attribute").Single(a => (string)a.Attribute("name") == name).Value;

        [Fact]
        public void GetLicence_SignsTheGivenValues_AndRefusesAWrongKey()
        {
            var uuid = Guid.NewGuid().ToString();
            var licence = Call<string>(HttpMethod.Post, "getLicence?bankName=Sparkasse%20Test&bankblz=12345678&vereinName=TSV&eMail=kasse@tsv.de" +
                $"&uuid={uuid}&guid=G-1&mehrbenutzer=1&versionsnr_abgelaufen_am=2027-12-31&pruefSchluessel={Key}");
            var xml = XElement.Parse(licence);
            Assert.Equal(uuid, xml.Element("Id").Value);
            Assert.Equal("TSV", xml.Element("Customer").Element("Name").Value);
            Assert.Equal("kasse@tsv.de", xml.Element("Customer").Element("Email").Value);
            Assert.NotEmpty(xml.Element("Signature").Value);
            Assert.Equal("Sparkasse Test", Attr(licence, "BankName"));
            Assert.Equal("12345678", Attr(licence, "BankBLZ"));
            Assert.Equal("G-1", Attr(licence, "LizenzID"));
            Assert.Equal("S", Attr(licence, "Lizenztyp"));
            Assert.Equal("1", Attr(licence, "Mehrbenutzer"));
            Assert.Equal("31.12.2027", Attr(licence, "WartungsvertragDatum"));
            // A second licence built from other values must carry the same PublicKey, so the key
            // cannot depend on the request.
            Assert.Equal(Attr(licence, "PublicKey"), Attr(Call<string>(HttpMethod.Post, $"getLicence?vereinName=TSV&pruefSchluessel={Key}"), "PublicKey"));

            // A wrong key gives an error string that echoes the name, e-mail and key, not an error
            // status.
            Assert.Equal("E01 - Lizenzschlüssel konnte nicht erstellt werden. -VN:TSV-EM:kasse@tsv.de-PK:falsch-",
                Call<string>(HttpMethod.Post, "getLicence?vereinName=TSV&eMail=kasse@tsv.de&pruefSchluessel=falsch"));
        }

        [Fact]
        public void DirectLicence_InsertsANewEmail_RenewsAKnownOne_AndRefusesAnUnknownBlz()
        {
            // Removes rows from earlier runs and makes BLZ 10010010 known. It also adds a bank
            // licence for the same e-mail under 50050050, which the direct path must leave
            // untouched.
            Sql("DELETE FROM lorvevik_lizenzen WHERE email='direkt@verein.de'; REPLACE INTO lorvevik_blz VALUES ('10010010','Testbank Direkt');" +
                "INSERT INTO lorvevik_lizenzen (blz, uuid, email, adpDate, license_data) VALUES ('50050050', UUID(), 'direkt@verein.de', '2027-06-30', 'Bank-Lizenz')");
            var query = $"getLicenceLORVEVIKDirekt?customerBLZ=10010010&vereinName=Verein&eMail=direkt@verein.de&pruefSchluessel={Key}&createDbEntry=j";
            // Leaving out blz 50050050 narrows the filter to the row the endpoint writes.
            const string row = "FROM lorvevik_lizenzen WHERE email='direkt@verein.de' AND blz <> '50050050'";

            var first = Call<string>(HttpMethod.Post, query);
            Assert.Equal("D", Attr(first, "Lizenztyp"));
            Assert.Equal("Testbank Direkt", Attr(first, "Bank1_Name"));
            // The direct licence is stored under blz 99999999, not under the customer BLZ, and the
            // bank's name goes to bname1.
            Assert.Equal("99999999", Sql("SELECT blz " + row));
            Assert.Equal("Testbank Direkt", Sql("SELECT bname1 " + row));
            Assert.Equal(first, Sql("SELECT license_data " + row));

            // A second call for a known e-mail renews the row: same LizenzID, still one row, new
            // adpDate, and new licence data.
            var renewal = Call<string>(HttpMethod.Post, query + "&adpDate=2028-01-31");
            Assert.Equal(Attr(first, "LizenzID"), Attr(renewal, "LizenzID"));
            Assert.Equal(1L, Sql("SELECT COUNT(*) " + row));
            Assert.Equal(new DateTime(2028, 1, 31), Sql("SELECT adpDate " + row));
            Assert.Equal(renewal, Sql("SELECT license_data " + row));
            Assert.Equal("Bank-Lizenz", Sql("SELECT license_data FROM lorvevik_lizenzen WHERE email='direkt@verein.de' AND blz='50050050'"));

            // 10010011 is a BLZ the test never inserts into lorvevik_blz, so the call answers E02.
            Assert.Equal("E02 - Lizenzschlüssel konnte nicht erstellt werden.",
                Call<string>(HttpMethod.Post, $"getLicenceLORVEVIKDirekt?customerBLZ=10010011&vereinName=Verein&eMail=neu@verein.de&pruefSchluessel={Key}"));
        }

        [Fact]
        public void UpdateLicensesByBlz_RemakesEveryLicenceOfTheBank_AndRefusesAWrongKey()
        {
            // Seeds three dirty rows for one bank: G-A active, G-B archived, and G-F with an empty
            // uuid.
            Sql("DELETE FROM lorvevik_lizenzen WHERE blz='20020020'; DELETE FROM syslog WHERE blz='20020020';" +
                "REPLACE INTO lorvevik_bankuser (BankBLZ, BankName) VALUES ('20020020','Volksbank Test');" +
                "REPLACE INTO lorvevik_blz_wartung VALUES ('20020020','4.2','2027-12-31');" +
                "INSERT INTO lorvevik_lizenzen (blz, uuid, guid, email, adpDate, license_data, dirty, archiv) VALUES" +
                " ('20020020', UUID(), 'G-A', 'a@verein.de', '2027-06-30', 'alt', 1, 0), ('20020020', UUID(), 'G-B', 'b@verein.de', '2027-06-30', 'alt', 1, 1)," +
                " ('20020020', '', 'G-F', 'f@verein.de', '2027-06-30', 'alt', 1, 0)");

            // The reply comes back before the work is done, which is why the checks read syslog
            // through WaitFor.
            Assert.Equal("Update gestartet.", Call<string>(HttpMethod.Post, $"updateLicensesByBLZ?blz=20020020&pruefSchluessel={Key}"));
            // The total of 2 covers G-A and G-B only. G-F, with its empty uuid, is skipped, so it
            // stays dirty and keeps "alt", as the next two lines check.
            Assert.EndsWith("Gesamt: 2 (aktiv: 1, archiviert: 1)", (string)WaitFor("SELECT message FROM syslog WHERE blz='20020020'"));
            Assert.Equal("G-F", Sql("SELECT GROUP_CONCAT(guid) FROM lorvevik_lizenzen WHERE blz='20020020' AND dirty <> 0"));
            Assert.Equal("alt", Sql("SELECT license_data FROM lorvevik_lizenzen WHERE guid='G-F'"));
            foreach (var guid in new[] { "G-A", "G-B" })
            {
                var licence = Sql($"SELECT license_data FROM lorvevik_lizenzen WHERE guid='{guid}'");
                Assert.Equal(guid, Attr(licence, "LizenzID"));
                Assert.Equal("Volksbank Test", Attr(licence, "BankName"));
                Assert.Equal("4.2", Attr(licence, "WartungsvertragVersion"));
            }

            // Here a wrong key gives status 400, not the message string that getLicence returns.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "updateLicensesByBLZ?blz=20020020&pruefSchluessel=falsch").StatusCode);
        }

        [Fact]
        public void UpdateLicensesByBlz_RemakesDirectLicencesThroughTheDirectPath()
        {
            // The direct licence sits under blz 99999999, and blz1 points to the bank whose name
            // must appear as Bank1_Name.
            Sql("DELETE FROM lorvevik_lizenzen WHERE guid='G-D'; REPLACE INTO lorvevik_blz VALUES ('40040040','Testbank Direkt 2');" +
                "INSERT INTO lorvevik_lizenzen (blz, uuid, guid, license_name, email, adpDate, blz1, license_data, dirty) VALUES" +
                " ('99999999', UUID(), 'G-D', 'Verein D', 'd@verein.de', '2027-06-30', '40040040', 'alt', 1)");

            Assert.Equal("Update gestartet.", Call<string>(HttpMethod.Post, $"updateLicensesByBLZ?blz=99999999&pruefSchluessel={Key}"));
            // Waits until the job has cleared the dirty flag, and takes the licence it wrote.
            var licence = WaitFor("SELECT license_data FROM lorvevik_lizenzen WHERE guid='G-D' AND dirty = 0");
            Assert.Equal("D", Attr(licence, "Lizenztyp"));
            Assert.Equal("G-D", Attr(licence, "LizenzID"));
            Assert.Equal("Testbank Direkt 2", Attr(licence, "Bank1_Name"));
            // adp keeps the ISO date form, unlike WartungsvertragDatum.
            Assert.Equal("2027-06-30", Attr(licence, "adp"));
        }

        [Fact]
        public void LookUps_AnswerByGet()
        {
            Sql("REPLACE INTO lorvevik_blz VALUES ('30030030','Kurzname Bank'); DELETE FROM lorvevik_lizenzen WHERE email='suche@verein.de'");
            Assert.Equal("Kurzname Bank", Call<string>(HttpMethod.Get, "getBankname?strBLZ=30030030"));
            // No row exists for this address yet, so no renewal is offered.
            Assert.False(Call<bool>(HttpMethod.Get, "getVerlaengerung?emailAdresse=suche@verein.de"));

            Sql("INSERT INTO lorvevik_lizenzen (blz, uuid, email, adpDate, blz1) VALUES ('99999999', UUID(), 'suche@verein.de', '2027-06-30', '30030030')");
            Assert.True(Call<bool>(HttpMethod.Get, "getVerlaengerung?emailAdresse=suche@verein.de"));
        }
    }
}
