/*
 * Command-line sender that takes the server, port, sender, recipient, subject and body from the
 * first six arguments, attaches any further arguments as files, sends once, and returns exit code
 * 0 on success or 1 after printing the collected errors.
 */
using System;
using JalsaFen;

namespace Lahetys
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("Käyttö: Lahetys palvelin portti lahettaja vastaanottaja aihe viesti [liite ...]");
                return 1;
            }
            SMTPMail mail = new SMTPMail();
            mail.Palvelin = args[0];
            // int.Parse throws on a non-numeric port instead of returning 1.
            mail.Portti = int.Parse(args[1]);
            mail.LahettajanEmail = args[2];
            for (int i = 6; i < args.Length; i++)
                mail.LisaaLiite(args[i]);
            if (mail.Laheta(args[3], args[4], args[5]))
            {
                Console.WriteLine("Lähetetty.");
                return 0;
            }
            Console.WriteLine("Ei lähetetty:");
            Console.Write(mail.VirheetAllekkain());
            return 1;
        }
    }
}
