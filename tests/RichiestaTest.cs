/*
 * Checks how the program handles a bad request and paths inside the user profile.
 */
using System.IO;
using Xunit;

public class RichiestaTest
{
    [Fact]
    public void RichiestaSbagliataEsceConDueSenzaStato()
    {
        // A missing request and an invalid id both give exit code 2 and leave no state file.
        foreach (var c in new[] { new Custode(null), new Custode(Custode.Richiesta("Non Valido", "/bin/true", "/tmp")) })
        {
            Assert.Equal(2, c.Fine());
            Assert.Empty(Directory.GetFiles(c.Dir, "*.json"));
        }
    }

    [Theory]
    [InlineData("/home/prova/gioco", "/tmp", "x", "/home/prova/gioco")]
    [InlineData("/bin/true", "/home/prova/dati", "x", "/home/prova/dati")]
    [InlineData("/bin/true", "/tmp", "/HOME/PROVA/salvataggio", "/HOME/PROVA/salvataggio")]
    public void PercorsoNelProfiloRifiutato(string exe, string cartella, string argomento, string rifiutato)
    {
        // The profile is /home/prova; a path under it is rejected in the executable, the working
        // folder or an argument.
        var c = new Custode(Custode.Richiesta("profilo", exe, cartella, argomento), "/home/prova");
        Assert.Equal(1, c.Fine());
        var s = c.Stato();
        Assert.Equal("fermo", s["stato"]);
        // The upper-case case shows the check ignores case, while the message reports the path as
        // it was given.
        Assert.Equal("percorso nel profilo di beltator non ammesso: " + rifiutato, s["errore"]);
        Assert.Null(s["pid"]);
        Assert.Contains("errore: percorso nel profilo", c.Log());
    }
}
