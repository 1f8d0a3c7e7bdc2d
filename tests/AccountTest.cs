/*
 * Tests the protected start path, where a DPAPI-protected credential file replaces the unprotected
 * default request. Protetta builds such a request, Custode runs the program and the tests then
 * read its exit code, state and log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class AccountTest
{
    // Una credenziale come la esporta Export-Clixml: la password UTF-16 protetta da DPAPI, in esadecimale.
    static Dictionary<string, object> Protetta(string id, string utente, params string[] argomenti)
    {
        string f = Path.GetTempFileName();
        // The password "segreta" goes through UTF-16, then DPAPI for the current user, then hex
        // with the dashes stripped.
        string h = BitConverter.ToString(ProtectedData.Protect(Encoding.Unicode.GetBytes("segreta"), null, DataProtectionScope.CurrentUser)).Replace("-", "");
        // With a null user the UserName element is left out, which the first rejection case
        // expects to be reported as an unreadable credential.
        File.WriteAllText(f, "<Objs><Obj><Props>" + (utente == null ? "" : "<S N=\"UserName\">" + utente + "</S>") + "<SS N=\"Password\">" + h + "</SS></Props></Obj></Objs>");
        var r = Custode.Richiesta(id, "/bin/sh", "/tmp", argomenti);
        // Dropping protezioneOff is what turns protection on; credFile points the program at the
        // XML.
        r.Remove("protezioneOff"); r["credFile"] = f;
        return r;
    }

    [Fact]
    public void AvvioConLAccountDiGioco()
    {
        string f = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var c = new Custode(Protetta("protetto", "nobody", "-c", "id -u > " + f));
        Assert.Equal(0, c.Fine());
        string uid = File.ReadAllText(f).Trim();
        // A non-zero uid shows the child did not run as root.
        Assert.NotEqual("0", uid);
        // The expected SID is "S-1-22-1-" followed by the numeric uid, so uid 65534 gives
        // S-1-22-1-65534.
        Assert.Equal("S-1-22-1-" + uid, c.Stato()["utenteSid"]);
        Assert.Contains(", utente S-1-22-1-" + uid + ": ", c.Log());
    }

    [Theory]
    [InlineData(null, 10, "credenziale illeggibile")]
    [InlineData("nobody", 1100, "riga di comando troppo lunga: 1113 caratteri (massimo 1024)")]
    public void AvvioProtettoRifiutato(string utente, int lunghezza, string errore)
    {
        var c = new Custode(Protetta("rifiutato", utente, "-c", new string('x', lunghezza)));
        Assert.Equal(1, c.Fine());
        Assert.Equal(errore, c.Stato()["errore"]);
    }
}
