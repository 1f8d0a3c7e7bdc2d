/*
 * Exercises the life cycle of a started game: ending by itself, failing to start, being closed,
 * hitting an expired permission file and dying with the program. AlberoInGioco sets up a tree of
 * two sleeping processes, and the process ids it reads from the state are later checked with
 * Custode.Vivo.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

public class GiocoTest
{
    // Un gioco con un figlio suo, che non finisce da solo; pids sono i processi visti nel job.
    static Custode AlberoInGioco(string id, out int[] pids)
    {
        // The first sleep runs in the background and the second in the foreground, so sh keeps a
        // child and the tree stays alive.
        var c = new Custode(Custode.Richiesta(id, "/bin/sh", "/tmp", "-c", "sleep 60 & sleep 60"));
        c.Attendi(s => (int)s["processiAttivi"] >= 2);
        // Each processiVisti entry starts with the pid followed by a space; only that first field
        // is kept.
        pids = ((ArrayList)c.Stato()["processiVisti"]).Cast<string>().Select(v => int.Parse(v.Split(' ')[0])).ToArray();
        return c;
    }

    [Fact]
    public void GiocoCheFinisceDaSolo()
    {
        string f = Path.GetTempFileName();
        // The file path becomes $0 and the remaining arguments become $@, so the file shows
        // whether spaces, quotes and backslashes reached the game unchanged.
        var c = new Custode(Custode.Richiesta("da-solo", "/bin/sh", "/tmp", "-c", "printf '%s|' \"$@\" > \"$0\"; sleep 1; exit 7", f, "a b", "c\"d", "e\\"));
        // The program itself exits 0; the game's code 7 is recorded in codiceUscita.
        Assert.Equal(0, c.Fine());
        Assert.Equal("a b|c\"d|e\\|", File.ReadAllText(f));
        var s = c.Stato();
        Assert.Equal("fermo", s["stato"]);
        Assert.Equal("il gioco si e' chiuso da solo", s["chiusoDa"]);
        Assert.Equal(7, s["codiceUscita"]);
        Assert.Equal(2, s["processiTotali"]);
        Assert.Contains(((ArrayList)s["processiVisti"]).Cast<string>(), v => v.StartsWith(s["pid"] + " "));
        Assert.Contains("processo nel job: " + s["pid"], c.Log());
    }

    [Theory]
    [InlineData("/non/esiste", "/tmp")]
    [InlineData("/bin/true", "/non/esiste")]
    public void AvvioFallito(string exe, string cartella)
    {
        // One case has a missing executable and the other a missing working directory; both fail
        // in CreateProcess, before any pid exists.
        var c = new Custode(Custode.Richiesta("fallito", exe, cartella));
        Assert.Equal(1, c.Fine());
        var s = c.Stato();
        Assert.Equal("fermo", s["stato"]);
        Assert.StartsWith("CreateProcess", (string)s["errore"]);
        Assert.Null(s["pid"]);
    }

    [Fact]
    public void ChiudiTerminaTuttoLAlbero()
    {
        int[] pids; var c = AlberoInGioco("chiudi", out pids);
        c.Chiudi();
        Assert.Equal(0, c.Fine());
        var s = c.Stato();
        Assert.Equal("chiudi: TerminateJobObject su tutto l'albero (ok)", s["chiusoDa"]);
        // A tree ended through the job records exit code 1.
        Assert.Equal(1, s["codiceUscita"]);
        // Every pid seen, the background sleep included, must be dead.
        Assert.True(pids.Length >= 2 && !pids.Any(Custode.Vivo));
        // The close signal file is removed once it has been handled.
        Assert.False(File.Exists(Path.Combine(c.Dir, "chiudi.chiudi")));
    }

    [Theory]
    [InlineData("1000", "permesso scaduto (launcher assente): chiudi")]
    [InlineData("non un numero", "permesso scaduto (launcher assente): chiudi")]
    [InlineData(null, "il gioco si e' chiuso da solo")]
    public void Permesso(string scadenza, string chiusoDa)
    {
        string f = Path.GetTempFileName();
        // null: un'ora da adesso.
        File.WriteAllText(f, scadenza ?? (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3600000).ToString());
        var r = Custode.Richiesta("permesso", "/bin/sleep", "/tmp", scadenza == null ? "3" : "60");
        r["permesso"] = f;
        var c = new Custode(r);
        Assert.Equal(0, c.Fine());
        Assert.StartsWith(chiusoDa, (string)c.Stato()["chiusoDa"]);
    }

    [Fact]
    public void IlGiocoMuoreConIlCustode()
    {
        int[] pids; var c = AlberoInGioco("uccidi", out pids);
        // Killing the program must also take down the game tree; the loop waits up to 10 s for
        // that.
        c.P.Kill();
        for (DateTime t = DateTime.Now.AddSeconds(10); pids.Any(Custode.Vivo) && DateTime.Now < t;) System.Threading.Thread.Sleep(100);
        Assert.DoesNotContain(pids, Custode.Vivo);
    }
}
