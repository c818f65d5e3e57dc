/*
 * Sends email over SMTP through one SmtpClient kept for the object's lifetime, with the host, port
 * and SSL properties writing straight into it. Callers set the sender address and optional
 * credentials and attachment paths, then call Laheta once per recipient. Laheta spaces sends at
 * least Lahetysvali milliseconds apart and turns send failures into a false result plus recorded
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace JalsaFen
{
    public class SMTPMail : ISMTPMail
    {

        private SmtpClient palvelin = new SmtpClient();
        /// <summary>
        /// MinValue lets the first send pass the interval check at once.
        /// </summary>
        private DateTime dEdellinenLahetetty = DateTime.MinValue;
        private bool bAutentikoi;
        private int iLahetysvali;
        private string sOmaSahkopostiosoite;
        private string sViimeisinVirhe = "";
        /// <summary>
        /// Only appended to here; Virhelista returns this same instance.
        /// </summary>
        private List<string> lstVirheet = new List<string>();
        private List<string> liitteet;

        public string ViimeisinVirhe { get { return sViimeisinVirhe; } }
        public List<string> Virhelista { get { return lstVirheet; } }
        public string VirheetAllekkain()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string rivi in lstVirheet)
            {
                sb.AppendLine(rivi);
            }
            return sb.ToString();
        }

        public bool Autentikoi { get { return bAutentikoi; } set { bAutentikoi = value; } }
        public string Palvelin { get { return palvelin.Host; } set { palvelin.Host = value; } }
        public int Portti { get { return palvelin.Port; } set { palvelin.Port = value; } }
        public bool SSL { get { return palvelin.EnableSsl; } set { palvelin.EnableSsl = value; } }
        public int Lahetysvali { get { return iLahetysvali; } set { iLahetysvali = value; } }
        public string LahettajanEmail { get { return sOmaSahkopostiosoite; } set { sOmaSahkopostiosoite = value; } }


        public SMTPMail()
        {
            palvelin.DeliveryMethod = SmtpDeliveryMethod.Network;
            bAutentikoi = false;
            iLahetysvali = 0;
            liitteet = new List<string>();
        }

        public void AsetaKayttajanimiJaSalasana(string kayttajanimi, string salasana)
        {
            // These credentials are used for all later sends through the shared client.
            palvelin.Credentials = new NetworkCredential(kayttajanimi, salasana);
        }

        public void TyhjennaLiitteet()
        {
            // Attachments otherwise stay queued for every following Laheta call.
            liitteet = new List<string>();
        }
        public void LisaaLiite(string tiedostonimi)
        {
            liitteet.Add(tiedostonimi);
        }


        public bool Laheta(string vastaanottaja, string aihe, string viesti)
        {
            bool bSend = false;
            using MailMessage msg = new MailMessage();
            msg.From = new MailAddress(sOmaSahkopostiosoite);
            msg.To.Add(vastaanottaja);
            msg.Subject = aihe;
            msg.Body = viesti;
            // Liitteet...
            if (liitteet.Count > 0)
            {
                foreach (var tied in liitteet)
                {
                    msg.Attachments.Add(new Attachment(tied));
                }
            }

            // Spins without sleeping until more than iLahetysvali ms have passed since the last
            // send; with an interval of 1000 and a send 400 ms ago, it loops for about 600 ms.
            while (bSend == false)
            {
                if ((DateTime.Now - dEdellinenLahetetty).TotalMilliseconds > iLahetysvali)
                    bSend = true;
            }
            // Stamped before Send, so failed attempts also reset the interval.
            dEdellinenLahetetty = DateTime.Now;
            try
            {
                palvelin.Send(msg);
                return true;
            }
            catch (SmtpException e)
            {
                sViimeisinVirhe = e.Message;
                // The recipient prefix identifies which send failed; a null InnerException
                // concatenates as empty text.
                lstVirheet.Add(vastaanottaja + " : SmtpException: " + e.Message + "/" + e.InnerException);
                return false;
            }
            catch (Exception e)
            {
                // Other exceptions from Send, such as InvalidOperationException when no host is
                // set, are recorded the same way under a different label.
                sViimeisinVirhe = e.Message;
                lstVirheet.Add(vastaanottaja + " : Exception: " + e.Message + "/" + e.InnerException);
                return false;
            }
        }
    }
}
