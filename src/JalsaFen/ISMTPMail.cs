/*
 * Declares an SMTP sender contract covering server, port, SSL and sender settings, credentials,
 * attachment paths, a minimum gap between sends, and error text from failed sends.
 */
namespace JalsaFen
{
    public interface ISMTPMail
    {
        string ViimeisinVirhe { get; }
        string VirheetAllekkain();
        bool Autentikoi { get; set; }
        string Palvelin { get; set; }
        int Portti { get; set; }
        bool SSL { get; set; }
        int Lahetysvali { get; set; }
        string LahettajanEmail { get; set; }
        void AsetaKayttajanimiJaSalasana(string kayttajanimi, string salasana);
        void TyhjennaLiitteet();
        void LisaaLiite(string tiedostonimi);
        bool Laheta(string vastaanottaja, string aihe, string viesti);
    }
}
