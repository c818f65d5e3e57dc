/*
 * Runs SMTPMail against a local SmtpServer and checks what that server stored: headers and body,
 * base64 attachments and their clearing, login with right and wrong passwords, TLS, the pause
 * between sends, and the format of the error list. Testipalvelin picks a free loopback port,
 * starts the server in the background, and in SaveAsync records each message along with the
 * session's user and whether the pipe was secure.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace JalsaFen.Tests;

// An SmtpServer on 127.0.0.1 that runs until the tests end and keeps what it receives.
public class Testipalvelin : MessageStore
{
    public List<string> Saadut = new();
    public string Kayttaja;
    public bool Suojattu;
    public int Portti;

    public Testipalvelin(bool bTunnus = false, bool bTls = false)
    {
        // Port 0 makes the OS pick a free port; the number is read and the listener stopped so the
        // server can bind that same port.
        var kuuntelija = new TcpListener(IPAddress.Loopback, 0);
        kuuntelija.Start();
        Portti = ((IPEndPoint)kuuntelija.LocalEndpoint).Port;
        kuuntelija.Stop();
        var provider = new SmtpServer.ComponentModel.ServiceProvider();
        provider.Add(this);
        provider.Add(new DelegatingUserAuthenticator((sKayttaja, sSalasana) => sKayttaja == "kalle" && sSalasana == "salainen"));
        // The start task is discarded, so the server keeps running in the background for the rest
        // of the test process.
        _ = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().Endpoint(b =>
        {
            // Allowing authentication without TLS lets the login test run over a plain connection.
            b.Endpoint(new IPEndPoint(IPAddress.Loopback, Portti)).AllowUnsecureAuthentication();
            if (bTunnus)
                b.AuthenticationRequired();
            if (bTls)
                b.Certificate(new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)));
        }).Build(), provider).StartAsync(CancellationToken.None);
    }

    public SMTPMail UusiMail()
    {
        return new SMTPMail { Palvelin = "127.0.0.1", Portti = Portti, LahettajanEmail = "l@x.fi" };
    }

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken token)
    {
        Saadut.Add(Encoding.UTF8.GetString(buffer.ToArray()));
        // Kayttaja and Suojattu are overwritten by each message, so they describe only the last
        // session.
        Kayttaja = context.Authentication.User;
        Suojattu = context.Pipe.IsSecure;
        return Task.FromResult(SmtpResponse.Ok);
    }
}

public class SMTPMailTests
{
    [Fact]
    public void Laheta_PalvelinSaaViestin()
    {
        var p = new Testipalvelin();
        Assert.True(p.UusiMail().Laheta("s@x.fi", "Aihe", "Hei maailma"));
        foreach (string s in new[] { "From: l@x.fi", "To: s@x.fi", "Subject: Aihe", "Hei maailma" })
            Assert.Contains(s, p.Saadut[0]);
    }

    [Fact]
    public void Liitteet_LahtevatKunnesTyhjennetaan()
    {
        var p = new Testipalvelin();
        SMTPMail mail = p.UusiMail();
        string sTiedosto = "";
        foreach (string s in new[] { "eka", "toka" })
        {
            sTiedosto = Path.GetTempFileName();
            File.WriteAllText(sTiedosto, s);
            mail.LisaaLiite(sTiedosto);
        }
        Assert.True(mail.Laheta("s@x.fi", "a", "b"));
        // Opening with FileShare.None succeeds only if no handle to the last attachment is still
        // open.
        File.Open(sTiedosto, FileMode.Open, FileAccess.Read, FileShare.None).Dispose(); // closed after sending
        mail.TyhjennaLiitteet();
        Assert.True(mail.Laheta("s@x.fi", "a", "b"));
        Assert.Contains("ZWth", p.Saadut[0]); // "eka" in base64
        Assert.Contains("dG9rYQ==", p.Saadut[0]); // "toka"
        // After TyhjennaLiitteet, the second message is expected to carry no attachment part.
        Assert.DoesNotContain("attachment", p.Saadut[1]);
    }

    [Fact]
    public void Tunnistautuminen_OikeaJaVaaraSalasana()
    {
        var p = new Testipalvelin(bTunnus: true);
        SMTPMail mail = p.UusiMail(), vaara = p.UusiMail();
        mail.AsetaKayttajanimiJaSalasana("kalle", "salainen");
        Assert.True(mail.Laheta("s@x.fi", "a", "b"));
        Assert.Equal("kalle", p.Kayttaja);
        vaara.AsetaKayttajanimiJaSalasana("kalle", "vaara");
        // The authenticator accepts only kalle/salainen, so this login fails and Laheta returns
        // false.
        Assert.False(vaara.Laheta("s@x.fi", "a", "b"));
        Assert.NotEqual("", vaara.ViimeisinVirhe);
    }

    [Fact]
    public void SSL_LahettaaSuojattuna()
    {
        var p = new Testipalvelin(bTls: true);
        // This static callback accepts any certificate for the whole process, including tests that
        // run after this one.
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        SMTPMail mail = p.UusiMail();
        mail.SSL = true;
        Assert.True(mail.Laheta("s@x.fi", "a", "b"));
        Assert.True(p.Suojattu);
    }

    [Fact]
    public void Lahetysvali_PitaaLahetyksetErillaan()
    {
        SMTPMail mail = new Testipalvelin().UusiMail();
        // The first send happens before the timer starts, so the two timed sends must be at least
        // 300 ms apart.
        mail.Laheta("s@x.fi", "a", "b");
        mail.Lahetysvali = 300;
        Stopwatch sw = Stopwatch.StartNew();
        mail.Laheta("s@x.fi", "a", "b");
        mail.Laheta("s@x.fi", "a", "b");
        Assert.True(sw.ElapsedMilliseconds >= 300);
    }

    [Fact]
    public void Virheet_KirjataanKummastakinPoikkeuksesta()
    {
        // With no Palvelin set, the first failure is expected to be a plain Exception; the second,
        // to port 1, an SmtpException.
        SMTPMail mail = new SMTPMail { LahettajanEmail = "l@x.fi" };
        Assert.False(mail.Laheta("eka@x.fi", "a", "b"));
        mail.Palvelin = "127.0.0.1";
        mail.Portti = 1; // nothing listens there
        Assert.False(mail.Laheta("toka@x.fi", "a", "b"));
        Assert.NotEqual("", mail.ViimeisinVirhe);
        Assert.StartsWith("eka@x.fi : Exception: ", mail.Virhelista[0]);
        Assert.StartsWith("toka@x.fi : SmtpException: ", mail.Virhelista[1]);
        // Every entry, the last one included, is followed by a newline.
        Assert.Equal(mail.Virhelista[0] + Environment.NewLine + mail.Virhelista[1] + Environment.NewLine, mail.VirheetAllekkain());
    }
}
