/*
 * Builds signed software licenses with Portable.Licensing from values a caller first assigns to a
 * License_Tools instance. Both create methods make sure the instance has a unique identifier. They
 * then call createKeys to load the signing key pair, which all instances share through
 * App_Data/LizenzKeys.txt and which is generated on first use. Next they pack the bank, customer
 * and option values into license attributes and sign them. They return the serialized license, or
 * an empty string when anything fails, because every exception is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Portable.Licensing;
using Portable.Licensing.Security.Cryptography;

namespace WebApiLORVEVIK.Controllers
{
    public class LicenseUpdateItem
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string LicenseName { get; set; }
        public string AdpDate { get; set; }
        public string Uuid { get; set; }
        public string Guid { get; set; }
        public string Blz1 { get; set; }
        public string kurs { get; set; }
        public string Blz1_Name { get; set; }
        public string Blz2 { get; set; }
        public string Blz2_Name { get; set; }
        public string SerienNummer { get; set; }
        public string kundenNummer { get; set; }
        public string mandant { get; set; }
        public string vnr { get; set; }
        public string mitglieder { get; set; }
        public string mehrbenutzer { get; set; }
        public string jahreslizenz { get; set; }
        public string ablaufverhalten { get; set; }
        public string archiv { get; set; }
    }

    /// <summary>
    /// Per-call license builder: set the public properties, then call one create method. The
    /// generated identifier and the loaded keys stay on the instance, so reusing an instance reuses
    /// the same unique identifier.
    /// </summary>
    class License_Tools
    {
        public string customerName { get; set; }
        public string customerEmail { get; set; }
        public string customerMandant { get; set; }
        public string licenseKey { get; set; }
        /// <summary>
        /// Passphrase that encrypts the private key in the key file and must be given again when
        /// signing; a different value makes the stored private key unusable for signing.
        /// </summary>
        readonly string erzeugerPasswort = "<KEY_PASSPHRASE>";
        private License license { get; set; }

        public string bankBIC { get; set; }
        public string bankBLZ { get; set; }
        public string bankName { get; set; }
        public string bankNameZusatz { get; set; }
        public string bankStrasse { get; set; }
        public string bankHausNr { get; set; }
        public string bankPLZ { get; set; }
        public string bankOrt { get; set; }
        public string bankTelefon { get; set; }

        public string bank1_BIC { get; set; }
        public string bank1_BLZ { get; set; }
        public string bank1_Name { get; set; }
        public string bank2_BIC { get; set; }
        public string bank2_BLZ { get; set; }
        public string bank2_Name { get; set; }

        public string kundenNummer { get; set; }
        public string serienNummer { get; set; }
        public string mandant { get; set; }
        public string adp { get; set; }
        public string adpW { get; set; }
        public string adpF { get; set; }
        public string vnr { get; set; }
        public string versionsnr_wartungsvertrag { get; set; }
        public string versionsnr_abgelaufen_am { get; set; }
        public string mitglieder { get; set; }
        public string mehrbenutzer { get; set; }
        public string jahreslizenz { get; set; }
        public string kursverwaltung { get; set; }
        public string ablaufverhalten { get; set; }
        public string archiv { get; set; }

        public string erreichbarkeit { get; set; }
        public string telefax { get; set; }
        public string kundenName { get; set; }
        public string lizenzGuid { get; set; }
        /// <summary>
        /// Stays Guid.Empty until set; the create methods then generate one, while a value preset
        /// by the caller is kept as the license identifier.
        /// </summary>
        public Guid lizenzUuid { get; set; }
        public bool isValidate;
        /// <summary>
        /// Filled by createKeys from the key file: the private key in its encrypted string form,
        /// the public key as a plain string; both are null until a load succeeds.
        /// </summary>
        private string PrivateKey { get; set; }
        private string PublicKey { get; set; }

        /// <summary>
        /// Static lock so concurrent requests in one AppDomain cannot both see the file missing and
        /// each write a different key pair, which would leave signed licenses that no longer match
        /// the stored key.
        /// </summary>
        static readonly object keySperre = new object();
        /// <summary>
        /// Resolved against the application base directory; the first line holds the encrypted
        /// private key, the second the public key.
        /// </summary>
        static readonly string keyDatei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "LizenzKeys.txt");

        /**
        * Kreiert einmal den festen Key fuers Signieren der Lizenz (App_Data/LizenzKeys.txt) und liest ihn danach von dort
        */
        public void createKeys()
        {
            // Any failure, such as file access or a file with fewer than two lines, is swallowed,
            // so key properties not yet assigned keep their previous values (null on a fresh
            // instance) and the create methods later return an empty string.
            try
            {
                lock (keySperre)
                {
                    // A pair is generated only when the file is absent, so every later license is
                    // signed with the same pair; deleting the file makes the next call create a
                    // new one.
                    if (!File.Exists(keyDatei))
                    {
                        KeyGenerator keyGenerator = KeyGenerator.Create();
                        KeyPair keyPair = keyGenerator.GenerateKeyPair();
                        Directory.CreateDirectory(Path.GetDirectoryName(keyDatei));
                        // Order matters: the read below expects the private key at index 0 and the
                        // public key at index 1.
                        File.WriteAllLines(keyDatei, new[] { keyPair.ToEncryptedPrivateKeyString(erzeugerPasswort), keyPair.ToPublicKeyString() });
                        Console.WriteLine("Schlüssel erfolgreich generiert!\n");
                    }
                    // Read even right after writing, so both paths load the keys the same way.
                    string[] keys = File.ReadAllLines(keyDatei);
                    PrivateKey = keys[0];
                    PublicKey = keys[1];
                }
            }

            catch (Exception)
            {
                // ignore
            }
        }

        public string createLicense()
        {
            // A Guid defaults to Guid.Empty, so a fresh instance gets a new random identifier here
            // and later calls on the same instance keep it.
            if (lizenzUuid.CompareTo(Guid.Empty) == 0)
            {
                lizenzUuid = Guid.NewGuid();
            }

            // Must run before the builder, which needs PrivateKey for signing and PublicKey for
            // the attribute.
            createKeys();

            string result = "";

            try
            {
                // Values may be null for properties never set; the keys are distinct, so the
                // initializer cannot throw on duplicates. Lizenztyp is S and both Wartungsvertrag
                // entries are present, unlike createLicenseLORVEVIKDirekt. Erstelldatum is local
                // time in the server's culture format, and the PublicKey attribute embeds the
                // verifying key. If the keys were not loaded, PublicKey.ToString throws and the
                // catch leaves the result empty.
                license = License.New()
                .WithUniqueIdentifier(lizenzUuid)
                .WithAdditionalAttributes(
                    new Dictionary<string, string> {
                            { "ProgrammTyp", "S"},
                            { "BankName", bankName},
                            { "BankNameZusatz", bankNameZusatz},
                            { "BankStrasse", bankStrasse},
                            { "BankHausNr", bankHausNr},
                            { "BankPLZ", bankPLZ},
                            { "BankOrt", bankOrt},
                            { "BankTelefon", bankTelefon},
                            { "BankBLZ", bankBLZ},
                            { "adp", adp},
                            { "adpW", adpW},
                            { "adpF", adpF},
                            { "vnr", vnr},
                            { "Bank1_BLZ", bank1_BLZ},
                            { "Bank1_Name", bank1_Name},
                            { "Bank2_BLZ", bank2_BLZ},
                            { "Bank2_Name", bank2_Name},
                            { "BankErreichbarkeit", erreichbarkeit},
                            { "BankTelefax", telefax},
                            { "SerienNummer", serienNummer},
                            { "KundenNummer", kundenNummer},
                            { "Kundenname", kundenName},
                            { "LizenzID", lizenzGuid},
                            { "Lizenztyp", "S"},
                            { "WartungsvertragVersion", versionsnr_wartungsvertrag},
                            { "WartungsvertragDatum", versionsnr_abgelaufen_am},
                            { "Mitglieder", mitglieder},
                            { "Mehrbenutzer", mehrbenutzer},
                            { "Jahreslizenz", jahreslizenz},
                            { "Kursverwaltung", kursverwaltung},
                            { "Ablaufverhalten", ablaufverhalten},
                            { "Archiv", archiv},
                            { "Erstelldatum", DateTime.Now.ToString()},
                            { "PublicKey", PublicKey.ToString()}
                        }
                    )
                .LicensedTo(customerName, customerEmail)
                .CreateAndSignWithPrivateKey(PrivateKey, erzeugerPasswort);

                // Serializes the signed license to text; the license object also stays in the
                // private property.
                result = license.ToString();
            }
            catch
            {
                /* Lizenz wurde nicht erstellt! */
            }

            return result;
        }

        /// <summary>
        /// Same flow as createLicense, but the license is marked Lizenztyp D and has no
        /// maintenance-contract attributes.
        /// </summary>
        public string createLicenseLORVEVIKDirekt()
        {
            if (lizenzUuid.CompareTo(Guid.Empty) == 0)
            {
                lizenzUuid = Guid.NewGuid();
            }

            createKeys();

            string result = "";

            try
            {
                // Keys and values match createLicense except Lizenztyp and the two absent
                // Wartungsvertrag entries, so a change to the shared attributes has to be made in
                // both methods.
                license = License.New()
                .WithUniqueIdentifier(lizenzUuid)
                .WithAdditionalAttributes(
                    new Dictionary<string, string> {
                            { "ProgrammTyp", "S"},
                            { "BankName", bankName},
                            { "BankNameZusatz", bankNameZusatz},
                            { "BankStrasse", bankStrasse},
                            { "BankHausNr", bankHausNr},
                            { "BankPLZ", bankPLZ},
                            { "BankOrt", bankOrt},
                            { "BankTelefon", bankTelefon},
                            { "BankBLZ", bankBLZ},
                            { "adp", adp},
                            { "adpW", adpW},
                            { "adpF", adpF},
                            { "vnr", vnr},
                            { "Bank1_BLZ", bank1_BLZ},
                            { "Bank1_Name", bank1_Name},
                            { "Bank2_BLZ", bank2_BLZ},
                            { "Bank2_Name", bank2_Name},
                            { "BankErreichbarkeit", erreichbarkeit},
                            { "BankTelefax", telefax},
                            { "SerienNummer", serienNummer},
                            { "KundenNummer", kundenNummer},
                            { "Kundenname", kundenName},
                            { "LizenzID", lizenzGuid},
                            { "Lizenztyp", "D"},
                            { "Mitglieder", mitglieder},
                            { "Mehrbenutzer", mehrbenutzer},
                            { "Jahreslizenz", jahreslizenz},
                            { "Kursverwaltung", kursverwaltung},
                            { "Ablaufverhalten", ablaufverhalten},
                            { "Archiv", archiv},
                            { "Erstelldatum", DateTime.Now.ToString()},
                            { "PublicKey", PublicKey.ToString()}
                        }
                    )
                .LicensedTo(customerName, customerEmail)
                .CreateAndSignWithPrivateKey(PrivateKey, erzeugerPasswort);

                result = license.ToString();
            }
            catch
            {
                /* Lizenz wurde nicht erstellt! */
            }

            // An empty string means no license was created; the reason is lost because the
            // exception was discarded.
            return result;
        }
    }
}
